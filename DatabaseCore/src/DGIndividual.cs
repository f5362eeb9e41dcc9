/*
 * SQLite row for one person in a gathered tree, tied to its tree by treeid and to a DNA match by
 * matchid. Parent and spouse links are string IDs, and four DateTime columns sit beside the text
 * dates.
 */
using System;

namespace DatabaseCore
{
    public class DGIndividual
    {
        /// <summary>
        /// The sqlite-net attributes make Id the primary key, which the database assigns on insert.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        public int treeid { get; set; }
        public string matchid { get; set; }

        public string surname { get; set; }
        public string given { get; set; }
        public string birthdate { get; set; }
        public string deathdate { get; set; }
        public string birthplace { get; set; }
        public string deathplace { get; set; }
        public string sex { get; set; }

        public string relid { get; set; }
        public string personId { get; set; }
        public string fatherId { get; set; }
        public string motherId { get; set; }
        public string spouseId { get; set; }
        public string source { get; set; }

        public string created_date { get; set; }

        public DateTime birthdt1 { get; set; }
        public DateTime birthdt2 { get; set; }
        public DateTime deathdt1 { get; set; }
        public DateTime deathdt2 { get; set; }
    }
}
