using Microsoft.AspNetCore.Mvc;

namespace ElvoNo.CLM3D
{
   /// <summary>
   /// UserTag/Mine (GFLocal.MyTags): the user's tags, forwarded as Person/Mine forwards the user's persons
   /// </summary>
   [Controller]
   public class UserTagController : PersonController
   {
   }
}
