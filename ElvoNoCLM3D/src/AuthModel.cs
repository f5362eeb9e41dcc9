/*
 * Sign-in name and password, bound from a request by MVC's default binder.
 */
using Microsoft.AspNetCore.Mvc;

namespace ElvoNo.CLM3D
{
   [ModelBinder]
   public class AuthModel
   {
      public string username { get; set; }

      public string password { get; set; }
   }
}
