using System;

namespace ElvoNo.CLM3D
{
   /// <summary>
   /// The maker's web service address setting: when the ALNOTRO_SERVICE_URL environment variable
   /// is set, an address the code names goes to that address instead (same path and query);
   /// otherwise the named address is used as it is.
   /// </summary>
   public static class ServiceAddress
   {
      public const string Variable = "ALNOTRO_SERVICE_URL";

      public static string Resolve(string namedAddress)
      {
         string setting = Environment.GetEnvironmentVariable(Variable);
         if (string.IsNullOrEmpty(setting))
            return namedAddress;
         return setting.TrimEnd('/') + new Uri(namedAddress).PathAndQuery;
      }
   }
}
