/*
 * WPF renderer that styles CustomButton elements. Once the native control exists, it gets a
 * transparent border, font size 14 and the "RoundCornerButton" style from the application
 * resources. When any of the four custom border or background properties changes, a SizeChanged
 * handler is attached; on the next resize it clears the background, reapplies the style and
 * detaches itself.
 */
using System;
using GalveTra.Renderer;
using RalvoVo.CustomRenderer;
using Xamarin.Forms.Platform.WPF;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace GalveTra.Renderer
{
    public class CustomButtonRenderer : ButtonRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);


            //Sets the properties of the ButtonRenderer as when it is initialized.           
            var customButton = e.NewElement as CustomButton;
            // Plain Buttons skip this block and keep the base renderer's look.
            if (customButton != null)
            {
                if (Control == null)
                {
                    // init our control
                }
                else
                {
                    // update our control
                    Control.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);

                    Control.FontSize = 14;
                    // The `as` cast gives null when the resource is missing or isn't a Style, and
                    // that clears the control's style.
                    Control.Style = System.Windows.Application.Current.Resources["RoundCornerButton"] as System.Windows.Style;
                }

                
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            
                if (e.PropertyName == CustomButton.CustomBorderRadiusProperty.PropertyName
                    || (e.PropertyName == CustomButton.CustomBorderColorProperty.PropertyName
                    || (e.PropertyName == CustomButton.CustomBorderWidthProperty.PropertyName)
                    || e.PropertyName == CustomButton.CustomBackgroundColorProperty.PropertyName)
                    )
                {
                    if (Element != null)
                    {
                        // The handler is added once per matching change and removes only one
                        // subscription per run, so two changes before a resize make it run twice.
                        Element.SizeChanged += OnSizeChanged;
                    }

                }
           
        }

        private void OnSizeChanged(object sender, EventArgs e)
        {
            var button = (CustomButton)sender;
            var transparentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
            Control.Background = transparentBrush;
            Control.Style = System.Windows.Application.Current.Resources["RoundCornerButton"] as System.Windows.Style;
           
            button.SizeChanged -= OnSizeChanged;
        }
    }
}
