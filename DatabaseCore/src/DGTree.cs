/*
 * SQLite row for one family tree: its name, external id and URL, base person, source, and the
 * match it belongs to, with created and updated timestamps.
 */
using System;

namespace DatabaseCore
{
    public class DGTree
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string name { get; set; }
        public string treeid { get; set; }
        public string treeurl { get; set; }
        public string basePersonId { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime UpdateDate { get; set; }
        public string matchID { get; set; }
        public string source { get; set; }
    }
}
