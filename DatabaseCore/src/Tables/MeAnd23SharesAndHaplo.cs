/*
 * Two sqlite-net table classes, one for shares and one for haplogroup rows. Each is keyed by an
 * auto-incremented Id and tagged with loginUsername. Their created_date and sync values are stored
 * as plain strings rather than dates or flags.
 */
using SQLite;
using GeneGenie.Gedcom;
using System.Collections.Immutable;

namespace DatabaseCore
    {
    public class MeAnd23W_Shares
        {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string loginUsername { get; set; }
        public string psid { get; set; }
        public string guid { get; set; }
        public string name { get; set; }
        public string source { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }

        }
    public class MeAnd23W_Haplo
        {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Stored as given; nothing in the class checks or normalises the value.
        /// </summary>
        public string haplogroup_name { get; set; }
        public string you_id { get; set; }
        public string user_id { get; set; }
        public string loginUsername { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
        }
	}
