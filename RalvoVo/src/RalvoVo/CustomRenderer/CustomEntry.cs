using Xamarin.Forms;

namespace RalvoVo.CustomRenderer
{
    /// <summary>
    /// An entry the platform renderer pads and centres.
    /// </summary>
    public class CustomEntry : Entry
    {
    }
}
