using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Serialization;

namespace ElvoNo.CLM3D
{
   /// <summary>
   /// Startup for the local bridge that GFLocal hosts: the controllers under conventional
   /// {controller}/{action} routes, with Json.NET so that Json(JObject) is written as JSON and
   /// member names keep their case (the callers read Data, Token, TagText).
   /// </summary>
   public class Startup
   {
      public void ConfigureServices(IServiceCollection services)
      {
         services.AddControllers().AddNewtonsoftJson(o => o.SerializerSettings.ContractResolver = new DefaultContractResolver());
      }

      public void Configure(IApplicationBuilder app)
      {
         app.UseRouting();
         app.UseEndpoints(endpoints => endpoints.MapControllerRoute("default", "{controller}/{action}"));
      }
   }
}
