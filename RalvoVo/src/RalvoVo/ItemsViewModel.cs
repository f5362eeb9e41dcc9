/*
 * Keeps a bindable collection of Item objects titled "Browse". Items grow when NewItemPage sends
 * an "AddItem" message. The load command runs an asynchronous method.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace RalvoVo
{
    public class ItemsViewModel : BaseViewModel
    {
        public ObservableCollection<Item> Items { get; set; }
        public Command LoadItemsCommand { get; set; }

        public ItemsViewModel()
        {
            Title = "Browse";
            Items = new ObservableCollection<Item>();
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            // The subscription is keyed to this instance, and the handler appends each item it
            // receives with no duplicate check.
            MessagingCenter.Subscribe<NewItemPage, Item>(this, "AddItem", async (obj, item) =>
            {
                Items.Add(item);
            });
        }

        async Task ExecuteLoadItemsCommand()
        {
        }
    }
}
