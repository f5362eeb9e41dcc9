/*
 * Forwards tag association and disassociation requests as JSON posts to a remote service at
 * baseUrl. Each action copies the request fields, attaches the token held in an environment
 * variable, then stores the token from the response back there. Any exception becomes a Failed
 * response.
 */
namespace ElvoNo.CLM3D
{
	using Microsoft.AspNetCore.Mvc;
	using System;
	using System.Net.Http;
	using Newtonsoft.Json;
	using System.Dynamic;

	[Controller]
	public class MatchController : GFController
	{
		[HttpPost]
		public JsonResult AssociateTag([FromBody] TagModel m)
		{
			try
			{
				dynamic profile = new ExpandoObject();
				profile.Kit1Identifier = m.Kit1Identifier;
				profile.Kit2Identifier = m.Kit2Identifier;
				profile.TagText = m.TagText;
				profile.TagShape = m.TagShape;
				profile.TagColor = m.TagColor;
				profile.KitIdentifierList = m.KitIdentifierList;

				// Both actions read and write this one environment variable, so each call uses the
				// token left by the previous one.
				profile.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
				var result = PostAsJsonAsync(baseUrl + "Match/AssociateTag", profile);
				// If the response lacks a Token, this throws, the catch returns Failed and the old
				// token stays stored.
				var token = result.Token.Value.ToString();
				Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", token);
				return Json(result);
			}
			catch (Exception ex)
			{
				return Failed(ex);
			}
		}

		[HttpPost]
		public JsonResult DisassociateTag([FromBody] TagModel m)
		{
			try
			{
				// Unlike AssociateTag, only kit identifiers and tag text are sent; shape and color
				// are not.
				dynamic profile = new ExpandoObject();
				profile.Kit1Identifier = m.Kit1Identifier;
				profile.Kit2Identifier = m.Kit2Identifier;
				profile.TagText = m.TagText;
				profile.KitIdentifierList = m.KitIdentifierList;

				profile.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
				var result = PostAsJsonAsync(baseUrl + "Match/DisassociateTag", profile);
				var token = result.Token.Value.ToString();
				Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", token);
				return Json(result);
			}
			catch (Exception ex)
			{
				return Failed(ex);
			}
		}
	}
}
