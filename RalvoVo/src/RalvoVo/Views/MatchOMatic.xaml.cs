/*
 * Code-behind for a Xamarin.Forms page built from its paired XAML markup.
 */
using System;
using Xamarin.Forms;

namespace RalvoVo.Views
{
   public partial class MatchOMatic : ContentPage
   {
      public MatchOMatic()
      {
         // Named controls from the XAML are null until this call loads them.
         InitializeComponent();
      }

      private async void InputA_Clicked(object sender, EventArgs args)
      {
      }
   }
}
