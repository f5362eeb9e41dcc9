using System;
using Xamarin.Forms;

namespace RalvoVo
{
    /// <summary>
    /// Makes an Item: Save sends it under "AddItem" (ItemsViewModel adds it) and closes the page.
    /// </summary>
    public class NewItemPage : ContentPage
    {
        Entry textEntry = new Entry { Placeholder = "Text" };
        Editor descriptionEditor = new Editor();

        public NewItemPage()
        {
            Title = "New Item";
            var saveButton = new Button { Text = "Save" };
            saveButton.Clicked += Save_Clicked;
            Content = new StackLayout { Padding = 15, Children = { textEntry, descriptionEditor, saveButton } };
        }

        async void Save_Clicked(object sender, EventArgs e)
        {
            MessagingCenter.Send(this, "AddItem", new Item { Text = textEntry.Text, Description = descriptionEditor.Text });
            await Navigation.PopModalAsync();
        }
    }
}
