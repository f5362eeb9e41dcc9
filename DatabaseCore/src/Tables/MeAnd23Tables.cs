/*
 * Row classes that sqlite-net turns into tables for 23andMe data: stored sign-ins, the profiles of
 * a sign-in, relatives and matches, shared segments, and pairwise links. Most tables carry
 * loginUsername and sync, so rows of different sign-ins share one table and are told apart by
 * loginUsername. MeAnd23W_ICW and MeAnd23W_Triag have neither column.
 */
namespace DatabaseCore
{
    /// <summary>
    /// 23andMe sign-in kept for a user.
    /// </summary>
    public class MeAnd23W_Kit
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }
    }
    /// <summary>
    /// One 23andMe relative of a profile.
    /// </summary>
    public class MeAnd23W_Relatives
    {
        /// <summary>
        /// Id is assigned by sqlite-net on insert. The 23andMe ids themselves (psid, ehid, eiid,
        /// guid) are plain text columns with no uniqueness declared.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string psid { get; set; }
        public string ehid { get; set; }
        public string eiid { get; set; }
        public string Name { get; set; }
        public string Sex { get; set; }
        public string guid { get; set; }
        /// <summary>
        /// dnashared is text, so it has to be parsed before any numeric comparison.
        /// </summary>
        public string dnashared { get; set; }
        public string MaternalHaplogroup { get; set; }
        public string PaternalHaplogroup { get; set; }
        public string sharingstatus { get; set; }
        /// <summary>
        /// icw_date is text here, unlike the nullable DateTime of the FTDNA match tables.
        /// </summary>
        public string icw_date { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }
    }
    /// <summary>
    /// One 23andMe match by name.
    /// </summary>
    public class MeAnd23W_Matches
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string Name { get; set; }
        public string psid { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }
    }
    /// <summary>
    /// One shared segment between two 23andMe profiles.
    /// </summary>
    public class MeAnd23W_FIANew
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Every column is text, including Chromosome, both points, GeneticDistance and SNPs. As
        /// text "9" sorts after "10", so ordering by position or filtering by distance needs
        /// parsing first.
        /// </summary>
        public string ShareID { get; set; }
        public string ShareID1 { get; set; }
        public string Chromosome { get; set; }
        public string StartPoint { get; set; }
        public string EndPoint { get; set; }
        public string GeneticDistance { get; set; }
        public string SNPs { get; set; }
        public string created_date { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }
    }
    /// <summary>
    /// One 23andMe profile of a sign-in.
    /// </summary>
    public class MeAnd23W_Profiles
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string guid { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }
    }
    /// <summary>
    /// Shared relative of two 23andMe relatives.
    /// </summary>
    public class MeAnd23W_ICW
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Only the two ids are stored, with no sign-in column, so links from every sign-in sit
        /// together in this table.
        /// </summary>
        public string id1 { get; set; }
        public string id2 { get; set; }
    }
    /// <summary>
    /// Triangulated pair of relatives of a profile.
    /// </summary>
    public class MeAnd23W_Triag
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string psid { get; set; }
        public string id1 { get; set; }
        public string id2 { get; set; }
    }
}
