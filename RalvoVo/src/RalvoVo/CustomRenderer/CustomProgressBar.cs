using Xamarin.Forms;

namespace RalvoVo.CustomRenderer
{
    /// <summary>
    /// A progress bar the platform renderer sizes; its ProgressColor is ProgressBar's.
    /// </summary>
    public class CustomProgressBar : ProgressBar
    {
    }
}
