/*
 * WPF renderer for CustomProgressBar. When the native control already exists, it raises the
 * element's HeightRequest by 2; other progress bars are left to the base renderer.
 */
using GalveTra.Renderer;
using RalvoVo.CustomRenderer;
using Xamarin.Forms.Platform.WPF;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace GalveTra.Renderer
{
    public class CustomProgressBarRenderer : ProgressBarRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<ProgressBar> e)
        {
            base.OnElementChanged(e);

            var customControl = e.NewElement as CustomProgressBar;
            if (customControl != null)
            {
                if (Control == null)
                {
                    // init our control
                }
                else
                {
                    // update our control
                    customControl.HeightRequest = customControl.HeightRequest + 2;

                }


            }
        }

        /// <summary>
        /// Only forwards to the base.
        /// </summary>
        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);


            
        }
    }
}
