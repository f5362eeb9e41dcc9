/*
 * Holds state for a 3D page: a list of DNA_Kits records and tag collections whose entries pair a
 * string with a selection flag or with include and exclude flags.
 */
using System.Collections.Generic;
using System.ComponentModel;
using DatabaseCore;
using System.Collections.ObjectModel;

namespace RalvoVo.Views
    {
    public class CLM3DPageViewModel : INotifyPropertyChanged
        {
        public List<DNA_Kits> dkList = new List<DNA_Kits>();
        /// <summary>
        /// Returns the same list object as dkList, so changes made through either name show up
        /// through both.
        /// </summary>
        public List<DNA_Kits> dkLists => dkList;
        public ObservableCollection<SelectableData> IncludedTags { get; set; }
        public ObservableCollection<SelectableData> ExcludedTags { get; set; }
        public ObservableCollection<TagSelection> FullTags { get; set; }
        /// <summary>
        /// Leaves the three tag collections null, so callers must assign them before any binding or
        /// loop enumerates them.
        /// </summary>
        public CLM3DPageViewModel()
            {
            
            }

        public event PropertyChangedEventHandler PropertyChanged;
        }
    public class SelectableData : INotifyPropertyChanged
        {
        public event PropertyChangedEventHandler PropertyChanged;
        public string Data { get; set; }
        public bool Selected { get; set; }
        }
    public class TagSelection : INotifyPropertyChanged
        {
        public event PropertyChangedEventHandler PropertyChanged;
        public string Name { get; set; }
        /// <summary>
        /// Include and Exclude are independent flags, and nothing here stops both from being true
        /// at once.
        /// </summary>
        public bool Include { get; set; }
        public bool Exclude { get; set; }
        }
    }
