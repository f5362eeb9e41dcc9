// Stand-in for the GeneGenie.Gedcom library (not served): month names used in dates.
using System.Collections.Generic;

namespace GeneGenie.Gedcom.Data
{
    public static class StaticDateData
    {
        /// <summary>Month names, one array of twelve per style: first the GEDCOM abbreviations, then the full English names.</summary>
        public static IEnumerable<string[]> MonthNames { get; } = new[]
        {
            new[] { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" },
            new[] { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" },
        };
    }
}
