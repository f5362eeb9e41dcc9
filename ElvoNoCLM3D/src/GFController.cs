using System;
using System.Dynamic;
using System.Net.Http.Headers;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace ElvoNo.CLM3D
{
	[Controller]
	public class GFController : Controller
	{
		protected static string baseUrl = ServiceAddress.Resolve("https://service.example/");

		/// <summary>
		/// Ping method
		/// </summary>
		/// <returns>Status</returns>
		[HttpPost]
		public string Active()
		{
			return "Okay";
		}

		/// <summary>
		/// Authenticate get token
		/// </summary>
		/// <returns>Result</returns>
		[HttpPost]
		public string Authenticate([FromBody] AuthModel m)
		{
			dynamic data = new ExpandoObject();
			data.username = m.username;
			data.password = m.password;
			data.ClientSource = "WebService";
			data.ClientOS = "WebService";
			data.ClientVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
			var result = PostAsJsonAsync(baseUrl + "Auth/Authenticate", data);
			return result.Token.ToString();
		}

		/// <summary>
		/// Renew authentication token
		/// </summary>
		/// <returns>Result</returns>
		public IActionResult RenewToken()
		{
			dynamic data = new ExpandoObject();
			data.Token = System.Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
			dynamic result = PostAsJsonAsync(baseUrl + "Auth/Renew", data);
			string token = result.Token.ToString();
			// The renewed token goes back into the process-wide variable that RenewToken reads, so
			// all requests in the process share one token.
			Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", token);
			return Ok(token);
		}

		/// <summary>
		/// Post to the API endpoint
		/// </summary>
		/// <param name="url">Full endpoint URL</param>
		/// <param name="data">Data object</param>
		/// <returns>Result</returns>
		protected static dynamic PostAsJsonAsync(string url, dynamic data)
		{
			using var client = new HttpClient();
			var content = new StringContent(JsonConvert.SerializeObject(data));
			content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
			var resp = client.PostAsync(url, content);
			// Blocks the calling thread despite the Async name. The status code is never checked,
			// so an error body is parsed like a success.
			resp.Wait();
			var result = resp.Result.Content.ReadAsStringAsync().Result;
			// Untyped deserialization lets callers read result.Token dynamically. A reply without
			// Token fails at that access.
			return JsonConvert.DeserializeObject(result);
		}

		/// <summary>
		/// Reply for a failed remote call: no tags, names or data, so the caller carries on
		/// </summary>
		/// <param name="e">The failure</param>
		/// <returns>Result</returns>
		protected JsonResult Failed(Exception e)
		{
			return Json(new { Status = "Error", Message = e.Message, Data = new object[0] });
		}
	}
}
