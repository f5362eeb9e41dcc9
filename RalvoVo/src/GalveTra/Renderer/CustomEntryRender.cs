/*
 * WPF renderer for CustomEntry. If the base renderer left no native control, it supplies a
 * FormsTextBox with vertically centered content. Otherwise it pads the existing box, centers its
 * content, sets font size 12 and makes the placeholder gray.
 */
using RalvoVo.CustomRenderer;
using GalveTra.Renderer;
using Xamarin.Forms.Platform.WPF;
using System.Windows.Media;
using Xamarin.Forms;
using RalvoVo;

namespace GalveTra.Renderer
{
    public class CustomEntryRender : EntryRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            var entry = e.NewElement as CustomEntry;

            if (entry != null)
            {
                if (Control == null)
                {
                    var textBox = new FormsTextBox
                    {
                        VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    };



                    SetNativeControl(textBox);
                        
                }
                else
                {
                    // Thickness takes left, top, right, bottom: 10 on the left and 2 at the
                    // bottom.
                    Control.Padding = new System.Windows.Thickness(10d, 0d, 0d, 2d);

                    Control.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;

                    Control.FontSize = 12;

                    Control.PlaceholderForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
                }
            }
        }

        /// <summary>
        /// Only forwards to the base; no custom property is handled.
        /// </summary>
        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
        }
    }
}
