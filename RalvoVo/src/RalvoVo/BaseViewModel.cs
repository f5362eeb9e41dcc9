using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalvoVo
{
    /// <summary>
    /// Base of the view models: a title and the change notice that bindings listen to.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        string title = string.Empty;
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
