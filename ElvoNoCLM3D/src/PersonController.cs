/*
 * Forwards person requests to a remote service, sending the token held in the process-wide
 * ASPNETCORE_TOKEN environment variable and saving the token each reply returns, so all requests
 * share one token. Any exception becomes a Failed JSON result.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace ElvoNo.CLM3D
{
   [Controller]
   public class PersonController : GFController
   {
      public JsonResult Mine()
      {
         try
         {
            dynamic data = new System.Dynamic.ExpandoObject();
            data.Token = System.Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");

            // ControllerName omits the Controller suffix, so this posts to baseUrl followed by
            // Person/Mine.
            var response = PostAsJsonAsync(GFController.baseUrl + ControllerContext.ActionDescriptor.ControllerName + "/Mine", data);
            System.Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", response.Token.Value.ToString());

            return Json(response);
         }
         catch (Exception e)
         {
            return Failed(e);
         }
      }
      [HttpPost]
      public JsonResult AnonNames([FromBody] PersonAnonModel m)
      {
         try
         {
            dynamic data = new System.Dynamic.ExpandoObject();
            // A missing body leaves m null, so this throws and the catch returns Failed.
            data.NameList = m.NameList.ToString();
            data.Token = System.Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");

            // Unlike Mine, this path is written out rather than built from the controller name.
            var response = PostAsJsonAsync(GFController.baseUrl + "Person/AnonNames", data);

            System.Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", response.Token.Value.ToString());

            return Json(response);
         }
         catch (Exception e)
         {
            return Failed(e);
         }
      }
   }
}
