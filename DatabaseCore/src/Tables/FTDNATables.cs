/*
 * Row classes that sqlite-net turns into one table each for FTDNA data: stored sign-ins, matches,
 * shared segments, in-common-with links and the people of match trees. Match, segment and
 * in-common-with data come in two parallel sets. One set ties rows together by resultId strings
 * and the other by encrypted-kit strings. No foreign key is declared, so rows relate only through
 * equal text values. Several measures are stored twice, as text and as a number beside it, such as
 * totalCM and totalCMf or cm and cmfloat.
 */
using System;

namespace DatabaseCore
{
    /// <summary>
    /// FTDNA sign-in kept for a user.
    /// </summary>
    public class FTDNA_Kit
    {
        /// <summary>
        /// With PrimaryKey and AutoIncrement, sqlite-net assigns Id when a row is inserted and
        /// writes the new value back into the object, so a new row goes in with Id left at 0.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }
    }
    /// <summary>
    /// One FTDNA Family Finder match, keyed by the two result ids.
    /// </summary>
    public class FTDNA_Matches
    {
        /// <summary>
        /// Id is the only key. Nothing declares resultId1 and resultId2 unique or indexed, so the
        /// same pair can be stored in more than one row, and a lookup by pair reads the whole
        /// table.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string resultId1 { get; set; }
        public string resultId2 { get; set; }
        public string kitEncrypted { get; set; }
        public string ResultGUID { get; set; }
        public string KitNum { get; set; }
        public string userSurnames { get; set; }
        public string Name { get; set; }
        public string MatchPersonName { get; set; }
        public string Prefix { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Suffix { get; set; }
        public string Email { get; set; }
        public string HasFamilyTree { get; set; }
        public string ThirdParty { get; set; }
        public string Note { get; set; }
        public string Female { get; set; }
        public string contactId { get; set; }
        public string AboutMe { get; set; }
        public string PaternalAncestorName { get; set; }
        public string MaternalAncestorName { get; set; }
        public string strRbdate { get; set; }
        public string Relationship { get; set; }
        public string strRelationshipRange { get; set; }
        public string strSuggestedRelationship { get; set; }
        public string strRelationshipName { get; set; }
        /// <summary>
        /// totalCM keeps the text form and totalCMf the float. As text "100" sorts before "20", so
        /// ordering and cM thresholds need totalCMf, and nothing in this class keeps the two in
        /// step.
        /// </summary>
        public string totalCM { get; set; }
        public float totalCMf { get; set; }
        public string longestCentimorgans { get; set; }
        public string ydnaMarkers { get; set; }
        public string mtDNAMarkers { get; set; }
        public string yHaplo { get; set; }
        public string mtHaplo { get; set; }
        public string isxMatch { get; set; }
        public string ffBack { get; set; }
        public string bucketType { get; set; }
        public string nRownum { get; set; }
        public string familyTreeUrl { get; set; }
        public string created_date { get; set; }
        /// <summary>
        /// icw_date is the one nullable DateTime. sqlite-net stores NULL when it is null, so an IS
        /// NULL test finds rows where it was never set, while created_date is plain text.
        /// </summary>
        public DateTime? icw_date { get; set; }
        public string GF_Sync { get; set; }
    }
    /// <summary>
    /// One FTDNA match, keyed by the two encrypted kit ids.
    /// </summary>
    public class FTDNA_Matches2
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Same columns as FTDNA_Matches, except that the pair is keyed by eKit1 and eKit2,
        /// ResultGUID and KitNum are absent, KitEncrypted is capitalised differently and
        /// longestCentimorgansf is added. The two classes map to separate tables with no column
        /// linking them.
        /// </summary>
        public string eKit1 { get; set; }
        public string eKit2 { get; set; }
        public string KitEncrypted { get; set; }
        public string resultId2 { get; set; }
        public string userSurnames { get; set; }
        public string Name { get; set; }
        public string MatchPersonName { get; set; }
        public string Prefix { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Suffix { get; set; }
        public string Email { get; set; }
        public string HasFamilyTree { get; set; }
        public string ThirdParty { get; set; }
        public string Note { get; set; }
        public string Female { get; set; }
        public string contactId { get; set; }
        public string AboutMe { get; set; }
        public string PaternalAncestorName { get; set; }
        public string MaternalAncestorName { get; set; }
        public string strRbdate { get; set; }
        public string Relationship { get; set; }
        public string strRelationshipRange { get; set; }
        public string strSuggestedRelationship { get; set; }
        public string strRelationshipName { get; set; }
        public string totalCM { get; set; }
        public float totalCMf { get; set; }
        public string longestCentimorgans { get; set; }
        public string ydnaMarkers { get; set; }
        public string mtDNAMarkers { get; set; }
        public string yHaplo { get; set; }
        public string mtHaplo { get; set; }
        public string isxMatch { get; set; }
        public string ffBack { get; set; }
        public string bucketType { get; set; }
        public string nRownum { get; set; }
        public string familyTreeUrl { get; set; }
        /// <summary>
        /// Only this class has a numeric twin for the longest segment; FTDNA_Matches keeps
        /// longestCentimorgans as text alone.
        /// </summary>
        public float longestCentimorgansf { get; set; }
        public string created_date { get; set; }
        public DateTime? icw_date { get; set; }
        public string GF_Sync { get; set; }
    }
    /// <summary>
    /// One shared segment of an FTDNA match (result ids).
    /// </summary>
    public class FTDNA_Chromo
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string resultId1 { get; set; }
        public string resultId2 { get; set; }
        public int chromosome { get; set; }
        public int p1 { get; set; }
        public int p2 { get; set; }
        /// <summary>
        /// snps and cm are the text as read, and snpsI and cmfloat are the numeric forms to sum or
        /// compare, since text comparison would put "9.5" above "12".
        /// </summary>
        public string snps { get; set; }
        public int snpsI { get; set; }
        public string cm { get; set; }
        public float cmfloat { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }
    /// <summary>
    /// One shared segment of an FTDNA match (encrypted kit ids).
    /// </summary>
    public class FTDNA_Chromo2
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Same columns as FTDNA_Chromo, with the pair keyed by eKit1 and eKit2. The order of the
        /// properties differs, but sqlite-net reads and writes columns by name, so that has no
        /// effect on stored rows.
        /// </summary>
        public string eKit1 { get; set; }
        public string eKit2 { get; set; }
        public int chromosome { get; set; }
        public int p1 { get; set; }
        public int p2 { get; set; }
        public int snpsI { get; set; }
        public float cmfloat { get; set; }
        public string cm { get; set; }
        public string snps { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }
    /// <summary>
    /// Shared match of two FTDNA matches (result ids).
    /// </summary>
    public class FTDNA_ICW
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string resultId1 { get; set; }
        public string resultId2 { get; set; }
        /// <summary>
        /// A row is one triple: the pair resultId1 and resultId2 plus a third result that both
        /// share. A pair with twelve shared matches therefore takes twelve rows.
        /// </summary>
        public string icw_resultId2 { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }
    /// <summary>
    /// Shared match of two FTDNA matches (encrypted kit ids).
    /// </summary>
    public class FTDNA_ICW2
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// These are named eKitKit, eKitMatch1 and eKitMatch2 rather than following the eKit1/eKit2
        /// naming of the other encrypted-kit tables, so joins against them have to name each column
        /// explicitly.
        /// </summary>
        public string eKitKit { get; set; }
        public string eKitMatch1 { get; set; }
        public string eKitMatch2 { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }
    /// <summary>
    /// One person of an FTDNA match's family tree.
    /// </summary>
    public class FTDNA_Tree
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Every column here is text, flags and parent links included. Birth and death dates are
        /// split into separate day, month and year strings, so a missing part stays empty rather
        /// than becoming 0, and any date comparison has to parse and combine them first.
        /// </summary>
        public string treeId { get; set; }
        public string personKitNum { get; set; }
        public string personKitNumDirty { get; set; }
        public string contactId { get; set; }
        public string person_prefix { get; set; }
        public string person_firstName { get; set; }
        public string person_middleName { get; set; }
        public string person_lastName { get; set; }
        public string person_suffix { get; set; }
        public string person_gender { get; set; }
        public string person_birthDay { get; set; }
        public string person_birthMonth { get; set; }
        public string person_birthYear { get; set; }
        public string person_birthPlace { get; set; }
        public string person_living { get; set; }
        public string person_deathDay { get; set; }
        public string person_deathMonth { get; set; }
        public string person_deathYear { get; set; }
        public string person_deathPlace { get; set; }
        public string person_email { get; set; }
        public string person_location { get; set; }
        public string person_story { get; set; }
        public string person_pictureUrl { get; set; }
        public string person_newPictureId { get; set; }
        public string person_pictureCropX { get; set; }
        public string person_pictureCropY { get; set; }
        public string person_pictureCropW { get; set; }
        public string person_pictureCropH { get; set; }
        public string person_hasSurnamesChanged { get; set; }
        public string person_surnames { get; set; }
        public string paternalAncestor { get; set; }
        public string maternalAncestor { get; set; }
        public string imageFile { get; set; }
        public string notes { get; set; }
        /// <summary>
        /// motherId, fatherId and spouseId are text with no declared relation to other rows, so
        /// following the tree means looking rows up by these values in code.
        /// </summary>
        public string motherId { get; set; }
        public string fatherId { get; set; }
        public string spouseId { get; set; }
        public string generation { get; set; }
        public string dependsOnId { get; set; }
        /// <summary>
        /// Yes/no columns such as isTreeOwner are strings rather than bools, so sqlite-net stores
        /// whatever text they hold and tests must compare that text.
        /// </summary>
        public string isTreeOwner { get; set; }
        public string isFamilyPedigree { get; set; }
        public string yHaploGroup { get; set; }
        public string mtHaploGroup { get; set; }
        public string hasFamilyFinder { get; set; }
        public string isFamilyFinderMatch { get; set; }
        public string hasYTest { get; set; }
        public string isyTestMatch { get; set; }
        public string duplicateOfId { get; set; }
        public string yTestName { get; set; }
        public string hasMtTest { get; set; }
        public string isMtTestMatch { get; set; }
        public string mtMatchTest { get; set; }
        public string isMatch { get; set; }
        public string isLinked { get; set; }
        public string privacyLevel { get; set; }
        public string isInspectable { get; set; }
        public string sendLinkNotification { get; set; }
        /// <summary>
        /// Unlike the match, segment and in-common-with tables, this one has no GF_Sync column.
        /// </summary>
        public string created_date { get; set; }
    }
}
