/*
 * Holds a kit identifier and a list of match kit identifiers for request binding.
 */
using Microsoft.AspNetCore.Mvc;

namespace ElvoNo.CLM3D
{
   [ModelBinder]
   public class KitModel
   {
      public KitModel()
      {
      }

      public string KitIdentifier { get; set; }

      public string MatchKitIdentifierList { get; set; }
   }
}
