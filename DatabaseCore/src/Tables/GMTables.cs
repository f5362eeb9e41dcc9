/*
 * sqlite-net table classes for kits, segments, matches and ICW rows, each mapped to a table named
 * after its class. GM_Kit, GM_Segment and GM_Match get an auto-incremented integer primary key,
 * while GM_ICW declares none. Segment creation dates are kept as strings, while match dates are
 * DateTime values.
 */
using System;
using SQLite;

namespace DatabaseCore
    {
    public class GM_Kit
        {
        /// <summary>
        /// Assigned by SQLite on insert, so new rows are inserted with Id left at 0.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string kit_num { get; set; }
        public string name { get; set; }
        public string sex { get; set; }
        public int WTId { get; set; }
        public string WTNameID { get; set; }
        public string email { get; set; }
        public string id_ged { get; set; }
        public string mtHaplo { get; set; }
        public string YHaplo { get; set; }

        public int familyID { get; set; }
        public int gedID { get; set; }
        public int k2 { get; set; }
        public int kittype { get; set; }
        public string Source { get; set; }
        }
    public class GM_Segment
        {
        [PrimaryKey, AutoIncrement]
        public Int32 Id { get; set; }
        public string kita { get; set; }
        public string kitb { get; set; }
        public Int32 chromosome { get; set; }
        public float cm { get; set; }
        public Int32 p1 { get; set; }
        public Int32 p2 { get; set; }
        public Int32 snps { get; set; }
        public string created_date { get; set; }
        }
    public class GM_Match
        {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string kita { get; set; }
        public string kitb { get; set; }
        public float largest { get; set; }
        public float x_largest { get; set; }
        public float x_shared { get; set; }
        public float shared { get; set; }
        public float gen { get; set; }
        public DateTime matchdate { get; set; }
        /// <summary>
        /// Non-nullable DateTime, so an unset date is stored as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime icwdate { get; set; }
        public DateTime segdate { get; set; }
        }
    /// <summary>
    /// Without a primary key attribute, sqlite-net cannot update or delete these rows by key.
    /// </summary>
    public class GM_ICW
        {
        public string kita { get; set; }
        public string kitb { get; set; }
        public float totalCM { get; set; }
        }
    }
