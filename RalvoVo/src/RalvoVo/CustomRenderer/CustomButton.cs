/*
 * Adds four bindable styling values to a Xamarin.Forms button for a platform renderer to read.
 * Each value is registered once as a static BindableProperty. Each is exposed through a property
 * that only calls GetValue and SetValue, so XAML, styles, bindings and code all set the same
 * stored value.
 */
using Xamarin.Forms;

namespace RalvoVo.CustomRenderer
{
    /// <summary>
    /// A button whose border and background the platform renderer draws from these values.
    /// </summary>
    public class CustomButton : Button
    {
        /// <summary>
        /// Radius and width default to 0 and the colours to Color.Default. The registered names
        /// match the wrapper properties, which XAML relies on to find them.
        /// </summary>
        public static readonly BindableProperty CustomBorderRadiusProperty = BindableProperty.Create("CustomBorderRadius", typeof(int), typeof(CustomButton), 0);
        public static readonly BindableProperty CustomBorderColorProperty = BindableProperty.Create("CustomBorderColor", typeof(Color), typeof(CustomButton), Color.Default);
        public static readonly BindableProperty CustomBorderWidthProperty = BindableProperty.Create("CustomBorderWidth", typeof(int), typeof(CustomButton), 0);
        public static readonly BindableProperty CustomBackgroundColorProperty = BindableProperty.Create("CustomBackgroundColor", typeof(Color), typeof(CustomButton), Color.Default);

        public int CustomBorderRadius
        {
            get { return (int)GetValue(CustomBorderRadiusProperty); }
            set { SetValue(CustomBorderRadiusProperty, value); }
        }

        public Color CustomBorderColor
        {
            get { return (Color)GetValue(CustomBorderColorProperty); }
            set { SetValue(CustomBorderColorProperty, value); }
        }

        public int CustomBorderWidth
        {
            get { return (int)GetValue(CustomBorderWidthProperty); }
            set { SetValue(CustomBorderWidthProperty, value); }
        }

        public Color CustomBackgroundColor
        {
            get { return (Color)GetValue(CustomBackgroundColorProperty); }
            set { SetValue(CustomBackgroundColorProperty, value); }
        }
    }
}
