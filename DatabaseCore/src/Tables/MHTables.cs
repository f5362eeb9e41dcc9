/*
 * Row classes that sqlite-net turns into tables for MyHeritage data: a kit's matches, their shared
 * segments, pairwise in-common-with figures, trees, tree people and triangulated pairs. Unlike the
 * FTDNA tables, most measures are stored once and already as numbers. Rows relate only through
 * equal values such as the guid strings or TreeId, with no declared keys between tables.
 */
namespace DatabaseCore
{
    /// <summary>
    /// One MyHeritage match of a kit.
    /// </summary>
    public class MH_Match
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// kitId is an int while the match ids are strings. It separates the match lists of
        /// different kits kept in this one table.
        /// </summary>
        public int kitId { get; set; }
        public string guid { get; set; }
        public string name { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string age { get; set; }
        public string birth_place { get; set; }
        public string gender { get; set; }
        public string country { get; set; }
        public string creatorid { get; set; }
        public string manager { get; set; }
        public string contact_manager { get; set; }
        public string person_url { get; set; }
        public string tree_url { get; set; }
        public int tree_size { get; set; }
        public bool has_tree { get; set; }
        public string estimated_relationship { get; set; }
        /// <summary>
        /// totalCM and percent_shared are floats and num_segments is an int, so ordering and
        /// thresholds work on these columns directly without parsing.
        /// </summary>
        public float totalCM { get; set; }
        public float percent_shared { get; set; }
        public int num_segments { get; set; }
        public int smart_matches { get; set; }
        public string shared_surnames { get; set; }
        public string surnames { get; set; }
        public string notes { get; set; }
        public string CreatedDate { get; set; }
        /// <summary>
        /// Four run-date columns, one per later step (in-common-with, tree, chromosome,
        /// triangulation), are kept as text, so any check on their age has to parse them first.
        /// </summary>
        public string icwRunDate { get; set; }
        public string treeRunDate { get; set; }
        public string chromoRunDate { get; set; }
        public string triagRunDate { get; set; }
        public float icwcMlow { get; set; }
        public string testid { get; set; }
        public string matchid { get; set; }
        public string GF_Sync { get; set; }
    }
    /// <summary>
    /// One shared segment of a MyHeritage match.
    /// </summary>
    public class MH_Chromo
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string guid { get; set; }
        public int chromosome { get; set; }
        /// <summary>
        /// start and end are numeric positions, while startrs and endrs hold the text marker names
        /// at the same two ends.
        /// </summary>
        public int start { get; set; }
        public int end { get; set; }
        public int snps { get; set; }
        public float cm { get; set; }
        public string startrs { get; set; }
        public string endrs { get; set; }
        public string guid1 { get; set; }
        public string guid2 { get; set; }
        public string GF_Sync { get; set; }
    }
    /// <summary>
    /// Shared match of two MyHeritage matches.
    /// </summary>
    public class MH_ICW
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string id1 { get; set; }
        public string id2 { get; set; }
        public int num_segments { get; set; }
        public float percent_shared { get; set; }
        public float totalCM { get; set; }
        /// <summary>
        /// triSegments and triTotalCM sit beside the pair's own num_segments and totalCM, so one
        /// row carries both the pair's shared figures and the triangulated ones.
        /// </summary>
        public int triSegments { get; set; }
        public float triTotalCM { get; set; }
        public string GF_Sync { get; set; }
    }
    /// <summary>
    /// A MyHeritage tree, by its address.
    /// </summary>
    public class MH_Tree
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string treeurl { get; set; }
        public string treeid { get; set; }
    }
    /// <summary>
    /// One person of a MyHeritage tree.
    /// </summary>
    public class MH_Ancestors
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// TreeId is an int, while MH_Tree stores treeid as text, so the two cannot be compared
        /// without a conversion.
        /// </summary>
        public int TreeId { get; set; }
        public string personId { get; set; }
        public string birthdate { get; set; }
        public string deathdate { get; set; }
        public string fatherId { get; set; }
        public string motherId { get; set; }
        public string given { get; set; }
        public string surname { get; set; }
        public string gender { get; set; }
        public string matchid { get; set; }
        public string dnaLink { get; set; }
        public string birthplace { get; set; }
        public string deathplace { get; set; }
        public string relid { get; set; }
    }
    /// <summary>
    /// Triangulated segment of two MyHeritage matches.
    /// </summary>
    public class MH_Triangulate
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string kitid { get; set; }
        public string guid1 { get; set; }
        public string guid2 { get; set; }
        /// <summary>
        /// Here chromosome and start are text rather than the ints of MH_Chromo, so comparing them
        /// with segment rows needs parsing; as text "10" sorts before "9".
        /// </summary>
        public string chromosome { get; set; }
        public string start { get; set; }
    }
}
