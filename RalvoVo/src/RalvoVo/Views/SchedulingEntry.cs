/*
 * Holds one scheduling entry's text fields and a DNA_Schedule object, and offers PropertyChanged
 * for bound views.
 */
using System.ComponentModel;
using DatabaseCore;

namespace RalvoVo.Views
{
    public class SchedulingEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public string Id { get; set; }
        public string Description { get; set; }
        public string Company { get; set; }
        public string Kit { get; set; }
        public DNA_Schedule Schedule { get; set; }

        public SchedulingEntry()
        {
            // A new entry starts with its own schedule, so Schedule is not null until a caller
            // assigns one.
            Schedule = new DNA_Schedule();
        }
    }
}
