using Xamarin.Forms;

namespace RalvoVo
{
    /// <summary>
    /// The page ItemsViewModel takes "AddItem" messages from.
    /// </summary>
    public class NewItemPage : ContentPage
    {
    }
}
