/*
 * Extends the Xamarin.Forms Button with a LinkUrl string held in a bindable property, null by
 * default and two-way bound unless a binding says otherwise.
 */
using Xamarin.Forms;

namespace RalvoVo.CustomRenderer
{
    public class GridButton : Button
    {
        public static readonly BindableProperty LinkUrlProperty = BindableProperty.Create("LinkUrl", typeof(string), typeof(GridButton),
            null, BindingMode.TwoWay);

        public string LinkUrl
        {
            get { return (string)GetValue(LinkUrlProperty); }
            set { SetValue(LinkUrlProperty, value); }
        }
    }
}
