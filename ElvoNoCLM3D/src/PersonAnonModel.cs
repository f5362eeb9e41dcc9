using Microsoft.AspNetCore.Mvc;

namespace ElvoNo.CLM3D
{
   [ModelBinder]
   public class PersonAnonModel
   {
      /// <summary>
      /// The names as a JSON-encoded string, as GFLocal.AnonNames sends them.
      /// </summary>
      public string NameList { get; set; }
   }
}
