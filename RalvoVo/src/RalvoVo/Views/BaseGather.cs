/*
 * Declares a Xamarin.Forms ContentPage subclass that adds nothing to ContentPage; its
 * parameterless constructor only runs the base page setup.
 */
using Xamarin.Forms;


namespace RalvoVo.Views
{
	public class BaseGather : ContentPage
	{
		public BaseGather()
		{
		}
	}
}
