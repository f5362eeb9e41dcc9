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
                dynamic d1 = new ExpandoObject();
                d1.KitIdentifier = KitIdentifier;
                d1.MatchKitIdentifierList = MatchKitIdentifierList;
                d1.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
                dynamic d2 = PostAsJsonAsync($"{baseUrl}Kit/FullInfo", d1);
                Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", d2.Token.Value.ToString());
                return Json(d2);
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
                dynamic d1 = new ExpandoObject();
                d1.KitIdentifier = m.KitIdentifier;
                d1.MatchKitIdentifierList = m.MatchKitIdentifierList.ToString();
                d1.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
                dynamic d2 = PostAsJsonAsync($"{baseUrl}Kit/TagInfo", d1);
                Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", d2.Token.Value.ToString());
                return Json(d2);
            }
            catch (Exception ex)
            {
                return Failed(ex);
            }
        }
    }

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
