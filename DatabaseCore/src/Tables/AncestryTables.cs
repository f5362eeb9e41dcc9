/*
 * Declares sqlite-net table rows for Ancestry data: sign-ins, the tests they see, each test's
 * matches, match trees, ethnicity, detail markers and shared-match pairs. Every class has an
 * integer Id that the database fills on insert through the PrimaryKey and AutoIncrement
 * attributes, so a new row leaves it at zero. Rows refer to each other only through string values
 * such as testGuid, matchGuid and matchid, with no declared foreign keys or unique indexes.
 */
namespace DatabaseCore
{
    /// <summary>
    /// Ancestry sign-in kept for a user.
    /// </summary>
    public class Ancestry_Kit
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }
    }
    /// <summary>
    /// Ancestry test (kit) a sign-in can see.
    /// </summary>
    public class Ancestry_Profiles
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string guid { get; set; }
        public string name { get; set; }
    }
    /// <summary>
    /// One Ancestry match of a test, with its group and gather dates.
    /// </summary>
    public class Ancestry_matchGroups
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string testGuid { get; set; }
        /// <summary>
        /// testGuid and matchGuid together name one match of one test; no unique index enforces
        /// this, so the same pair can be stored more than once.
        /// </summary>
        public string matchGuid { get; set; }
        public string matchTestDisplayName { get; set; }
        public string matchTestAdminDisplayName { get; set; }
        public string groupName { get; set; }
        public float confidence { get; set; }
        public float sharedCentimorgans { get; set; }
        public int sharedSegment { get; set; }
        public string starred { get; set; }
        public string viewed { get; set; }
        public string note { get; set; }
        public string userPhoto { get; set; }
        public string matchTestAdminUcdmId { get; set; }
        public string matchTreeIsPrivate { get; set; }
        public string matchTreeId { get; set; }
        public string treeId { get; set; }
        public int matchTreeNodeCount { get; set; }
        /// <summary>
        /// paternal and maternal are separate bools, so a match can be marked as both sides or as
        /// neither.
        /// </summary>
        public bool paternal { get; set; }
        public bool maternal { get; set; }
        public string parentCluster { get; set; }
        /// <summary>
        /// These dates are kept as text, so any sorting or comparison on them in a query compares
        /// strings rather than dates.
        /// </summary>
        public string created_date { get; set; }
        public string icwRunDate { get; set; }
        public string treeRunDate { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }
        public string GF_Sync { get; set; }
    }
    /// <summary>
    /// One person of an Ancestry match's tree.
    /// </summary>
    public class Ancestry_matchTrees
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string matchid { get; set; }
        public string personId { get; set; }
        public string relid { get; set; }
        public string surname { get; set; }
        public string given { get; set; }
        public string birthdate { get; set; }
        /// <summary>
        /// The nullable DateTime lets a person be stored with no usable birth date, while birthdate
        /// keeps the date as text.
        /// </summary>
        public System.DateTime? birthdt1 { get; set; }
        public string deathdate { get; set; }
        public string birthplace { get; set; }
        public string deathplace { get; set; }
        public string fatherId { get; set; }
        public string motherId { get; set; }
        public string source { get; set; }
        public string created_date { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }
    }
    /// <summary>
    /// Ethnic regions of an Ancestry match.
    /// </summary>
    public class Ancestry_matchEthnicity
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string matchGuid { get; set; }
        /// <summary>
        /// Each region list is a single string, so any structure inside it is left to the code that
        /// writes and reads it.
        /// </summary>
        public string ethnicregions { get; set; }
        public string ethnictraceregions { get; set; }
        public string created_date { get; set; }
    }
    /// <summary>
    /// Marks a match whose detail was gathered.
    /// </summary>
    public class Ancestry_matchDetail
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string testGuid { get; set; }
        public string matchGuid { get; set; }
        public string sync { get; set; }
    }
    /// <summary>
    /// Shared match (in common with) of two Ancestry matches.
    /// </summary>
    public class Ancestry_ICW
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Each row links one matchid to one icwid; the pair can be stored more than once, because
        /// no unique index covers it.
        /// </summary>
        public string matchid { get; set; }
        public string icwid { get; set; }
        public string source { get; set; }
        public string created_date { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }
        public string GF_Sync { get; set; }
    }
}
