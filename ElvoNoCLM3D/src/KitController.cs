/*
 * Relays kit queries from the client to a remote service and passes its JSON reply straight back.
 * Each action builds a dynamic payload, adds the token held in the process environment variable
 * ASPNETCORE_TOKEN, posts to a URL under baseUrl, and then stores the token from the reply in that
 * variable for the next call. Any exception becomes the Failed response.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Dynamic;


namespace ElvoNo.CLM3D
{
    [Controller]
    public class KitController : GFController
    {
        public JsonResult FullInfo(string KitIdentifier, string MatchKitIdentifierList)
        {
            try
            {
                dynamic data = new ExpandoObject();
                data.KitIdentifier = KitIdentifier;
                data.MatchKitIdentifierList = MatchKitIdentifierList;
                // The token is read before the post, so each call sends whatever the previous
                // reply stored.
                data.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
                dynamic result = PostAsJsonAsync($"{baseUrl}Kit/FullInfo", data);
                // The reply must have a Token member; if it lacks one, the dynamic access throws
                // and the catch handles it.
                Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", result.Token.Value.ToString());
                return Json(result);
            }
            catch (Exception ex)
            {
                return Failed(ex);
            }
        }

        [HttpPost]
        public JsonResult TagInfo([FromBody] KitModel m)
        {
            try
            {
                dynamic data = new ExpandoObject();
                data.KitIdentifier = m.KitIdentifier;
                // A null MatchKitIdentifierList throws here and goes to Failed.
                data.MatchKitIdentifierList = m.MatchKitIdentifierList.ToString();
                data.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
                dynamic result = PostAsJsonAsync($"{baseUrl}Kit/TagInfo", data);
                Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", result.Token.Value.ToString());
                return Json(result);
            }
            catch (Exception ex)
            {
                return Failed(ex);
            }
        }
    }

    /// <summary>
    /// Holds the identifiers and tag text, shape and colour as strings.
    /// </summary>
    [ModelBinder]
    public class TagModel
    {
        public string Kit1Identifier { get; set; }
        public string Kit2Identifier { get; set; }
        public string KitIdentifierList { get; set; }
        public string TagText { get; set; }
        public string TagShape { get; set; }
        public string TagColor { get; set; }
    }
}
