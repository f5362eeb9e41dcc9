/*
 * View model holding DNA kit records and three observable tag collections for binding.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RalvoVo.Views
{
    public class CMAPageViewModel : INotifyPropertyChanged
    {
        public List<DatabaseCore.DNA_Kits> dkList = new List<DatabaseCore.DNA_Kits>();

        /// <summary>
        /// Returns the same list instance as dkList, so changes through either name show in both.
        /// </summary>
        public List<DatabaseCore.DNA_Kits> dkLists
        {
            get
            {
                return dkList;
            }
        }

        public ObservableCollection<SelectableData> IncludedTags { get; set; }

        public ObservableCollection<SelectableData> ExcludedTags { get; set; }

        public ObservableCollection<TagSelection> FullTags { get; set; }

        /// <summary>
        /// Not raised within this class, so replacing a tag collection sends no notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
