using GeneGenie.Gedcom;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Text;
using System.Collections.Immutable;
using System.Security.Cryptography;
using DatabaseCore;

namespace DatabaseCore
{
    public class DBManager
    {
        /// <summary>
        /// Set by initDB when the database directory does not exist. No other method in this class
        /// writes it, so it keeps that value after later successful calls.
        /// </summary>
        public string ErrorMsg = string.Empty;
        /// <summary>
        /// Starts as null, so any query method called before initDB or StartDB fails with a
        /// NullReferenceException. ResetDB, both StartDB overloads and initDB each replace it with
        /// a new connection.
        /// </summary>
        protected SQLite.SQLiteConnection dbConnection = null!;
        /// <summary>
        /// File name that ExportDir is joined with. initDB and StartDB(string) set it, and
        /// StartDB() and ResetDB reopen the same file from it.
        /// </summary>
        string dbName = string.Empty;
        /// <summary>
        /// Single command object shared by nearly every method: each method sets CommandText and
        /// executes it, so the text left behind is whatever the last method ran. The command is
        /// bound to one connection, which is why ResetDB and every open path create a new one.
        /// </summary>
        protected SQLite.SQLiteCommand sqlCmd = null!;
        public string ServerURL = "http://dev.alnotro.com";
        /// <summary>
        /// Copied into loginUsername on the rows inserted by the kit, match-group, tree, single ICW
        /// and 23andMe Add methods. It must be set before those are called if the rows are to carry
        /// the signed-in user.
        /// </summary>
        public string Username = "";

        /// <summary>
        /// Opens nothing. ExportDir has to be set and initDB or StartDB called before any data
        /// method.
        /// </summary>
        public DBManager()
        {
        }

        public string ExportDir { get; set; } = null!;

        /// <summary>
        /// The SQL here quotes text values with double quotes; the bundled SQLite turns that off by
        /// default, so it is turned back on for each connection (DQS_DML and DQS_DDL).
        /// </summary>
        static void AllowQuotedStrings(SQLite.SQLiteConnection conn)
        {
            // The out value reports the setting after the change and is discarded.
            SQLitePCL.raw.sqlite3_db_config(conn.Handle, SQLitePCL.raw.SQLITE_DBCONFIG_DQS_DML, 1, out _);
            SQLitePCL.raw.sqlite3_db_config(conn.Handle, SQLitePCL.raw.SQLITE_DBCONFIG_DQS_DDL, 1, out _);
        }

        /// <summary>
        /// The guard matters because sqlite-net throws when BeginTransaction is called while a
        /// transaction is already open. A second call here leaves the current transaction running.
        /// </summary>
        public void StartTransaction()
        {
            if (!dbConnection.IsInTransaction) dbConnection.BeginTransaction();
        }

        /// <summary>
        /// Commits only an open transaction, so a call with none open does nothing. UpdateProgress
        /// pairs this method with StartTransaction to commit work in batches.
        /// </summary>
        public void EndTransaction()
        {
            if (dbConnection.IsInTransaction) dbConnection.Commit();
        }

        /// <summary>
        /// Compacts the database file. ResetDB runs first because it commits any open transaction,
        /// and VACUUM cannot run inside one. Every error is swallowed, so callers get no sign of
        /// whether the rebuild happened.
        /// </summary>
        public void RefreshDB()
        {
            try
            {
                ResetDB();
                sqlCmd.CommandText = "PRAGMA writable_schema=ON";
                sqlCmd.ExecuteNonQuery();
                sqlCmd.CommandText = "VACUUM";
                sqlCmd.ExecuteNonQuery();
                ResetDB();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Closes the current connection and opens the same file again with the settings StartDB
        /// and initDB use. Pending work is committed before the close. Failures while committing or
        /// disposing are ignored so that the reopen still happens.
        /// </summary>
        public void ResetDB()
        {
            // Cleared first so that, if opening the file throws below, later calls fail on a null
            // command instead of running against the disposed connection.
            sqlCmd = null!;
            try
            {
                if (dbConnection.IsInTransaction) dbConnection.Commit();
            }
            catch { }
            try
            { 
                dbConnection.Dispose(); 
            }
            catch { }

            // Forces a collection and waits for finalizers, so that any unreferenced objects still
            // tied to the old connection are finalized before the file is opened again.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            string path = Path.Combine(ExportDir, dbName);
            path = path.Replace("file://", "");

            // ReadWrite with Create makes the file if it is missing. FullMutex serializes use of
            // this connection across threads, and the final true stores DateTime values as ticks.
            dbConnection = new SQLite.SQLiteConnection(path, SQLite.SQLiteOpenFlags.ReadWrite|SQLite.SQLiteOpenFlags.Create|SQLite.SQLiteOpenFlags.FullMutex, true);
            AllowQuotedStrings(dbConnection);
            // Waits up to two minutes for a lock held elsewhere before a statement fails as busy.
            dbConnection.BusyTimeout = new TimeSpan(0, 2, 0);
            dbConnection.TimeExecution = false;

            sqlCmd = new SQLite.SQLiteCommand(dbConnection);
        }

        /// <summary>
        /// Builds match records with their segment lists for a set of match row ids. Only the FTDNA
        /// company is handled, so any other company returns an empty list. An id with no
        /// FTDNA_Matches2 row is skipped, and each id yields at most one entry.
        /// </summary>
        public List<CB_Match> GetCBMatches(string company, List<string> MatchIDs)
        {
            List<CB_Match> cbMatches = new List<CB_Match>();

            foreach (string m in MatchIDs)
            {
                switch (company)
                {
                    case "FTDNA":

                // The id is appended without quotes, so each entry of MatchIDs must be the numeric
                // Id of an FTDNA_Matches2 row.
                sqlCmd.CommandText = "select KitEncrypted as KitID, Name, TotalCM as SharedcM, familyTreeUrl as TreeURL from FTDNA_Matches2 where Id = " + m;
                        List<CB_Match> matches = sqlCmd.ExecuteQuery<CB_Match>();

                        if (matches != null && matches.Count > 0)
                        {
                            // Segments are found through the match row's eKit1 and eKit2 pair
                            // rather than its Id, because FTDNA_Chromo2 rows carry the two kits
                            // and not the match Id.
                            sqlCmd.CommandText = "select c.chromosome as Chromosome, c.cm as cM, c.p1 as Start, c.p2 as " +
                                "End, c.snps as SNPs from FTDNA_Chromo2 c join FTDNA_Matches2 m on m.eKit1 = c.eKit1 and " +
                                "m.eKit2 = c.eKit2 where m.Id = " + m;
                            
                            List<CB_Chromo> matchChromo = sqlCmd.ExecuteQuery<CB_Chromo>();

                            // Only the first returned row is used, and it receives the segment
                            // list.
                            matches[0].Chromo = matchChromo;

                            cbMatches.Add(matches[0]);
                        }

                        break;
                }
            }

            return cbMatches;
        }
        /// <summary>
        /// Reopens the file named by ExportDir and dbName, which an earlier initDB or
        /// StartDB(string) call must have set. Unlike initDB it creates no tables. Cancellation is
        /// passed on to the caller; any other failure gives false.
        /// </summary>
        public bool StartDB()
        {

            try
            {
                string mPath = System.IO.Path.Combine(ExportDir, dbName).Replace("file://", string.Empty);

                dbConnection = new SQLite.SQLiteConnection(mPath, SQLite.SQLiteOpenFlags.ReadWrite|SQLite.SQLiteOpenFlags.Create | SQLite.SQLiteOpenFlags.FullMutex, true);

                if (dbConnection == null) return false;


                AllowQuotedStrings(dbConnection);
                dbConnection.BusyTimeout = new TimeSpan(0, 2, 0);
                dbConnection.TimeExecution = false;

                sqlCmd = new SQLite.SQLiteCommand(dbConnection);

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return false;
            }
            }

        public bool StartDB(string strPath)
        {
            dbName = strPath;
            try
            {
                dbConnection = new SQLite.SQLiteConnection(strPath, SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.Create | SQLite.SQLiteOpenFlags.FullMutex, true);

                if (dbConnection == null) return false;


                AllowQuotedStrings(dbConnection);
                dbConnection.BusyTimeout = new TimeSpan(0, 2, 0);
                dbConnection.TimeExecution = false;

                sqlCmd = new SQLite.SQLiteCommand(dbConnection);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the database file and returns true once the connection exists. With init set it
        /// also deletes the old error log and then creates or extends every table and index, group
        /// by group. A group that fails is logged to DBError.txt and the rest still run, so true
        /// does not mean the schema is complete. A missing directory sets ErrorMsg and returns
        /// false; any other open failure is logged and returns false.
        /// </summary>
        public bool initDB(string dbName, bool init = false)
        {
            this.dbName = dbName;
            string path;
            try
            {
                try
                {
                    // The old log is removed only on an init run, so DBError.txt then holds just
                    // this run's errors. A failure to delete it is ignored.
                    if (init) File.Delete(Path.Combine(ExportDir, "DBError.txt"));
                }
                catch { }
                path = Path.Combine(ExportDir, dbName);
                path = path.Replace("file://", "");

                dbConnection = new SQLite.SQLiteConnection(path, SQLite.SQLiteOpenFlags.ReadWrite|SQLite.SQLiteOpenFlags.Create | SQLite.SQLiteOpenFlags.FullMutex, true);

                if (dbConnection == null) return false;


                AllowQuotedStrings(dbConnection);
                dbConnection.BusyTimeout = new TimeSpan(0, 2, 0);
                dbConnection.TimeExecution = false;

                sqlCmd = new SQLite.SQLiteCommand(dbConnection);

                // sqlite-net CreateTable adds missing columns to an existing table, and
                // CreateIndex uses "if not exists", so this block can run against a database that
                // already holds data.
                if (init)
                {
                    try
                    {
                        dbConnection.CreateTable<DNA_Login>();
                        // The index is unique, so SQLite rejects a second login row with the same
                        // company and username.
                        dbConnection.CreateIndex("IDX_DNA_Login", "DNA_Login", new string[] { "company", "username" }, true);

                        dbConnection.CreateTable<DNA_Kits>();
                        // Unique on company and guid, the same key Add_DNAKit looks up before it
                        // inserts.
                        dbConnection.CreateIndex("IDX_DNA_Kits", "DNA_Kits", new string[] { "company", "guid" }, true);

                        dbConnection.CreateTable<DNA_Process>();
                        dbConnection.CreateIndex("IDX_DNA_Process", "DNA_Process", new string[] { "dk_id", "start_time" }, false);

                        dbConnection.CreateTable<Settings>();
                        // Unique on key, so Settings holds one value per key, and the replace into
                        // statement further down overwrites that value.
                        dbConnection.CreateIndex("IDX_Settings", "Settings", new string[] { "key" }, true);

                        dbConnection.CreateTable<DNA_Tag>();

                        if (init)
                        {
                            try
                            {
                                // The index is dropped first because CreateIndex only creates an
                                // index that does not already exist, so an older IDX_DNA_Tag with
                                // other columns would otherwise stay. The drop fails when there is
                                // no such index, and that failure is ignored.
                                sqlCmd.CommandText = "DROP INDEX IDX_DNA_Tag";
                                sqlCmd.ExecuteNonQuery();
                            }
                            catch { }
                        }
                        // Not unique, so duplicate tags are kept out only by the lookup in
                        // Add_DNATag.
                        dbConnection.CreateIndex("IDX_DNA_Tag", "DNA_Tag", new string[] { "company", "matchguid", "testguid", "name" }, false);
                    }
                    catch (Exception serr)
                    {
                        // The log is opened in append mode, so entries from every group and every
                        // run build up until the next init run deletes the file.
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                        {
                            sw.Write("Kit Database Creation " + serr.Message + " - " + serr.StackTrace);
                        }
                    }

                    try
                    {
                        // DGIndividual and DGTree hold tree people for more than one source, told
                        // apart by the source column. GetCLAncestor reads them for FTDNA matches
                        // and for GEDmatch kits through their WikiTree link.
                        dbConnection.CreateTable<DGIndividual>();
                        dbConnection.CreateIndex("IDX_DGIndividualTM", "DGIndividual", new string[] { "treeid", "matchid" }, false);
                        dbConnection.CreateIndex("IDX_DGIndividualSM", "DGIndividual", new string[] { "source", "matchid" }, false);

                        dbConnection.CreateTable<DGTree>();
                        dbConnection.CreateIndex("IDX_DGTreeID", "DGTree", new string[] { "Id" }, false);
                        dbConnection.CreateIndex("IDX_DGTreeSource", "DGTree", new string[] { "source" }, false);
                    }
                    catch (Exception serr)
                    {
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                        {
                            sw.Write("DG Database Creation " + serr.Message + " - " + serr.StackTrace);
                        }
                    }

                    //
                    // Ancestry DB
                    //
                    try
                    {
                        // The Ancestry tables are created by DBAncestry, which is given the same
                        // path and dbName; its extra init step runs only on an init run. Errors
                        // from it are swallowed without being logged.
                        DBAncestry db = new DBAncestry(path);

                        db.ExportDir = ExportDir;
                        db.dbName = this.dbName;
                        db.AncestryCreateDB();

                        if (init)
                        {
                            db.AncestryInitDB();
                        }

                    }
                    catch { }

                    // 
                    // FTDNA DB
                    //
                    try
                    {
                        // Two FTDNA table sets exist: FTDNA_Matches, FTDNA_Chromo and FTDNA_ICW
                        // are keyed by result ids, and the tables ending in 2 are keyed by
                        // encrypted kit ids. Methods below read both sets, so both are created.
                        dbConnection.CreateTable<FTDNA_Kit>();
                        dbConnection.CreateTable<FTDNA_Matches>();
                        dbConnection.CreateIndex("IDX_FTDNA_Matches", "FTDNA_Matches", new string[] { "resultId1" }, false);

                        dbConnection.CreateTable<FTDNA_Chromo>();
                        dbConnection.CreateIndex("IDX_FTDNA_Chromo1", "FTDNA_Chromo", new string[] { "resultId1" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_Chromo2", "FTDNA_Chromo", new string[] { "resultId2" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ChromoB", "FTDNA_Chromo", new string[] { "resultId1", "resultId2" }, false);

                        dbConnection.CreateTable<FTDNA_ICW>();
                        // The overlapping ICW indexes cover lookups by each id alone and by the
                        // pair and the triple that the Add methods check.
                        dbConnection.CreateIndex("IDX_FTDNA_ICW_RR", "FTDNA_ICW", new string[] { "resultId1", "resultId2" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ICW_RI", "FTDNA_ICW", new string[] { "resultId1", "icw_resultId2" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ICW_RRI", "FTDNA_ICW", new string[] { "resultId1", "resultId2", "icw_resultId2" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ICW1", "FTDNA_ICW", new string[] { "resultId1" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ICW2", "FTDNA_ICW", new string[] { "resultId2" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ICW3", "FTDNA_ICW", new string[] { "icw_resultId2" }, false);

                        dbConnection.CreateTable<FTDNA_Matches2>();
                        dbConnection.CreateIndex("IDX_FTDNA_Matches2", "FTDNA_Matches2", new string[] { "eKit1" }, false);

                        dbConnection.CreateTable<FTDNA_Chromo2>();
                        dbConnection.CreateIndex("IDX_FTDNA_Chromo12", "FTDNA_Chromo2", new string[] { "eKit1" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_Chromo22", "FTDNA_Chromo2", new string[] { "eKit2" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ChromoB2", "FTDNA_Chromo2", new string[] { "eKit1", "eKit2" }, false);

                        dbConnection.CreateTable<FTDNA_ICW2>();
                        dbConnection.CreateIndex("IDX_FTDNA_ICW_RR2", "FTDNA_ICW2", new string[] { "eKitKit", "eKitMatch1" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ICW_RI2", "FTDNA_ICW2", new string[] { "eKitKit", "eKitMatch2" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ICW_RRI2", "FTDNA_ICW2", new string[] { "eKitKit", "eKitMatch1", "eKitMatch2" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ICW12", "FTDNA_ICW2", new string[] { "eKitKit" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ICW22", "FTDNA_ICW2", new string[] { "eKitMatch1" }, false);
                        dbConnection.CreateIndex("IDX_FTDNA_ICW32", "FTDNA_ICW2", new string[] { "eKitMatch2" }, false);

                        dbConnection.CreateTable<FTDNA_Tree>();
                        dbConnection.CreateIndex("IDX_FTDNA_Tree", "FTDNA_Tree", new string[] { "personKitNum" }, false);

                    }
                    catch (Exception serr)
                    {
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                        {
                            sw.Write("FTDNA Database Creation " + serr.Message + " - " + serr.StackTrace);
                        }
                    }
                    //
                    // 23andMe DB
                    //
                    try
                    {
                        dbConnection.CreateTable<MeAnd23W_Kit>();

                        dbConnection.CreateTable<MeAnd23W_Relatives>();
                        dbConnection.CreateIndex("IDX_MeAnd23W_Relatives", "MeAnd23W_Relatives", new string[] { "psid", "guid" }, false);

                        dbConnection.CreateTable<MeAnd23W_Matches>();
                        dbConnection.CreateIndex("IDX_MeAnd23W_Matches", "MeAnd23W_Matches", new string[] { "psid" }, false);

                        dbConnection.CreateTable<MeAnd23W_FIANew>();
                        dbConnection.CreateIndex("IDX_MeAnd23W_FIANews", "MeAnd23W_FIANew", new string[] { "shareId", "shareId1" }, false);

                        dbConnection.CreateTable<MeAnd23W_Profiles>();

                        dbConnection.CreateTable<MeAnd23W_Shares>();
                        dbConnection.CreateIndex("IDX_MeAnd23W_Shares", "MeAnd23W_Shares", new string[] { "psid", "guid" }, false);

                        dbConnection.CreateTable<MeAnd23W_Haplo>();

                        dbConnection.CreateTable<MeAnd23W_ICW>();
                        dbConnection.CreateIndex("IDX_MeAnd23W_ICW1", "MeAnd23W_ICW", new string[] { "id1", "id2" }, false);
                        dbConnection.CreateIndex("IDX_MeAnd23W_ICW2", "MeAnd23W_ICW", new string[] { "id2", "id1" }, false);

                        dbConnection.CreateTable<MeAnd23W_Triag>();
                        dbConnection.CreateIndex("IDX_MeAnd23W_Triag", "MeAnd23W_Triag", new string[] { "psid", "id1", "id2" }, false);
                        // Clears haplogroup columns that hold the text True or False instead of a
                        // haplogroup. Rows with real values are untouched, so repeating the update
                        // changes nothing.
                        if (init)
                        {
                            dbConnection.Execute("update MeAnd23W_Relatives set MaternalHaplogroup=null, PaternalHaplogroup=null where MaternalHaplogroup='True' or MaternalHaplogroup='False' or PaternalHaplogroup='True' or PaternalHaplogroup='False'");
                        }
                        try
                        {
                            // One-off cleanup guarded by the DGVer setting. It runs when no
                            // setting exists or when the stored text does not compare greater than
                            // the threshold; this is a string comparison, not a numeric one. It
                            // then writes a marker that does compare greater, so later init runs
                            // skip it.
                            sqlCmd.CommandText = "select * from Settings where key='DGVer'";
                            List<Settings> sv = sqlCmd.ExecuteQuery<Settings>();
                            if (sv.Count == 0 || !(sv[0].val.CompareTo("3.1.3.4") > 0))
                            {
                                // Picks FIA segment rows by reading created_date by character
                                // position: the month from characters 1–2, the first digit of the
                                // day at 4 and the year at 7–10. This relies on the stored text
                                // having that layout.
                                dbConnection.Execute("delete from MeAnd23W_FIANew where substr(created_date,7,4)='2020' and substr(created_date,1,2) = '05' and substr(created_date,4,1)>= '1'");
                                dbConnection.Execute("replace into Settings (key, val) values ('DGVer','3.1.3.7')");
                            }
                        }
                        catch (Exception ser)
                        {
                            using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                            {
                                sw.Write("Error Initing Ancestry database " + ser.Message + (ser.InnerException == null ? "" : ser.InnerException.ToString()) + " - " + ser.StackTrace);
                            }
                        }
                    }
                    catch (Exception ser)
                    {
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                        {
                            sw.Write("Error Creating 23andMe database " + ser.Message + (ser.InnerException == null ? "" : ser.InnerException.ToString()) + " - " + ser.StackTrace);
                        }
                    }
                    //
                    // GEDMatch DB
                    //
                    try
                    {
                        dbConnection.CreateTable<GM_Match>();
                        // GM_MATCH is indexed in both kit orders, so lookups from either side of a
                        // pair use an index. The third index serves range filters on shared for
                        // one kit.
                        dbConnection.CreateIndex("IDX_GM_MATCHKITa", "GM_MATCH", new string[] { "kita", "kitb" }, false);
                        dbConnection.CreateIndex("IDX_GM_MATCHKITb", "GM_MATCH", new string[] { "kitb", "kita" }, false);
                        dbConnection.CreateIndex("IDX_GM_MATCHKITs", "GM_MATCH", new string[] { "kita", "shared", "kitb" }, false);

                        dbConnection.CreateTable<GM_Segment>();
                        dbConnection.CreateIndex("IDX_GM_Segmenta", "GM_Segment", new string[] { "kita", "kitb" }, false);
                        dbConnection.CreateIndex("IDX_GM_Segmentb", "GM_Segment", new string[] { "kitb", "kita" }, false);

                        dbConnection.CreateTable<GM_ICW>();
                        dbConnection.CreateIndex("IDX_GM_ICWa", "GM_ICW", new string[] { "kita", "kitb" }, false);
                        dbConnection.CreateIndex("IDX_GM_ICWb", "GM_ICW", new string[] { "kitb", "kita" }, false);

                        dbConnection.CreateTable<GM_Kit>();
                        dbConnection.CreateIndex("IDX_GM_KIT", "GM_Kit", new string[] { "kit_num" }, false);
                        if (init)
                        {
                            // Removes every space from kita in segment rows that contain one; rows
                            // without spaces are skipped.
                            dbConnection.Execute("update gm_segment set kita = replace(kita, ' ', '') where kita like '% %'");
                            // Renames the company value Genesis to Gedmatch in DNA_Kits. The query
                            // switches below still accept both names.
                            dbConnection.Execute("update dna_kits set company='Gedmatch' where company='Genesis'");
                        }
                    }
                    catch (Exception ser)
                    {
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                        {
                            sw.Write("Error Creating GEDmatch database " + ser.Message + (ser.InnerException == null ? "" : ser.InnerException.ToString()) + " - " + ser.StackTrace);
                        }
                    }
                    //
                    // MyHeritage DB
                    //
                    try
                    {
                        dbConnection.CreateTable<MH_Match>();
                        // Unique on guid, so an insert with an existing guid fails. AddMH_Match
                        // therefore looks the guid up first and updates instead.
                        dbConnection.CreateIndex("IDX_MH_MATCH", "MH_Match", new string[] { "guid" }, true);

                        dbConnection.CreateTable<MH_Chromo>();
                        // Unique on the same guid, chromosome and start that AddMH_Chromo checks
                        // before inserting.
                        dbConnection.CreateIndex("IDX_MH_Chromo", "MH_Chromo", new string[] { "guid", "chromosome", "start" }, true);

                        dbConnection.CreateTable<MH_ICW>();
                        dbConnection.CreateIndex("IDX_MH_ICW1", "MH_ICW", new string[] { "id1", "id2" }, true);
                        dbConnection.CreateIndex("IDX_MH_ICW2", "MH_ICW", new string[] { "id2", "id1" }, true);

                        dbConnection.CreateTable<MH_Tree>();
                        dbConnection.CreateIndex("IDX_MH_Tree", "MH_Tree", new string[] { "treeurl" }, true);

                        dbConnection.CreateTable<MH_Ancestors>();
                        dbConnection.CreateIndex("IDX_MH_Ancestors", "MH_Ancestors", new string[] { "treeid" }, false);
                        dbConnection.CreateIndex("IDX_MH_Ancestors2", "MH_Ancestors", new string[] { "matchid" }, false);

                        dbConnection.CreateTable<MH_Triangulate>();
                        dbConnection.CreateIndex("IDX_MH_Triangulate", "MH_Triangulate", new string[] { "kitid" }, false);
                        if (init)
                        {
                            // Fills the kit and match ids from fixed character positions of guid
                            // for rows that lack them. MH_SetIds and AddMH_Chromo apply the same
                            // extraction to single rows.
                            dbConnection.Execute("update mh_match set testid = substr(guid,10,38), matchid = substr(guid,49,38) where testid is null or matchid is null");
                            dbConnection.Execute("update mh_chromo set guid1 = substr(guid,10,38), guid2 = substr(guid,49,38) where guid1 is null or guid2 is null");
                            // Adds the D- prefix to kitid values that lack it. Rows already
                            // prefixed are skipped, so running it again changes nothing.
                            dbConnection.Execute("update MH_Triangulate set kitid = 'D-' || kitid where kitid not like 'D-%'");
                        }
                    }
                    catch (Exception ser)
                    {
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                        {
                            sw.Write("Error Creating MH database " + ser.Message + (ser.InnerException == null ? "" : ser.InnerException.ToString()) + " - " + ser.StackTrace);
                        }
                    }
                    //
                    // Schedule DB
                    //
                    try
                    {
                        dbConnection.CreateTable<DNA_Schedule>();
                    }
                    catch (Exception ser)
                    {
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                        {
                            sw.Write("Error Creating DNA_Schedule database " + ser.Message + (ser.InnerException == null ? "" : ser.InnerException.ToString()) + " - " + ser.StackTrace);
                        }
                    }

                    //
                    // History DB
                    //
                    try
                    {
                        dbConnection.CreateTable<Gather_History>();
                    }
                    catch (Exception ser)
                    {
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                        {
                            sw.Write("Error Creating Gather_History database " + ser.Message + (ser.InnerException == null ? "" : ser.InnerException.ToString()) + " - " + ser.StackTrace);
                        }
                    }
                }

                // Reached once the connection is open, whether or not every schema group above
                // succeeded.
                return true;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                ErrorMsg = "Directory not found";
                return false;
            }
            catch (Exception ser)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                {
                    sw.Write("Database Error " + ser.Message + " - " + ser.StackTrace);
                }
                string msg = ser.Message;

                switch (msg)
                {
                    default:
                        msg = "db error!";
                        break;
                }

            }
            return false;
        }
        /// <summary>
        /// Lists surnames found in Ancestry_matchTrees across all kits, with the number of distinct
        /// matches (Files) and of tree rows (People). A surname seen only once is left out. Rows
        /// are ordered by Files descending, then surname descending, then People. Example: a
        /// surname on three rows in two match trees gives Files 2 and People 3.
        /// </summary>
        public List<GWDSurname> LoadSurname(string guid = "", float mincM = 0, float maxcM = 9000)
        {
            try
            {
                string sqlCmdText = @"select surname as LastName, count(distinct matchid) as Files, count(*) as People from Ancestry_matchTrees
                        where surname is not null
                        group by surname
                        having count(*) > 1
                        order by 2 desc, 1 desc, 3";

                sqlCmd.CommandText = sqlCmdText;
                List<GWDSurname> lSurname = sqlCmd.ExecuteQuery<GWDSurname>();

                return lSurname;
            }
            catch (Exception)
            {
                return new List<GWDSurname>();
            }
        }

        public List<GWDPerson> LoadSurnamePeople(string surname)
        {
            try
            {
                // Null fields come back as empty strings and Sex is always U. distinct folds
                // together rows that are identical after that.
                string sqlCmdText = "select distinct ifnull(surname,'') as LastName, ifnull(given,'') as FirstName, ifnull(birthdate,'') as BirthDate, ifnull(deathdate,'') as DeathDate, ifnull(birthplace,'') as BirthLocation , ifnull(deathplace,'') as DeathLocation , 'U' as Sex from Ancestry_matchTrees";

                sqlCmdText += " where surname = ?";

                // The surname is bound as a parameter, so quotes in it need no escaping.
                List<GWDPerson> lPerson = dbConnection.CreateCommand(sqlCmdText, surname).ExecuteQuery<GWDPerson>();

                return lPerson;
            }
            catch (Exception)
            {
                return new List<GWDPerson>();
            }
        }
        public List<DNA_Kits> GetKits()
        {
            try
            {
                // Combines Ancestry profiles, reported under a fixed Ancestry company, with
                // DNA_Kits rows for the other services; the company test on DNA_Kits ignores case.
                // The union removes identical rows, and the order applies to the whole result.
                // created_date is a fixed text literal, not the stored date.
                sqlCmd.CommandText = "select Id, 'Ancestry' as company, guid, name, null as id2, null as id3, '1/1/2018' as created_date from Ancestry_Profiles union select Id, Company, guid, name, id2, id3, '/1/1/2018' as created_date from DNA_Kits where upper(Company) in ( 'FTDNA', '23ANDME', 'GENESIS','GEDMATCH', 'MYHERITAGE') order by Company, name";
                List<DNA_Kits> lKits = sqlCmd.ExecuteQuery<DNA_Kits>();

                return lKits;
            }
            catch (Exception)
            {
                return new List<DNA_Kits>();
            }
        }
        /// <summary>
        /// Returns the match list for one kit of the named service. For Ancestry, a non-empty
        /// surname is inserted as-is into an IN list that is compared with lower(surname). It must
        /// therefore already be a quoted, comma-separated lowercase list, such as 'smith','jones',
        /// and only matches whose tree holds one of those names are returned. Any failure returns
        /// an empty list.
        /// </summary>
        public List<CL_Match> GetCLMatch(string guid, string company, int mincM, int maxcM, string surname)
        {
            try
            {
                switch (company)
                {
                    case "Ancestry":

                        if (surname.Length > 0)
                        {
                            // distinct is needed because the tree join gives one row for each
                            // matching person in a match's tree.
                            sqlCmd.CommandText = $"select distinct matchGuid as MatchID, note as Notes, matchTestDisplayName as Name, " +
                                "sharedCentimorgans as SharedCM, matchTreeId as TreeURL, " +
                                $"'https://www.ancestry.com/discoveryui-matches/compare/' || mg.testguid || '/with/' || mg.matchguid as MatchURL, matchTreeIsPrivate as TreePrivate" +
                                " from ancestry_matchgroups mg inner join Ancestry_matchTrees t on mg.matchguid=t.matchid and lower(surname) in (" + surname + ") where testguid=\"" + guid + "\"";
                        }
                        else
                        {

                            sqlCmd.CommandText = $"select matchGuid as MatchID, note as Notes, matchTestDisplayName as Name, " +
                                "sharedCentimorgans as SharedCM, matchTreeId as TreeURL, " +
                                $"'https://www.ancestry.com/discoveryui-matches/compare/' || mg.testguid || '/with/' || mg.matchguid as MatchURL, matchTreeIsPrivate as TreePrivate" +
                                $" from ancestry_matchgroups mg where testguid=\"" + guid + "\"";
                        }
                        break;

                    case "FTDNA":
                        sqlCmd.CommandText = $"select eKit2 as MatchID, name as Name, totalCM as SharedCM, " +
                                $"familyTreeUrl as TreeURL, null as MatchURL from FTDNA_Matches2 where ekit1 = '" + guid + "'";
                        break;

                    case "23andMe":
                        // dnashared is text, and CAST reads its leading number, so 1.5 % becomes
                        // 1.5; a null falls back to a text that casts to 0. Example: 1.5 × 7440
                        // gives 11160.
                        sqlCmd.CommandText = $"select ehid as MatchID, name as Name, " +
                                $"cast(ifnull(dnashared, \"0 % \") as float) * 7440 as SharedCM, null as TreeURL, null as MatchURL from MeAnd23W_Relatives where psid = '" + guid + "'";
                        break;

                    case "Gedmatch":
                    case "Genesis":
                        // The inner join drops matches that have no GM_Kit row. TreeURL is built
                        // from that kit's wtnameid, so a null wtnameid makes TreeURL null.
                        sqlCmd.CommandText = $"select kitb as MatchID, name as Name, shared as SharedCM, " +
                                $"'https://www.wikitree.com/treeewidget/' || wtnameid || '/89' as TreeURL, null as MatchURL from GM_Match m inner join GM_Kit k on k.kit_num=m.kitb where kita = '" + guid + "'";

                        break;

                    case "MyHeritage":
                        sqlCmd.CommandText = $"select matchid as MatchID, name as Name, totalCM as SharedCM, tree_url as TreeURL, person_url as MatchURL from MH_Match where testid = '" + guid + "'";
                        break;
                }
                List<CL_Match> lMatch = sqlCmd.ExecuteQuery<CL_Match>();

                return lMatch;
            }
            catch (Exception)
            {
                return new List<CL_Match>();
            }
        }

        /// <summary>
        /// Returns tree people for the matches of one kit. Ancestry and FTDNA keep matches whose
        /// shared cM is at least mincM and below maxcM, and GEDmatch uses the same half-open range
        /// on shared. MyHeritage applies no range. On any failure an empty list comes back.
        /// </summary>
        public List<CL_Ancestor> GetCLAncestor(string guid, string company, int mincM, int maxcM, string surname)
        {
            // Cleared so that an unrecognised company does not rerun the query the previous method
            // left in sqlCmd.
            sqlCmd.CommandText = "";
            try
            {
                switch (company)
                {
                    case "Ancestry":

                        // A missing surname is replaced by the match's display name when relid is
                        // 1, and by Unknown otherwise.
                        sqlCmd.CommandText = $"select t.matchid as MatchID, case when t.surname is null and relid=1 then matchTestDisplayName when t.surname is null then 'Unknown' else t.surname end as Surname, ifnull(t.given, ' ') as Given, " +
                            $"birthdate as BirthDate, deathdate as DeathDate, " +
                            $"birthplace as BirthPlace, deathplace as DeathPlace, fatherId as " +
                            $"FatherId, motherId as MotherId, personId as PersonId, " +
                            $"relid as RelId from Ancestry_matchTrees" +
                            $" t join ancestry_matchgroups m on m.matchGuid = t.matchid where m.testguid=\"" + guid + "\" and sharedCentimorgans >= " + mincM.ToString() +
                        " and sharedCentimorgans < " + maxcM.ToString();


                        break;

                    case "FTDNA":
                        // ifnull(surname, ' ') > ' ' keeps only surnames that sort after a single
                        // space. Null, empty and a lone space are dropped; A is kept.
                        sqlCmd.CommandText = $"select t.matchid as MatchID, surname as Surname, ifnull(given, ' ') as Given, " +
                                $"BirthDate, DeathDate, " +
                                $"BirthPlace, DeathPlace, fatherId as " +
                                $"FatherId, motherId as MotherId, personId as PersonId from " +
                                $"DGIndividual i inner join dgtree t on i.treeid=t.id inner " +
                                $"join FTDNA_Matches2 m on m.ekit2 = t.matchid where ifnull(surname, ' ') > ' ' and " +
                                $"m.ekit1=\"" + guid + "\" and totalCMf >= " + mincM.ToString() +
                        " and totalCMf < " + maxcM.ToString();



                        break;
                    case "Gedmatch":
                    case "Genesis":

                        // GEDmatch kits reach tree people through GM_Kit.WTNameID, which is
                        // matched against DGTree rows whose source is WikiTree.
                        sqlCmd.CommandText = @$"select distinct m.kitb as MatchID, ifnull(surname, '') as Surname, ifnull(given, ' ') as Given, BirthDate, DeathDate, BirthPlace, DeathPlace, fatherId as FatherId, motherId as MotherId, personId as PersonId 
                                            from gm_match m
                                            inner join gm_kit k on k.kit_num=m.kitb
                                            inner join dgtree t on t.source='WikiTree' and t.treeid=k.WTNameID
                                            inner join DGIndividual i on t.id = i.treeid
                                            where m.kita='{guid}' and shared >= {mincM.ToString()} and shared < {maxcM.ToString()}";
                        break;

                    case "MyHeritage":
                        sqlCmd.CommandText = $"select m.matchid as MatchID, a.surname as Surname, ifnull(a.given, ' ') as Given, birthdate as BirthDate, deathdate as DeathDate, " +
                                $"birthplace as BirthPlace, deathplace as DeathPlace, fatherId as " +
                                $"FatherId, motherId as MotherId, personId as PersonId  from MH_Match m join " +
                                $"MH_Tree t on t.treeurl = m.tree_url join MH_Ancestors a " +
                                $"on a.treeid=t.id where m.testid = '" + guid + "'";

                        break;
                
            
            }
                List<CL_Ancestor> lAncestor = sqlCmd.ExecuteQuery<CL_Ancestor>();

                return lAncestor;
            }
            catch (Exception)
            {
                return new List<CL_Ancestor>();
            }
        }

        /// <summary>
        /// Returns shared-match pairs for one kit, with both members limited to min..max cM
        /// inclusive. shared is a floor on the pair's own shared cM for GEDmatch and MyHeritage
        /// only, and the 23andMe query ignores min and max. Failures give an empty list.
        /// </summary>
        public List<CL_ICW> GetCLICW(string guid, int min, int max, int shared, string company = "Ancestry")
        {
            List<CL_ICW> l;
            List<CL_ICW> l1;
            List<CL_ICW> retICW;

            try
            {
                switch (company)
                {
                    case "Ancestry":
                        // Ancestry_ICW may hold a pair in one or both directions. The union adds
                        // each stored pair reversed unless the reverse is already stored, so each
                        // direction comes out once. Both matches must belong to the same test kit.
                        sqlCmd.CommandText = $"select distinct matchid as MatchID, icwid as ICWID" +
                                            $" from ancestry_matchgroups mgm" +
                                            $" INNER" +
                                            $" join (select a1.matchid, a1.icwid" +
                                      $" from Ancestry_ICW a1" +
                                            $" union" +
                                            $" select a2.icwid, a2.matchid" +
                                            $" from Ancestry_ICW a2" +
                                            $" left join Ancestry_ICW a3 on a2.matchid = a3.icwid and a2.icwid = a3.matchid" +
                                            $" where a3.matchid is null) icw on mgm.matchguid = icw.matchid" +
                                            $" INNER join ancestry_matchgroups mgi on mgi.matchguid = icw.icwid  and mgi.testguid = mgm.testguid and mgi.sharedCentimorgans >= " + min.ToString() + " and mgi.sharedCentimorgans <= " + max.ToString();
                        sqlCmd.CommandText += $" where mgm.testguid = \"" + guid + "\" and mgm.sharedCentimorgans >= " + min.ToString() +
                      " and mgm.sharedCentimorgans <= " + max.ToString();
                        break;

                    case "FTDNA":
                        sqlCmd.CommandText = "select distinct m1.ekit2 as MatchID, m2.eKit2 as ICWID " +
                                               "from FTDNA_ICW2 i" +
                                               $" join FTDNA_Matches2 m1 on m1.ekit2 = i.eKitMatch1" +
                                               $" join FTDNA_Matches2 m2 on m2.ekit2 = i.eKitMatch2" +
                                               $" where i.ekitkit = \'" + guid + "\' and m1.totalcMf >= " + min.ToString() +
                                               " and m1.totalcMf <= " + max.ToString() + " and m2.totalcMf >= " + min.ToString() +
                                               " and m2.totalcMf <= " + max.ToString();

                        break;
                    case "Gedmatch":
                    case "Genesis":

                        sqlCmd.CommandText = @$"select distinct i.kita as MatchID, i.kitb as ICWID
                                            from (select distinct i.kita, i.kitb from GM_Match ma INNER JOIN GM_ICW i on ma.kitb=i.kita 
                                                and ma.shared >= {min.ToString()} and ma.shared <= {max.ToString()} and i.totalCM >= {shared.ToString()} where ma.kita = '{guid}') i inner join GM_Match mb on mb.kitb=i.kitb and mb.kita='{guid}' and mb.shared >= {min.ToString()} and mb.shared <={max.ToString()}";
                        break;

                    case "23andMe":
                        sqlCmd.CommandText = "select distinct i.id1 as MatchID, i.id2 as ICWID" +
                                        "\r\n                                        from MeAnd23W_Relatives m1" +
                                        "\r\n                                        inner join MeAnd23W_Relatives m2 on m1.psid=m2.psid and m1.ehid <> m2.ehid" +
                                        $" inner join MeAnd23W_ICW i on i.id1=m1.ehid and i.id2=m2.ehid" +
                                        $" where m1.psid='{guid}'";
                        break;

                    case "MyHeritage":
                        sqlCmd.CommandText = $"select distinct id1 as MatchID, " +
                                               "id2 as ICWID " +
                                               "from MH_ICW i" +
                                               $" join MH_Match m1 on m1.matchid = i.id1" +
                                               $" join MH_Match m2 on m2.matchid = i.id2" +
                                               $" where m1.testid = '{guid}' and cast(m1.totalcM as decimal) >= " + min.ToString() +
                                               " and cast(m1.totalcM as decimal) <= " + max.ToString() + $"   and m2.testid = '{guid}' and cast(m2.totalcM as decimal) >= " +
                                               min.ToString() + " and cast(m2.totalcM as decimal) <= " + max.ToString() +
                                               $"   and i.totalcM >= " + shared.ToString();
                        break;
                }
                l = sqlCmd.ExecuteQuery<CL_ICW>();

                l1 = new List<CL_ICW>();

                // MyHeritage pairs are mirrored in memory: for each pair whose reverse is not in
                // the result, the reverse is added. Example: (A,B) and (B,C) also give (B,A) and
                // (C,B), four pairs in all. Each pair scans the whole list, so the cost grows with
                // the square of the count.
                if (company == "MyHeritage")
                {
                    foreach (var aa in l)
                    {
                        if (l.Where(x => x.ICWID == aa.MatchID && x.MatchID == aa.ICWID).Count() == 0) l1.Add(new CL_ICW() { MatchID = aa.ICWID, ICWID = aa.MatchID });
                    }
                }

                retICW = l.Union(l1).ToList();
            }
            catch (Exception)
            {
                retICW = new List<CL_ICW>();
            }
            return retICW;
        }

        /// <summary>
        /// Kits of the non-Ancestry services that have a guid; upper() makes the company test
        /// ignore case.
        /// </summary>
        public List<DNA_Kits> GetCMAKits()
        {
            try
            {
                sqlCmd.CommandText = "select Id, Company, guid, name, id2, id3, '1/1/2018' as created_date from " +
                    "DNA_Kits where upper(Company) in ('GENESIS','GEDMATCH','FTDNA','23ANDME', 'MYHERITAGE') and ifnull(guid,'') <> '' order by Company, name";
                List<DNA_Kits> lKits = sqlCmd.ExecuteQuery<DNA_Kits>();

                return lKits;
            }
            catch (Exception)
            {
                return new List<DNA_Kits>();
            }
        }

        /// <summary>
        /// The same per-service match lists as GetCLMatch, without the Ancestry case. Any failure
        /// gives an empty list.
        /// </summary>
        public List<CMA_Match> GetCMAMatch(string guid, string company)
        {
            try
            {
                switch (company)
                {
                    case "FTDNA":
                        sqlCmd.CommandText = $"select eKit2 as MatchID, name as Name, totalCM as SharedCM, " +
                                $"familyTreeUrl as TreeURL, null as MatchURL from FTDNA_Matches2 where eKit1 = \'" + guid + "\'";
                        break;

                    case "Gedmatch":
                    case "Genesis":
                        sqlCmd.CommandText = $"select kitb as MatchID, name as Name, shared as SharedCM, " +
                                $"'https://www.wikitree.com/treeewidget/' || wtnameid || '/89' as TreeURL, null as MatchURL from GM_Match m inner join GM_Kit k on " +
                                $"k.kit_num = m.kitb where kita = \'" + guid + "\'";
                        break;

                    case "23andMe":
                        sqlCmd.CommandText = $"select ehid as MatchID, name as Name, " +
                                $"cast(ifnull(dnashared, \"0 % \") as float) * 7440 as SharedCM, null as TreeURL, null as MatchURL from MeAnd23W_Relatives where psid = '" + guid + "'";
                        break;

                    case "MyHeritage":
                        sqlCmd.CommandText = $"select matchid as MatchID, name as Name, totalCM as SharedCM, tree_url as TreeURL, person_url as MatchURL from MH_Match where testid = '" + guid + "'";
                        break;
                }
                List<CMA_Match> lMatch = sqlCmd.ExecuteQuery<CMA_Match>();

                return lMatch;
            }
            catch (Exception)
            {
                return new List<CMA_Match>();
            }
        }

        /// <summary>
        /// Shared-match pairs for the matrix view: both members must be in min..max cM inclusive,
        /// there is no pair-level floor, and there is no Ancestry case. Only MyHeritage pairs are
        /// mirrored in memory, as in GetCLICW.
        /// </summary>
        public List<CMA_ICW> GetCMAICW(string guid, int min, int max, string company = "Ancestry")
        {
            List<CMA_ICW> l;
            List<CMA_ICW> l1;
            List<CMA_ICW> retICW;

            try
            {
                switch (company)
                {
                    case "FTDNA":
                        sqlCmd.CommandText = $"select distinct i.eKitMatch1 as MatchID, " +
                                               "i.eKitMatch2 as ICWID " +
                                               "from FTDNA_ICW2 i" +
                                               $" join FTDNA_Matches2 m1 on m1.eKit2 = i.eKitMatch1" +
                                               $" join FTDNA_Matches2 m2 on m2.eKit2 = i.eKitMatch2" +
                                               $" where i.eKitKit = \'" + guid + "\' and cast(m1.totalcM as decimal) >= " + min.ToString() +
                                              " and cast(m1.totalcM as decimal) <= " + max.ToString() + " and cast(m2.totalcM as decimal) >= " + min.ToString() +
                                               " and cast(m2.totalcM as decimal) <= " + max.ToString();
                        break;

                    case "Gedmatch":
                    case "Genesis":
                        // The inner query keeps ICW pairs whose first kit is a match of guid
                        // within range, and the outer join keeps those whose second kit is one
                        // too. Example: with A and B both in range, (A,B) passes; with B out of
                        // range it is dropped.
                        sqlCmd.CommandText = @$"select distinct i.kita as MatchID, i.kitb as ICWID
                                            from (select distinct i.kita, i.kitb from GM_Match ma INNER JOIN GM_ICW i on ma.kitb=i.kita 
                                                and ma.shared >= {min.ToString()} and ma.shared <= {max.ToString()} where ma.kita = '{guid}') i inner join GM_Match mb on mb.kitb=i.kitb and mb.kita='{guid}' and mb.shared >= {min.ToString()} and mb.shared <={max.ToString()}";
                        break;

                    case "23andMe":
                        sqlCmd.CommandText = @$"select distinct i.id1 as MatchID, i.id2 as ICWID
                                        from MeAnd23W_Relatives m1
                                        inner
                                        join MeAnd23W_Relatives m2 on m1.psid = m2.psid and m1.ehid<> m2.ehid
                                        inner join MeAnd23W_ICW i on i.id1 = m1.ehid and i.id2 = m2.ehid
                                        where m1.psid = '{guid}'";
                        break;

                    case "MyHeritage":
                        sqlCmd.CommandText = $"select distinct id1 as MatchID, " +
                                               "id2 as ICWID " +
                                               $"from MH_ICW i" +
                                               $" join MH_Match m1 on m1.matchid = i.id1" +
                                               $" join MH_Match m2 on m2.matchid = i.id2" +
                                               $" where m1.testid = '{guid}' and cast(m1.totalcM as decimal) >= " + min.ToString() +
                                               " and cast(m1.totalcM as decimal) <= " + max.ToString() + $"   and m2.testid = '{guid}' and cast(m2.totalcM as decimal) >= " +
                                               min.ToString() + " and cast(m2.totalcM as decimal) <= " + max.ToString();
                        break;
                }

                l = sqlCmd.ExecuteQuery<CMA_ICW>();

                l1 = new List<CMA_ICW>();

                if (company == "MyHeritage")
                {
                    foreach (var aa in l)
                    {
                        if (l.Where(x => x.ICWID == aa.MatchID && x.MatchID == aa.ICWID).Count() == 0) l1.Add(new CMA_ICW() { MatchID = aa.ICWID, ICWID = aa.MatchID });
                    }
                }

                retICW = l.Union(l1).ToList();
            }
            catch (Exception)
            {
                retICW = new List<CMA_ICW>();
            }
            return retICW;
        }

        /// <summary>
        /// Returns segments shared by the kit and its matches, with KitID as the other side. Rows
        /// may list the kit on either side, so two selects are unioned, one per side, and min and
        /// max filter each segment's own cM inclusively. 23andMe ignores the range, and Ancestry
        /// returns nothing because no segment table is read for it.
        /// </summary>
        public List<CMA_Chromo> GetCMAChromo(string guid, string company, int min, int max)
        {
            try
            {
                switch (company)
                {
                    case "FTDNA":

                        sqlCmd.CommandText = $"select eKit2 as KitID, chromosome as Chromosome, p1 as Start,p2 as End, cmFloat as cM, snpsI as SNPS from " +
                                            $"FTDNA_Chromo2 where eKit1 = \'" + guid + "\'  and cmfloat >= " + min.ToString() + " and cmfloat <= " + max.ToString() +
                                $" union select eKit1 as KitID, chromosome as Chromosome, p1 as Start,p2 as End, cmFloat as cM, snpsI as SNPS from " +
                                $"FTDNA_Chromo2 where eKit2 = '" + guid + "'  and cmfloat >= " + min.ToString() + " and cmfloat <= " + max.ToString();
                        break;

                    case "Gedmatch":
                    case "Genesis":
                        sqlCmd.CommandText = $@"select distinct KitID, chromosome, start, end,cm, snps
                            from(
                            select kitb as KitID, chromosome as Chromosome, p1 as Start,p2 as End, cm as cM, snps as SNPS
                            from GM_Segment where kita = '{guid}' and cm >= " + min.ToString() + " and cm <= " + max.ToString() +
                                $"  UNION select kita as KitID, chromosome as Chromosome, p1 as Start,p2 as End, cm as cM, snps as SNPS from GM_Segment where kitb = '{guid}' and cm >= " + min.ToString() + " and cm <= " + max.ToString() + ")";
                        break;

                    case "23andMe":
                        sqlCmd.CommandText = $@"select distinct KitID, chromosome, start, end,cm, snps
                            from(
                            select f.shareid as KitID, case when chromosome='X' then 23 else chromosome end as Chromosome, startpoint as Start,endpoint as End, GeneticDistance as cM, snps as SNPS
                            from meand23w_relatives r join MeAnd23W_Shares s on s.guid=r.psid inner join meand23w_fianew f on f.shareid1=r.psid and f.shareid=r.ehid
                            where r.psid='{guid}' and ifnull(ehid,'') <> '') a";
                        break;

                    case "MyHeritage":
                        sqlCmd.CommandText = $"select guid2 as KitID, chromosome as Chromosome, start as Start, end as End, cm as cM, snps as SNPS from MH_Chromo where guid1 = '" + guid + "'" +
                            "  and cast(cm as float) >= " + min.ToString() + " and cast(cm as float) <= " + max.ToString() +
                                $" union select guid1 as KitID, chromosome as Chromosome, start as Start,end as End,  cm as cM, snps as SNPS from MH_Chromo where guid2 = '" + guid + "'" +
                            "  and cast(cm as float) >= " + min.ToString() + " and cast(cm as float) <= " + max.ToString();
                        break;
                    case "Ancestry":
                        return new List<CMA_Chromo>();

                        
                }

                List<CMA_Chromo> lMatch = sqlCmd.ExecuteQuery<CMA_Chromo>();

                return lMatch;
            }
            catch (Exception)
            {
                return new List<CMA_Chromo>();
            }
        }

        /// <summary>
        /// Returns the Id of the DGIndividual row with the same source and personId, inserting di
        /// first when none exists. Rows are read into DNA_Login objects and only Id is used, since
        /// sqlite-net fills properties by column name. A lookup failure returns 0 without
        /// inserting, while an insert failure propagates. 0 also means the row could not be read
        /// back.
        /// </summary>
        public int Add_DGIndividual(DGIndividual di)
        {
            try
            {
                // Values are wrapped in double quotes, which SQLite reads as string literals
                // because AllowQuotedStrings turned that on for the connection.
                sqlCmd.CommandText = "select * from DGIndividual where source=\"" + di.source + "\" and personId =\"" + di.personId + "\"";
                List<DNA_Login> l = sqlCmd.ExecuteQuery<DNA_Login>();

                if (l.Count > 0) return l[0].Id;
            }
            catch (Exception)
            {
                return 0;

            }
            dbConnection.Insert(di);
            sqlCmd.CommandText = "select * from DGIndividual where source=\"" + di.source + "\" and personId =\"" + di.personId + "\"";
            List<DNA_Login> l1 = sqlCmd.ExecuteQuery<DNA_Login>();


            if (l1.Count > 0) return l1[0].Id;
            else return 0;
        }

        /// <summary>
        /// The same get-or-insert as Add_DGIndividual, keyed on source and treeid.
        /// </summary>
        public int Add_DGTree(DGTree dt)
        {
            try
            {
                sqlCmd.CommandText = "select * from DGTree where source=\"" + dt.source + "\" and treeid =\"" + dt.treeid + "\"";
                List<DNA_Login> l = sqlCmd.ExecuteQuery<DNA_Login>();

                if (l.Count > 0) return l[0].Id;
            }
            catch (Exception)
            {
                return 0;

            }
            dbConnection.Insert(dt);
            sqlCmd.CommandText = "select * from DGTree where source=\"" + dt.source + "\" and treeid =\"" + dt.treeid + "\"";
            List<DNA_Login> l1 = sqlCmd.ExecuteQuery<DNA_Login>();


            if (l1.Count > 0) return l1[0].Id;
            else return 0;
        }

        public List<DGIndividual> Get_DGIndividual(string source, string treeid)
        {
            // Both the tree and the person must carry the given source, and the tree is picked by
            // its external treeid.
            sqlCmd.CommandText = "select * from DGIndividual di INNER JOIN DGTree dt on di.treeid=dt.id and dt.source = '" + source + "'where di.source = '" + source + "'  and dt.treeid = '" + treeid + "'";
            List<DGIndividual> associations = sqlCmd.ExecuteQuery<DGIndividual>();

            return associations;
        }

        public List<DGTree> Get_DGTree(string source, string treeid)
        {
            sqlCmd.CommandText = "select * from DGTree dt where source = '" + source + "' and treeid = '" + treeid + "'";
            List<DGTree> associations = sqlCmd.ExecuteQuery<DGTree>();
            return associations;
        }

        /// <summary>
        /// Get-or-insert for a login keyed on company and username. Both the lookup and the
        /// read-back compare against the username in lower case.
        /// </summary>
        public int Add_DNALogin(DNA_Login dk)
        {
            try
            {
                sqlCmd.CommandText = "select * from DNA_Login where company=\"" + dk.company + "\" and username =\"" + dk.username.ToLower() + "\"";
                List<DNA_Login> l = sqlCmd.ExecuteQuery<DNA_Login>();

                if (l.Count > 0) return l[0].Id;
            }
            catch (Exception)
            {
                return 0;

            }
            dbConnection.Insert(dk);
            sqlCmd.CommandText = "select * from DNA_Login where company=\"" + dk.company + "\" and username =\"" + dk.username.ToLower() + "\"";
            List<DNA_Login> l1 = sqlCmd.ExecuteQuery<DNA_Login>();


            if (l1.Count > 0) return l1[0].Id;
            else return 0;
        }

        /// <summary>
        /// Insert-or-update of a tag keyed on company, match, test and tag name; sqlite-net turns
        /// the LINQ Where into a parameterized query. On update the stored created_date is kept.
        /// Update writes by dk's primary key, so dk must carry the stored row's key for that row to
        /// change. Every failure is swallowed.
        /// </summary>
        public void Add_DNATag(DNA_Tag dk)
        {
            try
            {
                DNA_Tag stored = dbConnection.Table<DNA_Tag>().Where(x => x.company == dk.company && x.matchguid == dk.matchguid && x.testguid == dk.testguid && x.name == dk.name).FirstOrDefault();

                if (stored is null)
                {
                    dbConnection.Insert(dk);

                }
                else
                {
                    dk.created_date = stored.created_date;
                    dbConnection.Update(dk);
                }
                    
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Deletes every DNA_Tag row whose guid column equals guid, whatever its company.
        /// </summary>
        public void Delete_DNATag(string company, string guid)
        {
            dbConnection.Execute("delete from DNA_Tag where guid= '" + guid + "'");
        }

        /// <summary>
        /// Returns the kit's stored tags, with company compared case-insensitively, plus tags
        /// derived from Ancestry_matchGroups: the parent cluster name and fixed paternal and
        /// maternal names. Derived rows have a null id and created_date and are added whatever
        /// company is passed. UNION lines columns up by position, so DNA_Tag's column order must be
        /// id, company, testguid, matchguid, name, created_date.
        /// </summary>
        public List<DNA_Tag> Get_DNATags(string company, string guid)
        {
            sqlCmd.CommandText = "select * from DNA_Tag where lower(company)=\"" + company.ToLower() + "\" and testguid =\"" + guid + "\" " +
                "union select null as id, 'ANCESTRY' as company, testguid, matchguid, parentCluster, null as created_date from Ancestry_matchGroups where testguid =\"" + guid + "\" and parentCluster is not null " +
                "union select null as id, 'ANCESTRY' as company, testguid, matchguid, 'AncestryPaternal', null as created_date from Ancestry_matchGroups where testguid =\"" + guid + "\" and paternal=true " +
                "union select null as id, 'ANCESTRY' as company, testguid, matchguid, 'AncestryMaternal', null as created_date from Ancestry_matchGroups where testguid =\"" + guid + "\" and maternal=true";

            List<DNA_Tag> lTags = sqlCmd.ExecuteQuery<DNA_Tag>();

            return lTags;
        }

        /// <summary>
        /// Upsert keyed on company and guid. An existing row gets the new name, id2 and id3, and
        /// its Id is returned; otherwise the kit is inserted and its Id read back. Double quotes
        /// are removed from the name because the values sit inside double-quoted SQL literals.
        /// Lookup and update errors are rethrown.
        /// </summary>
        public int Add_DNAKit(DNA_Kits dk)
        {
            try
            {
                sqlCmd.CommandText = "select * from DNA_Kits where company=\"" + dk.company + "\" and guid =\"" + dk.guid + "\"";
                List<DNA_Kits> l = sqlCmd.ExecuteQuery<DNA_Kits>();

                if (l.Count > 0)
                {
                    sqlCmd.CommandText = "update DNA_Kits set name=\"" + dk.name.Replace("\"", "") + "\", id2=\"" + dk.id2 + "\", id3=\"" + dk.id3 + "\" where company=\"" + dk.company + "\" and guid =\"" + dk.guid + "\"";
                    sqlCmd.ExecuteNonQuery();

                    return l[0].Id;
                }
            }
            catch (Exception ser) { throw ser; }
            dbConnection.Insert(dk);
            sqlCmd.CommandText = "select * from DNA_Kits where company=\"" + dk.company + "\" and guid =\"" + dk.guid + "\"";
            List<DNA_Kits> l1 = sqlCmd.ExecuteQuery<DNA_Kits>();


            if (l1.Count > 0) return l1[0].Id;
            else return 0;
        }

        /// <summary>
        /// Upsert keyed on guid. An existing row is overwritten with mm, but its Id, creation date,
        /// low-cM value and ICW, tree, segment and triangulation run dates are copied forward
        /// first, so refreshing the match list keeps gathering progress. MH_SetIds runs on both
        /// paths because the written row may lack the kit and match ids.
        /// </summary>
        public int AddMH_Match(MH_Match mm)
        {
            try
            {
                sqlCmd.CommandText = "select * from MH_Match where guid=\"" + mm.guid + "\"";
                List<MH_Match> l = sqlCmd.ExecuteQuery<MH_Match>();


                if (l.Count > 0)
                {
                    mm.Id = l[0].Id;
                    mm.CreatedDate = l[0].CreatedDate;
                    mm.icwRunDate = l[0].icwRunDate;
                    mm.icwcMlow = l[0].icwcMlow;
                    mm.treeRunDate = l[0].treeRunDate;
                    mm.chromoRunDate = l[0].chromoRunDate;
                    mm.triagRunDate = l[0].triagRunDate;
                    // Update writes by mm.Id, which was just set from the stored row.
                    dbConnection.Update(mm);
                    MH_SetIds(mm.guid);

                    return l[0].Id;
                }
            }
            catch (Exception ser) { throw ser; }
            dbConnection.Insert(mm);
            MH_SetIds(mm.guid);
            sqlCmd.CommandText = "select * from MH_Match where guid=\"" + mm.guid + "\"";
            List<MH_Match> l1 = sqlCmd.ExecuteQuery<MH_Match>();


            if (l1.Count > 0) return l1[0].Id;
            else return 0;
        }


        /// <summary>
        /// Skips a segment already stored for the same match, chromosome and start, which is the
        /// unique index key. After inserting, it fills guid1 and guid2 from the match guid on that
        /// match's rows that lack them.
        /// </summary>
        public void AddMH_Chromo(MH_Chromo mc)
        {
            try
            {
                sqlCmd.CommandText = "select * from MH_Chromo where guid=\"" + mc.guid + "\" and chromosome = " + mc.chromosome.ToString() +
                    " and start = " + mc.start.ToString();
                List<MH_Match> l = sqlCmd.ExecuteQuery<MH_Match>();


                if (l.Count > 0) return;
            }
            catch (Exception ser) { throw ser; }
            dbConnection.Insert(mc);
            // Parameterized, and limited to rows still missing an id.
            dbConnection.Execute("update MH_Chromo set guid1 = substr(guid,10,38), guid2 = substr(guid,49,38) where guid = ? and (guid1 is null or guid2 is null)", mc.guid);
        }

        /// <summary>
        /// The kit and match ids are the two halves of a MyHeritage match guid; the cluster, matrix
        /// and search queries read them. Filled as initDB fills them, for a row that has none.
        /// </summary>
        void MH_SetIds(string guid)
        {
            // Only rows with a missing id are touched, so calling it again after the ids are set
            // changes nothing.
            dbConnection.Execute("update MH_Match set testid = substr(guid,10,38), matchid = substr(guid,49,38) where guid = ? and (testid is null or matchid is null)", guid);
        }

        /// <summary>
        /// True when any segment row exists for the match guid; a failed query also gives false.
        /// </summary>
        public bool MH_HasChromo(string guid)
        {
            try
            {
                sqlCmd.CommandText = "select * from MH_Chromo where guid=\"" + guid + "\"";
                List<MH_Match> l = sqlCmd.ExecuteQuery<MH_Match>();

                if (l.Count > 0) return true;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Inserts a triangulation segment unless one exists with the same kit, both matches,
        /// chromosome and start.
        /// </summary>
        public void AddMH_Triangulation(MH_Triangulate mt)
        {
            try
            {
                sqlCmd.CommandText = "select * from MH_Triangulate where kitid=\"" + mt.kitid + "\" and guid1=\"" + mt.guid1 +
                    "\" and guid2=\"" + mt.guid2 + "\" and chromosome = " + mt.chromosome.ToString() + " and start = " + mt.start.ToString();
                List<MH_Triangulate> l = sqlCmd.ExecuteQuery<MH_Triangulate>();


                if (l.Count > 0) return;
            }
            catch (Exception ser) { throw ser; }
            dbConnection.Insert(mt);
        }
        /// <summary>
        /// Dedup is on the ordered pair, so (A,B) and (B,A) can both be stored. The readers mirror
        /// pairs when only one direction exists.
        /// </summary>
        public void AddMH_ICW(MH_ICW icw)
        {
            try
            {
                string id1 = icw.id1;
                string id2 = icw.id2;
                sqlCmd.CommandText = "select * from MH_ICW where id1=\"" + id1 + "\" and id2=\"" + id2 + "\"";
                List<MH_ICW> l = sqlCmd.ExecuteQuery<MH_ICW>();


                if (l.Count > 0) return;
            }
            catch (Exception ser) { throw ser; }
            dbConnection.Insert(icw);
        }
        /// <summary>
        /// ICW counts as done when a run date is set or when a positive icwcMlow has been recorded
        /// by MH_UpdateICW or MH_UpdateICWcM.
        /// </summary>
        public bool MH_HasICW(string guid)
        {
            try
            {
                sqlCmd.CommandText = "select * from MH_Match where guid='" + guid + "' and (icwRunDate is not null or icwcMlow > 0.0)";
                List<MH_Match> l = sqlCmd.ExecuteQuery<MH_Match>();

                if (l.Count > 0) return true;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// True when any triangulation row exists for the kit and the ordered match pair.
        /// </summary>
        public bool MH_HasTriag(string guid, string mh1, string mh2)
        {
            try
            {
                sqlCmd.CommandText = "select * from MH_Triangulate where kitid='" + guid + "' and guid1='" + mh1 + "' and guid2='" + mh2 + "'";
                List<MH_Match> l = sqlCmd.ExecuteQuery<MH_Match>();

                if (l.Count > 0) return true;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// date('now') stores the current UTC date as YYYY-MM-DD text.
        /// </summary>
        public void MH_UpdateICW(string guid)
        {
            dbConnection.Execute("update MH_Match set icwRunDate=date('now') where guid='" + guid + "'");
        }

        /// <summary>
        /// Also records cmLow in icwcMlow; MH_HasICW counts a positive value as done.
        /// </summary>
        public void MH_UpdateICW(string guid, float cmLow)
        {
            dbConnection.Execute("update MH_Match set icwRunDate=date('now'), icwcMlow = " + cmLow.ToString() +" where guid='" + guid + "'");
        }
        public void MH_UpdateICWcM(string guid, float cmLow)
        {
            dbConnection.Execute("update MH_Match set icwcMlow = " + cmLow.ToString() + " where guid='" + guid + "'");
        }

        public void MH_UpdateTriangulate(string guid)
        {
            dbConnection.Execute("update MH_Match set triagRunDate=date('now') where guid='" + guid + "'");
        }

        /// <summary>
        /// Get-or-insert keyed on treeurl that returns the row's Id. Lookup errors are rethrown.
        /// </summary>
        public int AddMH_Tree(MH_Tree mt)
        {
            try
            {
                sqlCmd.CommandText = "select * from MH_Tree where treeurl=\"" + mt.treeurl + "\"";
                List<MH_Tree> l = sqlCmd.ExecuteQuery<MH_Tree>();


                if (l.Count > 0) return l[0].Id;
            }
            catch (Exception ser) { throw ser; }
            dbConnection.Insert(mt);
            sqlCmd.CommandText = "select * from MH_Tree where treeurl=\"" + mt.treeurl + "\"";
            List<MH_Tree> l1 = sqlCmd.ExecuteQuery<MH_Tree>();


            if (l1.Count > 0) return l1[0].Id;
            else return 0;
        }

        /// <summary>
        /// Returns null, not an empty list, when the query fails, so callers must check for null.
        /// </summary>
        public List<MH_Match> MH_GetMatches(string guid)
        {
            try
            {
                sqlCmd.CommandText = "select * from MH_Match where testid='" + guid + "'";
                List<MH_Match> lMH = sqlCmd.ExecuteQuery<MH_Match>();

                return lMH;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// source is compared with MH_Tree.Treeurl, and the ancestors of that tree are returned.
        /// </summary>
        public List<MH_Ancestors> MH_Get_Individual(string source, string treeid)
        {
            sqlCmd.CommandText = "select a.* from MH_Ancestors a inner join MH_Tree t on t.id=a.treeid where t.Treeurl = '" + source + "'";
            List<MH_Ancestors> associations = sqlCmd.ExecuteQuery<MH_Ancestors>();

            return associations;
        }
        /// <summary>
        /// Returns the treeid of the tree linked to the match by tree_url, the first one if there
        /// are several, or an empty string when there is none.
        /// </summary>
        public string MH_Get_Tree(string guid)
        {

            sqlCmd.CommandText = "select treeid from MH_Match m inner join MH_Tree t on m.tree_url=t.treeurl where guid='" + guid + "'";
            List<string> lst = sqlCmd.ExecuteQuery<string>();

            if (lst.Count > 0) return lst[0];
            else return "";
        }

        public void AddMH_Ancestors(MH_Ancestors mh)
        {
            try
            {
                sqlCmd.CommandText = "select * from MH_Ancestors where TreeId=\"" + mh.TreeId.ToString() + "\" and personId =\"" + mh.personId + "\"";

                List<MH_Ancestors> l = sqlCmd.ExecuteQuery<MH_Ancestors>();

                if (l.Count > 0) return;
            }
            catch (Exception ser) { throw ser; }
            dbConnection.Insert(mh);
        }

        /// <summary>
        /// True only when the match's tree was gathered within the last 90 days. A null treeRunDate
        /// is replaced by an old fixed date, so it counts as stale. Dates are YYYY-MM-DD text,
        /// which compares in date order. Example: a tree gathered 100 days ago gives false, so it
        /// is fetched again.
        /// </summary>
        public bool MH_HasTree(string guid)
        {
            try
            {
                sqlCmd.CommandText = "select * from MH_Match where guid='" + guid + "'" +
                "and ifnull(treeRunDate,'2018-01-01') > date('now', '-90 days') ";
                List<MH_Match> l = sqlCmd.ExecuteQuery<MH_Match>();

                if (l.Count > 0) return true;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        public void MH_UpdateTree(string guid)
        {
            dbConnection.Execute("update MH_Match set treeRunDate=date('now') where guid='" + guid + "'");
        }
        /// <summary>
        /// Deletes the segments of every match of the kit and clears their segment run date so they
        /// are gathered again. The kit guid is bound as a parameter.
        /// </summary>
        public void MHClearChromosome(string guid)
        {
            dbConnection.Execute("delete from MH_Chromo where guid in (select guid from MH_MATCH where testid = ?)", guid);
            dbConnection.Execute("update MH_MATCH set chromoRunDate=null where testid = ?", guid);
        }
        /// <summary>
        /// Only the run date is cleared. Stored ICW pairs stay, and AddMH_ICW skips them when they
        /// are gathered again.
        /// </summary>
        public void MHClearICW(string guid)
        {
            dbConnection.Execute("update MH_MATCH set icwRunDate=null where testid = ?", guid);
        }
        public void MHClearTriag(string guid)
        {
            dbConnection.Execute("update MH_MATCH set triagRunDate=null where testid = ?", guid);
        }
        /// <summary>
        /// Deletes the ancestors of trees linked to the kit's matches and clears their tree run
        /// date. MH_Tree rows stay, so AddMH_Tree returns their old Ids on the next run.
        /// </summary>
        public void MHClearTrees(string guid)
        {
            dbConnection.Execute("delete from MH_Ancestors where TreeId in (select t.Id from MH_Tree t inner join MH_MATCH m on m.tree_url = t.treeurl where m.testid = ?)", guid);
            dbConnection.Execute("update MH_MATCH set treeRunDate=null where testid = ?", guid);
        }
        /// <summary>
        /// Matches of the kit not yet exported, largest shared cM first. MHMatchGF_Sync marks each
        /// one after it is sent.
        /// </summary>
        public List<MH_Match> getMHMatchDataForGuid(string guid)
        {
            sqlCmd.CommandText = "select * from MH_Match where testid = '" + guid + "' and GF_Sync is null order by totalCM desc";

            List<MH_Match> lMH_Match = sqlCmd.ExecuteQuery<MH_Match>();

            return lMH_Match;
        }
        /// <summary>
        /// GF_Sync takes the local date, while the run-date columns use SQLite's UTC date.
        /// </summary>
        public void MHMatchGF_Sync(int id)
        {
            sqlCmd.CommandText = "update MH_Match set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            sqlCmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Unexported ICW pairs whose two members are both matches of the kit.
        /// </summary>
        public List<MH_ICW> getMHICWDataForGuid(string guid)
        {
            sqlCmd.CommandText = @"select i.* 
                                               from MH_ICW i
                                               join MH_Match m1 on m1.matchid = i.id1
                                               join MH_Match m2 on m2.matchid = i.id2
                                               where m1.testid = '" + guid + $@"' and m2.testid = '{guid}' and i.GF_Sync is null ";

            List<MH_ICW> lMH_ICW = sqlCmd.ExecuteQuery<MH_ICW>();

            return lMH_ICW;
        }
        public void MHICWGF_Sync(int id)
        {
            sqlCmd.CommandText = "update MH_ICW set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            sqlCmd.ExecuteNonQuery();
        }
        /// <summary>
        /// A segment belongs to a match when its guid1 and guid2 equal the kit and match ids, in
        /// either order.
        /// </summary>
        public List<MH_Chromo> getMHChromoDataForGuid(string guid)
        {
            sqlCmd.CommandText = @"select c.*
                                          from MH_Match m
                                          join MH_Chromo c on ((c.guid1 = m.testid and c.guid2 = m.matchid) or (c.guid2 = m.testid and c.guid1 = m.matchid))
                                          where testid = '" + guid + $@"' and c.GF_Sync is null ";

            List<MH_Chromo> lMH_Chromo = sqlCmd.ExecuteQuery<MH_Chromo>();

            return lMH_Chromo;
        }
        public void MHChromoGF_Sync(int id)
        {
            sqlCmd.CommandText = "update MH_Chromo set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            sqlCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Match rows for the key-surname view. Shared cM is text with one decimal, so 123.456
        /// gives 123.5. NumberofSegments counts MH_Chromo rows with guid1 as the kit and guid2 as
        /// the match, and it is null when there are none because of the left join.
        /// </summary>
        public List<KSMatch> GetMHMatchDataForGuid(string guid)
        {
            sqlCmd.CommandText = @"select m.id as Id, tree_size as TreeCount, printf('%.1f', TotalCM) as SharedCM, estimated_relationship as CompanyRelationship, tree_url as FamilyTree, 
                            notes as Notes, 'https://www.alnotro.com/DBC/sharedcm.html' || printf('%.1f', totalCM) as CalculatedRelationship, 
                            Name as Name, ' ' as Contact, ChromosomeCount as NumberofSegments
                            from MH_Match m
                            left
                            join (select mc.testid, mc.matchid, count(*) as ChromosomeCount from MH_Match mc inner join MH_Chromo cc on mc.testid = cc.guid1 and mc.matchid = cc.guid2
                            group by mc.testid, mc.matchid) c on m.testid = c.testid and m.matchid = c.matchid
                            where m.testid = '" + guid + @"'
                            order by totalCM desc;";
            List<KSMatch> lKSMatch = sqlCmd.ExecuteQuery<KSMatch>();

            return lKSMatch;
        }

        public List<Ancestry_matchGroups> getGroupData()
        {
            sqlCmd.CommandText = "select * from Ancestry_matchGroups";

            List<Ancestry_matchGroups> lGroups = sqlCmd.ExecuteQuery<Ancestry_matchGroups>();

            return lGroups;
        }
        /// <summary>
        /// Match rows never exported, or whose GF_Sync casts lower than created_date, largest
        /// first.
        /// </summary>
        public List<Ancestry_matchGroups> getAncestryMatchDataForGuid(string guid)
        {
            sqlCmd.CommandText = "select * from Ancestry_matchGroups where testGuid = '" + guid + "' and (GF_Sync is null or cast(GF_Sync as date) < cast(created_date as date)) order by sharedCentimorgans desc";

            List<Ancestry_matchGroups> lAncestry_matchGroups = sqlCmd.ExecuteQuery<Ancestry_matchGroups>();

            return lAncestry_matchGroups;
        }
        /// <summary>
        /// Match rows for the view, optionally narrowed to matches whose tree has a person with the
        /// given names. Both names are upper-cased and quote-doubled. Before comparing, stored
        /// surnames lose apostrophes and stored given names lose periods, so stored J.R. matches
        /// JR. When either name is non-empty, both must be non-null. The narrowed form groups by
        /// match tree and sorts by the number of tree rows found.
        /// </summary>
        public List<KSMatch> GetAncestryMatchDataForGuid(string guid, string surname, string given)
        {
            string whereClause = "";

            if (!String.IsNullOrEmpty(surname) || !String.IsNullOrEmpty(given))
            {
                whereClause = "join Ancestry_matchTrees t on t.matchid = m.matchGuid " +
                                      "where m.testguid = '" + guid + "' and replace(upper(t.Surname),'''','') = '" + surname.ToUpper().Replace("'", "''") + "' and replace(upper(t.Given),'.','') = '" + given.ToUpper().Replace("'", "''") + "' group by m.matchTreeId, testGuid, matchGuid order by count(distinct t.Id) desc";
            }
            else
            {
                whereClause = " where m.testguid = '" + guid + "' order by sharedCentimorgans desc";
            }

            sqlCmd.CommandText = "select m.matchGuid as MatchId, m.Id, m.matchTreeNodeCount as TreeCount, printf('%.1f', m.sharedCentimorgans) as SharedCM" +
                ", m.groupName as CompanyRelationship, m.matchTreeId as FamilyTree, m.note as Notes, 'https://www.alnotro.com/DGC/sharedcm.html?' || " +
                "printf('%.1f', m.sharedCentimorgans) as CalculatedRelationship, m.matchTestDisplayName as Name, 'https://www.ancestry.com/discoveryui-matches/compare/' || m.testGuid || '/with/' || " +
                "m.matchGuid as Contact, 'https://www.alnotro.com/DGC/sharedcm.html?' || printf('%.1f', m.sharedCentimorgans) as CalculatedRelationship" +
                ", m.matchTestDisplayName as Name, 'https://www.ancestry.com/discoveryui-matches/compare/' || m.testGuid || '/with/' || " +
                "m.matchGuid as MatchLink from Ancestry_matchGroups m " + whereClause;

            List<KSMatch> lAncestry_matchGroups = sqlCmd.ExecuteQuery<KSMatch>();

            return lAncestry_matchGroups;
        }
        /// <summary>
        /// Marks one match row as exported on today's local date.
        /// </summary>
        public void AncestryMatchGF_Sync(int id)
        {
            sqlCmd.CommandText = "update Ancestry_matchGroups set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            sqlCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Unexported Ancestry ICW pairs for the kit, with the same mirroring as GetCLICW. A
        /// mirrored row keeps the Id of the stored row it came from, so AncestryICWGF_Sync on that
        /// Id marks the stored pair.
        /// </summary>
        public List<Ancestry_ICW> getAncestryICWDataForGuid(string guid)
        {
            sqlCmd.CommandText = @"select distinct matchid, icwid, icw.Id
                                            from ancestry_matchgroups mgm
                                            INNER
                                            join (select a1.matchid, a1.icwid, a1.created_date, a1.GF_Sync, a1.Id
                                      from Ancestry_ICW a1
                                            union
                                            select a2.icwid, a2.matchid, a2.created_date, a2.GF_Sync, a2.Id
                                            from Ancestry_ICW a2
                                            left join Ancestry_ICW a3 on a2.matchid = a3.icwid and a2.icwid = a3.matchid
                                            where a3.matchid is null) 
                                            icw on mgm.matchguid = icw.matchid
                                            INNER join ancestry_matchgroups mgi on mgi.matchguid = icw.icwid  and mgi.testguid = mgm.testguid 
                                            where mgm.testguid = '" + guid + @"' and (icw.GF_Sync is null or cast(icw.GF_Sync as date) < cast(icw.created_date as date))";

            List<Ancestry_ICW> lAncestry_ICW = sqlCmd.ExecuteQuery<Ancestry_ICW>();

            return lAncestry_ICW;
        }
        public void AncestryICWGF_Sync(int id)
        {
            sqlCmd.CommandText = "update Ancestry_ICW set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            sqlCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Matches that still need a tree: no tree run date, no tree rows stored, a non-empty tree
        /// id, a tree that is not private, and shared cM within mincM..maxcM inclusive. Largest
        /// comes first.
        /// </summary>
        public List<Ancestry_matchGroups> getAncestryTreeGroupData(string guid, float mincM, float maxcM)
        {
            sqlCmd.CommandText = "select * from Ancestry_matchGroups mg where testGuid = '" + guid + "' and (treeRunDate is null) and not exists (select * from Ancestry_matchTrees mt where mt.matchid=mg.matchguid) and ifnull(matchTreeId,'') <> ''  and matchtreeisprivate<>'True' and sharedCentimorgans >= " + mincM.ToString() + " and sharedCentimorgans <= " + maxcM.ToString() + " order by sharedCentimorgans desc";

            List<Ancestry_matchGroups> lGroups = sqlCmd.ExecuteQuery<Ancestry_matchGroups>();

            return lGroups;
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, or null when there is no row.
        /// So the result is true only when the match has no tree run date and a tree id that is
        /// neither empty nor just the bare tree address prefix. A failed query returns true, so the
        /// caller tries to gather.
        /// </summary>
        public bool AncestryNeedTree(string matchGuid)
        {
            try
            {
                sqlCmd.CommandText = "select * from Ancestry_matchGroups where matchguid='" + matchGuid + "' and treeRunDate is null and ifnull(matchtreeid,'')<>'' " +
                    "and ifnull(matchtreeid,'https://www.ancestry.com/family-tree/tree/')<>'https://www.ancestry.com/family-tree/tree/'";
                string str = sqlCmd.ExecuteScalar<string>();
                if (str == null) return false;
                else return true;

            }
            catch (Exception)
            {
                return true;
            }
        }
        /// <summary>
        /// Stores an Ancestry login unless one with the same username and password exists. Double
        /// quotes are removed only for the lookup, and the inserted row is tagged with Username and
        /// sync 0.
        /// </summary>
        public void AddAncestry_kit(Ancestry_Kit obj)
        {
            string username = obj.username.Replace("\"", "");
            string password = obj.password.Replace("\"", "");

            try
            {
                sqlCmd.CommandText = "select * from Ancestry_Kit where username=\"" + username + "\" and password=\"" + password + "\"";

                List<Ancestry_Kit> l = sqlCmd.ExecuteQuery<Ancestry_Kit>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            obj.loginUsername = Username;
            obj.sync = "0";
            dbConnection.Insert(obj);
        }

        /// <summary>
        /// One ethnicity row per match guid. Later calls for the same match are ignored, so the
        /// first stored values stay.
        /// </summary>
        public void AddAncestryEthnicity(Ancestry_matchEthnicity obj)
        {

            try
            {
                sqlCmd.CommandText = "select * from Ancestry_matchEthnicity where matchGuid=\"" + obj.matchGuid + "\"";

                List<Ancestry_Kit> l = sqlCmd.ExecuteQuery<Ancestry_Kit>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }

            dbConnection.Insert(obj);
        }

        /// <summary>
        /// True only when no ethnicity row exists. A failed query gives false, the opposite of
        /// AncestryNeedTree.
        /// </summary>
        public bool AncestryNeedEthnicity(string matchGuid)
        {
            try
            {
                sqlCmd.CommandText = "select * from Ancestry_matchEthnicity where matchGuid=\"" + matchGuid + "\"";
                List<Ancestry_Kit> l = sqlCmd.ExecuteQuery<Ancestry_Kit>();

                if (l.Count == 0) return true;

            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// One detail row per test and match pair; the first one stored stays.
        /// </summary>
        public void AddAncestryMatchDetail(Ancestry_matchDetail obj)
        {
            try
            {
                sqlCmd.CommandText = "select * from Ancestry_matchDetail where testGuid=\"" + obj.testGuid + "\" and matchGuid=\"" + obj.matchGuid + "\"";

                List<Ancestry_Kit> l = sqlCmd.ExecuteQuery<Ancestry_Kit>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            obj.sync = "0";
            dbConnection.Insert(obj);
        }

        public bool AncestryNeedMatchDetail(string testGuid, string matchGuid)
        {
            try
            {
                sqlCmd.CommandText = "select * from Ancestry_matchDetail where testGuid=\"" + testGuid + "\" and matchGuid=\"" + matchGuid + "\"";
                List<Ancestry_Kit> l = sqlCmd.ExecuteQuery<Ancestry_Kit>();

                if (l.Count == 0) return true;

            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// max() over no rows still yields one row with NULL. The scalar is therefore null both
        /// when the match is unknown and when its ICW was never run, and either case gives true, as
        /// does a failed query.
        /// </summary>
        public bool AncestryNeedICW(string testGuid, string matchGuid)
        {
            try
            {
                sqlCmd.CommandText = "select max(icwRunDate) from Ancestry_matchGroups where matchguid='" + matchGuid + "' and testguid='" + testGuid + "'";

                string str = sqlCmd.ExecuteScalar<string>();
                if (str == null) return true;

                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
        /// <summary>
        /// Replaces a match row keyed on match and test guid by deleting and reinserting it,
        /// carrying the ICW and tree run dates and created_date forward, so the row gets a new Id.
        /// When a row exists and the new display or admin name contains "name unavailable", the
        /// call returns early and the stored names are kept. Both names must be non-null. A failed
        /// lookup still leads to an insert.
        /// </summary>
        public void AddGroupItem(Ancestry_matchGroups obj)
        {
            {
                string name = obj.matchTestDisplayName.Replace("\"", "");
                string an = obj.matchTestAdminDisplayName.Replace("\"", "");

                try
                {
                    sqlCmd.CommandText = "select * from Ancestry_matchGroups where matchGuid=\"" + obj.matchGuid + "\" and testGuid=\"" + obj.testGuid + "\"";

                    List<Ancestry_matchGroups> l = sqlCmd.ExecuteQuery<Ancestry_matchGroups>();

                    if (l.Count > 0 && name.Contains("name unavailable"))
                        return;
                    if (l.Count > 0 && an.Contains("name unavailable"))
                        return;
                    if (l.Count > 0)
                    {
                        obj.icwRunDate = l[0].icwRunDate;
                        obj.treeRunDate = l[0].treeRunDate;
                        obj.created_date = l[0].created_date;
                        sqlCmd.CommandText = "delete from Ancestry_matchGroups where matchGuid=\"" + obj.matchGuid + "\" and testGuid=\"" + obj.testGuid + "\"";
                        sqlCmd.ExecuteNonQuery();
                    }
                }
                catch (Exception) { }
                obj.loginUsername = Username;
                obj.sync = "0";
                dbConnection.Insert(obj);
            }
        }

        public List<Ancestry_matchTrees> getMatchTreeData()
        {
            sqlCmd.CommandText = "select * from Ancestry_matchTrees";

            List<Ancestry_matchTrees> lTrees = sqlCmd.ExecuteQuery<Ancestry_matchTrees>();

            return lTrees;
        }

        /// <summary>
        /// One profile per guid; the quote-stripped guid is used only for the lookup.
        /// </summary>
        public void AddAncestryProfile(Ancestry_Profiles obj)
        {
            string guid = obj.guid.Replace("\"", "");
            try
            {

                sqlCmd.CommandText = "select * from Ancestry_Profiles where guid=\"" + guid + "\"";

                List<Ancestry_Profiles> l = sqlCmd.ExecuteQuery<Ancestry_Profiles>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            dbConnection.Insert(obj);
        }

        /// <summary>
        /// Skips a person already stored for the match. Otherwise any row of the same match with
        /// the same relid is deleted before inserting, so through this method a match keeps at most
        /// one row per relid. Insert errors are swallowed.
        /// </summary>
        public void AddMatchTreeItem(Ancestry_matchTrees obj)
        {
            string matchid = obj.matchid.Replace("\"", "");

            try
            {
                sqlCmd.CommandText = "select * from Ancestry_matchTrees where matchid=\"" + matchid + "\" and personid=\"" + obj.personId + "\"";

                List<Ancestry_matchTrees> l = sqlCmd.ExecuteQuery<Ancestry_matchTrees>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }

            try
            {
                sqlCmd.CommandText = "select * from Ancestry_matchTrees where matchid=\"" + matchid + "\" and relid=\"" + obj.relid + "\"";

                List<Ancestry_matchTrees> l = sqlCmd.ExecuteQuery<Ancestry_matchTrees>();

                if (l.Count > 0)
                {
                    dbConnection.Execute("delete from Ancestry_matchTrees where matchid =\"" + matchid + "\" and relid=\"" + obj.relid + "\"");
                }
            }
            catch (Exception) { }

            obj.loginUsername = Username;
            obj.sync = "0";
            try
            {
                dbConnection.Insert(obj);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stamps every row with this match guid, across all test kits that share the match.
        /// </summary>
        public void UpdateAncestryTree(string matchguid)
        {
            dbConnection.Execute("update Ancestry_matchGroups set treeRunDate=date('now') where matchguid='" + matchguid + "'");

        }
        /// <summary>
        /// Parameterized. The note is written to every row of the match, whichever kit the row
        /// belongs to.
        /// </summary>
        public void UpdateKSMatchNotes(KSMatch match)
        {
            dbConnection.Execute("update Ancestry_matchGroups set note=? where matchGuid=?", match.Notes, match.MatchId);
        }
        /// <summary>
        /// Matches whose ICW has never run, or ran on or before a fixed cutoff date, within
        /// mincM..maxcM inclusive, largest first.
        /// </summary>
        public List<Ancestry_matchGroups> getAncestryICWTodo(string guid, float mincM, float maxcM)
        {
            sqlCmd.CommandText = "select * from Ancestry_matchGroups mg where testGuid = '" + guid + "' and ifnull(icwRunDate,'2018-01-01') <= '2018-01-01' and sharedCentimorgans >= " + mincM.ToString() + " and sharedCentimorgans <= " + maxcM.ToString() + " order by sharedCentimorgans desc";

            List<Ancestry_matchGroups> lGroups = sqlCmd.ExecuteQuery<Ancestry_matchGroups>();

            return lGroups;
        }

        public void UpdateAncestryICW(int id)
        {
            dbConnection.Execute("update Ancestry_matchGroups set icwRunDate=date('now') where id='" + id.ToString() + "'");

        }

        public void UpdateAncestryICW(string testGuid, string matchGuid)
        {
            dbConnection.Execute("update Ancestry_matchGroups set icwRunDate=date('now') where testGuid='" + testGuid + "' and matchGuid='" + matchGuid + "'");
        }
        /// <summary>
        /// Inserts a pair unless the same ordered pair exists, and tags it with Username and sync
        /// 0.
        /// </summary>
        public void AddICWtem(Ancestry_ICW obj)
        {
            string matchid = obj.matchid.Replace("\"", "");


            try
            {
                sqlCmd.CommandText = "select * from Ancestry_ICW where matchid=\"" + matchid + "\" and icwid=\"" + obj.icwid + "\"";

                List<Ancestry_ICW> l = sqlCmd.ExecuteQuery<Ancestry_ICW>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            obj.loginUsername = Username;
            obj.sync = "0";
            dbConnection.Insert(obj);

        }

        /// <summary>
        /// Removes from the caller's list every pair already stored, then inserts the rest in one
        /// transaction. The loop runs over a copy because removing from a list while enumerating it
        /// throws. Duplicates inside the list itself are not filtered. Errors are swallowed.
        /// </summary>
        public void AddICWtem(List<Ancestry_ICW> lobj)
        {
            try
            {
                foreach (var obj in lobj.ToList())
                {
                    sqlCmd.CommandText = "select * from Ancestry_ICW where matchid=\"" + obj.matchid.Replace("\"", "") + "\" and icwid=\"" + obj.icwid + "\"";

                    List<FTDNA_ICW2> l = sqlCmd.ExecuteQuery<FTDNA_ICW2>();

                    if (l.Count > 0) lobj.Remove(obj);

                }
                if (lobj.Count > 0) dbConnection.InsertAll(lobj, true);
            }
            catch (Exception ser)
            {
                string err = ser.Message;
            }
        }

        /// <summary>
        /// Deletes pairs whose two members are both matches of the kit and clears the kit's ICW run
        /// dates, so the pairs are gathered again.
        /// </summary>
        public void AncestryClearICW(string guid)
        {
            dbConnection.Execute("delete from Ancestry_ICW where matchid in (select matchguid from Ancestry_matchGroups where testGuid = '" + guid + "') and icwid in (select matchguid from Ancestry_matchGroups where testGuid = '" + guid + "')");
            dbConnection.Execute("update Ancestry_MatchGroups set icwRunDate=null where testGuid = '" + guid + "'");

        }

        /// <summary>
        /// Deletes the tree rows of every match of the kit and clears the kit's tree run dates, so
        /// trees are gathered again.
        /// </summary>
        public void AncestryClearTrees(string guid)
        {
            dbConnection.Execute("delete from Ancestry_matchTrees where matchid in (select matchguid from Ancestry_matchGroups where testGuid = '" + guid + "')");
            dbConnection.Execute("update Ancestry_MatchGroups set treeRunDate=null where testGuid = '" + guid + "'");

        }
        /// <summary>
        /// Ethnicity has no run date. AncestryNeedEthnicity checks whether the row exists, so
        /// deleting the row is enough for it to be gathered again.
        /// </summary>
        public void AncestryClearEthnicity(string guid)
        {
            dbConnection.Execute("delete from Ancestry_matchEthnicity where matchguid in (select matchguid from Ancestry_matchGroups where testGuid = '" + guid + "')");

        }

        /// <summary>
        /// One row per ordered kit pair; later calls are ignored.
        /// </summary>
        public void AddGM_Match(GM_Match obj)
        {
            try
            {
                sqlCmd.CommandText = "select * from GM_Match where kita='" + obj.kita + "' and kitb='" + obj.kitb + "'";

                List<GM_Match> l = sqlCmd.ExecuteQuery<GM_Match>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            dbConnection.Insert(obj);
        }
        /// <summary>
        /// One kit row per kit number.
        /// </summary>
        public void AddGM_Kit(GM_Kit obj)
        {
            try
            {
                sqlCmd.CommandText = "select * from GM_Kit where kit_num='" + obj.kit_num + "'";

                List<GM_Match> l = sqlCmd.ExecuteQuery<GM_Match>();

                if (l.Count > 0)
                {
                    return;
                }
            }
            catch (Exception) { }
            dbConnection.Insert(obj);

        }

        /// <summary>
        /// One segment per kit pair, chromosome and start position.
        /// </summary>
        public void AddGM_Segment(GM_Segment obj)
        {
            try
            {
                sqlCmd.CommandText = "select * from GM_Segment where kita='" + obj.kita + "' and kitb='" + obj.kitb + "' and chromosome = " + obj.chromosome.ToString() + " and p1=" + obj.p1.ToString();

                List<GM_Segment> l = sqlCmd.ExecuteQuery<GM_Segment>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            dbConnection.Insert(obj);
        }
        /// <summary>
        /// Checks the ordered pair only, so segments stored as (kitb, kita) are not found.
        /// </summary>
        public bool GM_HasSegment(GM_Match obj)
        {
            try
            {
                sqlCmd.CommandText = "select * from GM_Segment where kita='" + obj.kita + "' and kitb='" + obj.kitb + "'";

                List<GM_Match> l = sqlCmd.ExecuteQuery<GM_Match>();

                if (l.Count > 0) return true;
                else
                    return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Stores the pair in both orders so that lookups from either kit find it. OR IGNORE skips
        /// a row that would break a uniqueness constraint instead of failing.
        /// </summary>
        public void AddGM_ICW(GM_ICW obj)
        {
            sqlCmd.CommandText = "insert or ignore into GM_ICW (kita, kitb, totalCM) VALUES('" + obj.kita + "','" + obj.kitb + "', " + obj.totalCM.ToString() + ")";
            sqlCmd.ExecuteNonQuery();
            sqlCmd.CommandText = "insert or ignore into GM_ICW (kita, kitb, totalCM) VALUES('" + obj.kitb + "','" + obj.kita + "', " + obj.totalCM.ToString() + ")";
            sqlCmd.ExecuteNonQuery();

        }
        /// <summary>
        /// Drops from the caller's list every pair already stored in the given order, then inserts
        /// the rest in one transaction. Unlike the single overload, it stores only the given order.
        /// </summary>
        public void AddGM_ICW(List<GM_ICW> obj)
        {
            foreach(var o in obj.ToList())
            {
                try
                {
                    sqlCmd.CommandText = "select * from GM_ICW where kita = '" + o.kita + "' and kitb='" + o.kitb + "'";
                    List<MH_Match> l = sqlCmd.ExecuteQuery<MH_Match>();

                    if (l.Count > 0) obj.Remove(o);
                }
                catch (Exception) { }
            }
            dbConnection.InsertAll(obj, true);
        }

        /// <summary>
        /// Done when icwdate is set and is not zero.
        /// </summary>
        public bool GM_HasICW(GM_Match obj)
        {
            try
            {
                sqlCmd.CommandText = "select * from GM_Match where kita='" + obj.kita + "' and kitb='" + obj.kitb + "' and (icwdate is not null and icwdate <> 0)";

                List<GM_Match> l = sqlCmd.ExecuteQuery<GM_Match>();

                if (l.Count > 0) return true;

            }
            catch (Exception) { return false; }

            return false;
        }

        public void GM_UpdateICW(GM_Match obj)
        {
            dbConnection.Execute("update GM_Match set icwdate=date('now') where kita='" + obj.kita + "' and kitb='" + obj.kitb + "'");
        }

        /// <summary>
        /// Clears icw_date on the FTDNA_Matches rows of the kit, found through the id3 of the
        /// DNA_Kits row whose id2 is kit, so that its ICW is gathered again. Errors are ignored.
        /// </summary>
        public void ResetFTDNA(string kit)
        {
            try
            {
                dbConnection.Execute("update FTDNA_Matches set icw_date=null where resultId1 in (select id3 from DNA_Kits where company='FTDNA' and id2=?)", kit);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stores an FTDNA login unless one with the same username and password exists, as
        /// AddAncestry_kit does.
        /// </summary>
        public void AddFTDNA_kit(FTDNA_Kit obj)
        {
            string username = obj.username.Replace("\"", "");
            string password = obj.password.Replace("\"", "");


            try
            {
                sqlCmd.CommandText = "select * from FTDNA_Kit where username=\"" + username + "\" and password=\"" + password + "\"";

                List<FTDNA_Kit> l = sqlCmd.ExecuteQuery<FTDNA_Kit>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            obj.loginUsername = Username;
            obj.sync = "0";
            dbConnection.Insert(obj);
        }

        /// <summary>
        /// Replaces a match by deleting and reinserting it, keyed on both result ids, with icw_date
        /// and created_date carried forward. Lookup or delete failures are swallowed and the insert
        /// still runs.
        /// </summary>
        public void AddFTDNA_matchitem(FTDNA_Matches obj)
        {
            {
                string Name = obj.Name.Replace("\"", "");
                try
                {

                    sqlCmd.CommandText = "select * from FTDNA_Matches where resultid1=" + obj.resultId1 + " and resultid2=" + obj.resultId2;

                    List<FTDNA_Matches> l = sqlCmd.ExecuteQuery<FTDNA_Matches>();

                    if (l.Count > 0)
                    {
                        sqlCmd.CommandText = "delete from FTDNA_Matches where resultid1=\"" + obj.resultId1 + "\" and resultid2=\"" + obj.resultId2 + "\"";

                        sqlCmd.ExecuteNonQuery();
                        try
                        { obj.icw_date = l[0].icw_date; }
                        catch
                        { }
                        try
                        { obj.created_date = l[0].created_date; }
                        catch
                        { }
                        try
                        { obj.icw_date = l[0].icw_date; }
                        catch
                        { }
                            }
                }
                catch (Exception ser)
                {
                    string err = ser.Message;
                }
            }
            dbConnection.Insert(obj);
        }

        /// <summary>
        /// The same replace as AddFTDNA_matchitem, for the encrypted-kit table. The stored row is
        /// read into an FTDNA_Matches object, which sqlite-net fills by column name, so icw_date
        /// and created_date carry over only while both tables use those names.
        /// </summary>
        public void AddFTDNA_matchitem2(FTDNA_Matches2 obj)
        {
            {
                string Name = obj.Name.Replace("\"", "");
                try
                {

                    sqlCmd.CommandText = "select * from FTDNA_Matches2 where eKit1='" + obj.eKit1 + "' and eKit2='" + obj.eKit2 + "'";

                    List<FTDNA_Matches> l = sqlCmd.ExecuteQuery<FTDNA_Matches>();

                    if (l.Count > 0)
                    {
                        sqlCmd.CommandText = "delete from FTDNA_Matches2 where eKit1='" + obj.eKit1 + "' and eKit2='" + obj.eKit2 + "'";

                        sqlCmd.ExecuteNonQuery();
                        try
                        { obj.icw_date = l[0].icw_date; }
                        catch
                        { }
                        try
                        { obj.created_date = l[0].created_date; }
                        catch
                        { }
                        try
                        { obj.icw_date = l[0].icw_date; }
                        catch
                        { }
                    }
                }
                catch (Exception ser)
                {
                    string err = ser.Message;
                }
            }
            dbConnection.Insert(obj);
        }

        /// <summary>
        /// Update writes by primary key, so fm must carry the key of a stored row.
        /// </summary>
        public void UpdateFTDNAMatch(FTDNA_Matches fm)
        {
            dbConnection.Update(fm);
        }
        public void UpdateFTDNAMatch2(FTDNA_Matches2 fm)
        {
            dbConnection.Update(fm);
        }

        /// <summary>
        /// One pair per kit and match pair; failures are swallowed.
        /// </summary>
        public void AddFTDNA_icw(FTDNA_ICW obj)
        {
            {
                try
                {
                    sqlCmd.CommandText = "select * from FTDNA_ICW where resultid1='" + obj.resultId1 + "' and resultid2='" + obj.resultId2 + "' and icw_resultId2='" + obj.icw_resultId2 + "'";

                    List<FTDNA_ICW> l = sqlCmd.ExecuteQuery<FTDNA_ICW>();

                    if (l.Count > 0) return;
                    dbConnection.Insert(obj);
                }
                catch (Exception ser)
                {
                    string err = ser.Message;
                }
            }
        }


        public void AddFTDNA_icw2(FTDNA_ICW2 obj)
        {

            {
                try
                {
                    sqlCmd.CommandText = "select * from FTDNA_ICW2 where eKitKit='" + obj.eKitKit + "' and eKitMatch1='" + obj.eKitMatch1 + "' and eKitMatch2='" + obj.eKitMatch2 + "'";


                    List<FTDNA_ICW> l = sqlCmd.ExecuteQuery<FTDNA_ICW>();

                    if (l.Count > 0) return;
                    dbConnection.Insert(obj);
                }
                catch (Exception ser)
                {
                    string err = ser.Message;
                }
            }
        }

        /// <summary>
        /// The same filter-then-bulk-insert as the Ancestry list overload: stored triples are
        /// removed from the caller's list and the rest are inserted in one transaction.
        /// </summary>
        public void AddFTDNA_icw2(List<FTDNA_ICW2> lobj)
        {

            {
                try
                {
                    foreach (var obj in lobj.ToList())
                    {
                        sqlCmd.CommandText = "select * from FTDNA_ICW2 where eKitKit='" + obj.eKitKit + "' and eKitMatch1='" + obj.eKitMatch1 + "' and eKitMatch2='" + obj.eKitMatch2 + "'";


                        List<FTDNA_ICW2> l = sqlCmd.ExecuteQuery<FTDNA_ICW2>();

                        if (l.Count > 0) lobj.Remove(obj);

                    }
                    if (lobj.Count > 0) dbConnection.InsertAll(lobj, true);
                }
                catch (Exception ser)
                {
                    string err = ser.Message;
                }
            }
        }

        /// <summary>
        /// The left join with fi2.id is null keeps only the ICW rows that found no segment row.
        /// </summary>
        public List<FTDNA_ICW> Todo_ICW2(string resultId1)
        {
            sqlCmd.CommandText = "select fi.* from ftdna_icw2 fi left join ftdna_chromo2 fi2 on fi.ekit1 = fi2.ekit1 and fi.ekit2 = fi2.ekit2 where fi2.id is null and fi.ekit1='" + resultId1 + "'";

            List<FTDNA_ICW> l = sqlCmd.ExecuteQuery<FTDNA_ICW>();

            return l.ToList();
        }
        /// <summary>
        /// Matches whose ICW never ran, or ran within a fixed short date window, so those are
        /// gathered again.
        /// </summary>
        public List<FTDNA_Matches> Todo_ICW(string resultId1)
        {

            sqlCmd.CommandText = "select distinct fm.* from FTDNA_Matches fm where (fm.icw_date is null or fm.icw_date=0 or (fm.icw_date >= '2018-02-06' and fm.icw_date <= '2018-02-10')) and fm.resultId1='" + resultId1 + "'";

            List<FTDNA_Matches> l = sqlCmd.ExecuteQuery<FTDNA_Matches>();

            return l.ToList();
        }

        /// <summary>
        /// Matches with a tree URL whose share key, the URL with a fixed prefix removed, has no
        /// FTDNA_Tree row yet, largest first.
        /// </summary>
        public List<FTDNA_Matches> Todo_FTDNA_Tree(string resultId1)
        {
            sqlCmd.CommandText = "select fm.* from FTDNA_Matches fm left join FTDNA_Tree ft on replace(fm.familyTreeUrl,'https://www.familytreedna.com/my/family-tree/Share?k=','')=ft.personKitNum where ft.treeid is null and familyTreeUrl is not null and familyTreeUrl <>'' and fm.resultId1='" + resultId1 + "' order by totalCM desc";

            List<FTDNA_Matches> l = sqlCmd.ExecuteQuery<FTDNA_Matches>();

            return l.ToList();
        }
        public void AddFTDNA_Chromo(FTDNA_Chromo obj)
        {
            {
                try
                {
                    sqlCmd.CommandText = "select * from FTDNA_Chromo where resultId1='" + obj.resultId1 + "' and resultId2='" + obj.resultId2 + "' and chromosome='" + obj.chromosome.ToString() + "' and snps='" + obj.snps + "' and p1='" + obj.p1.ToString() + "'";

                    List<FTDNA_Chromo> l = sqlCmd.ExecuteQuery<FTDNA_Chromo>();

                    if (l.Count > 0) return;
                    dbConnection.Insert(obj);
                }
                catch (Exception ser)
                {
                    string err = ser.Message;
                }
            }
        }

        public void AddFTDNA_Chromo2(FTDNA_Chromo2 obj)
        {
            {
                try
                {
                    sqlCmd.CommandText = "select * from FTDNA_Chromo2 where ekit1='" + obj.eKit1 + "' and ekit2='" + obj.eKit2 +
                        "' and chromosome='" + obj.chromosome.ToString() + "' and snpsI='" + obj.snpsI.ToString() + "' and p1='" + obj.p1.ToString() + "'";

                    List<FTDNA_Chromo2> l = sqlCmd.ExecuteQuery<FTDNA_Chromo2>();

                    if (l.Count > 0) return;
                    dbConnection.Insert(obj);
                }
                catch (Exception ser)
                {
                    string err = ser.Message;
                }
            }
        }
        public void AddFTDNA_Tree(FTDNA_Tree obj)
        {
            {
                {
                    try
                    {
                        sqlCmd.CommandText = "select * from FTDNA_Tree where treeId='" + obj.treeId + "' and personKitNum='" + obj.personKitNum + "'";

                        List<FTDNA_Tree> l = sqlCmd.ExecuteQuery<FTDNA_Tree>();

                        if (l.Count > 0) return;

                        dbConnection.Insert(obj);
                    }
                    catch (Exception ser)
                    {
                        string err = ser.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Matches whose tree, found by stripping a fixed prefix from the tree URL, is already
        /// stored in DGTree under source FTDNA.
        /// </summary>
        public List<FTDNA_Matches> GetFTDNA_Matches(string resultId1)
        {
            sqlCmd.CommandText = "select fm.* from FTDNA_Matches fm INNER join DGTree ft on ft.source='FTDNA' and Replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=' ,'') = ft.treeid where fm.resultId1='" + resultId1 + "'";

            List<FTDNA_Matches> l = sqlCmd.ExecuteQuery<FTDNA_Matches>();

            return l.ToList();
        }
        public List<FTDNA_Matches2> GetFTDNA_Matches2(string eKit1)
        {
            sqlCmd.CommandText = "select fm.* from FTDNA_Matches2 fm INNER join DGTree ft on ft.source='FTDNA' and Replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=' ,'') = ft.treeid where fm.eKit1='" + eKit1 + "'";

            List<FTDNA_Matches2> l = sqlCmd.ExecuteQuery<FTDNA_Matches2>();

            return l.ToList();
        }
        /// <summary>
        /// Matches with no segment row yet, found by the left join on both result ids.
        /// </summary>
        public List<FTDNA_Matches> Todo_Chromo(string resultId1)
        {
            sqlCmd.CommandText = "select fm.* from FTDNA_Matches fm left join FTDNA_Chromo fc on fm.resultId1 = fc.resultid1 and fm.resultId2 = fc.resultid2 where fc.resultId1 is null and fm.resultId1='" + resultId1 + "'";

            List<FTDNA_Matches> l = sqlCmd.ExecuteQuery<FTDNA_Matches>();

            return l.ToList();
        }

        public List<FTDNA_Matches> Todo_FTDNA_Family(string resultId1)
        {

            sqlCmd.CommandText = "select fm.* from FTDNA_Matches fm where fm.resultId1='" + resultId1 + "'";

            List<FTDNA_Matches> l = sqlCmd.ExecuteQuery<FTDNA_Matches>();

            return l.ToList();
        }
        /// <summary>
        /// True when the match has at least one segment row; failures give false.
        /// </summary>
        public bool FTDNA_HasChromo(FTDNA_Matches rl)
        {
            try
            {
                sqlCmd.CommandText = "select distinct fm.* from FTDNA_Matches fm INNER join FTDNA_Chromo fc on fm.resultId1 = fc.resultid1 and fm.resultId2 = fc.resultid2 where fm.resultId1='" + rl.resultId1 + "' and fm.resultId2='" + rl.resultId2 + "'";

                List<FTDNA_Matches> l = sqlCmd.ExecuteQuery<FTDNA_Matches>();

                if (l.Count > 0) return true;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        public bool FTDNA_HasChromo2(FTDNA_Matches2 rl)
        {
            try
            {
                sqlCmd.CommandText = "select distinct fm.* from FTDNA_Matches2 fm INNER join FTDNA_Chromo2 fc on fm.eKit1 = fc.eKit1 and fm.eKit2 = fc.eKit2 where fm.ekit1='" + rl.eKit1 + "' and fm.ekit2='" + rl.eKit2 + "'";

                List<FTDNA_Matches> l = sqlCmd.ExecuteQuery<FTDNA_Matches>();

                if (l.Count > 0) return true;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Inverted test: it looks for the match with no ICW date. Finding it gives false. No row,
        /// which includes a match that is not stored at all, gives true. A failed query gives
        /// false.
        /// </summary>
        public bool FTDNA_HasICW(FTDNA_Matches2 rl)
        {
            try
            {
                sqlCmd.CommandText = "select distinct fm.* from FTDNA_Matches2 fm where (fm.icw_date is null or fm.icw_date=0) and fm.eKit1='" + rl.eKit1 + "' and fm.eKit2='" + rl.eKit2 + "'";
                List<FTDNA_Matches> l = sqlCmd.ExecuteQuery<FTDNA_Matches>();

                if (l.Count > 0) return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// True when the match's tree, found as in GetFTDNA_Matches2, is stored.
        /// </summary>
        public bool FTDNA_HasTree(FTDNA_Matches2 rl)
        {
            try
            {
                sqlCmd.CommandText = "select fm.* from FTDNA_Matches2 fm INNER join DGTree ft on ft.source='FTDNA' and Replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=' ,'') = ft.treeid where fm.eKit1='" + rl.eKit1 + "' and fm.eKit2='" + rl.eKit2 + "'";

                List<FTDNA_Matches> l = sqlCmd.ExecuteQuery<FTDNA_Matches>();

                if (l.Count > 0) return true;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Maps an id2 to the stored guid with %3D%3D turned back into ==, so abc%3D%3D gives
        /// abc==. guid is returned unchanged when no kit is found. The query runs outside the try,
        /// so its errors reach the caller.
        /// </summary>
        public string getFTDNAeKitForGuid(string guid)
        {
            string ret = guid;
            sqlCmd.CommandText = "select replace(guid,'%3D%3D','==') as guid from DNA_Kits where Company = 'FTDNA' and id2 = '" + guid + "'";
            List<DNA_Kits> l = sqlCmd.ExecuteQuery<DNA_Kits>();
            try
            {
                if (l != null && l.Count > 0)
                {
                   ret = l[0].guid;
                }
            }
            catch { }
            return ret;
        }
        public List<FTDNA_Matches2> getFTDNAMatchDataForGuid(string guid)
        {
            List<FTDNA_Matches2> l = dbConnection.Query<FTDNA_Matches2>("select * from FTDNA_Matches2 where eKit1 = ? and GF_Sync is null order by totalCMf desc", guid);

            return l;
        }
        /// <summary>
        /// Reads the result-id tables, unlike getFTDNAMatchDataForGuid, which reads FTDNA_Matches2
        /// by eKit1. cM is one-decimal text, and segments are counted per result-id pair, null when
        /// there are none.
        /// </summary>
        public List<KSMatch> GetFTDNAMatchDataForGuid(string guid)
        {


            sqlCmd.CommandText = "select Id, 0 as TreeCount, printf('%.1f', TotalCM) as SharedCM, strRelationshipRange as CompanyRelationship, familyTreeURL as FamilyTree, " +
                "note as Notes, 'http://dnapainter.com/tools/sharedcmv4/' || printf('%.1f', totalCM) as CalculatedRelationship, " +
                "Name as Name, ' ' as Contact, c.ChromosomeCount as NumberofSegments from FTDNA_Matches m left join (select mc.resultid1, mc.resultid2, count(*) as ChromosomeCount from FTDNA_matches mc inner join FTDNA_Chromo cc on mc.resultid1 = cc.resultid1 and mc.resultid2 = cc.resultid2 group by mc.resultid1, mc.resultid2) c on m.resultid1 = c.resultid1 and m.resultid2 = c.resultid2 where m.resultid1 = '" + guid + "' order by totalCM desc";
            List<KSMatch> lKSMatch = sqlCmd.ExecuteQuery<KSMatch>();

            return lKSMatch;
        }

        public void FTDNAMatchGF_Sync(int id)
        {
            sqlCmd.CommandText = "update FTDNA_Matches2 set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            sqlCmd.ExecuteNonQuery();
        }

        public List<FTDNA_ICW2> getFTDNAICWDataForGuid(string guid)
        {
            List<FTDNA_ICW2> l = dbConnection.Query<FTDNA_ICW2>("select * from FTDNA_ICW2 where eKitKit = ? and GF_Sync is null", guid);

            return l;
        }
        public void FTDNAICWGF_Sync(int id)
        {
            sqlCmd.CommandText = "update FTDNA_ICW2 set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            sqlCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns only segments where the kit is eKit1, the same side that FTDNAClearChromosome
        /// deletes.
        /// </summary>
        public List<FTDNA_Chromo2> getFTDNAChromoDataForGuid(string guid)
        {
            // The segments already carry both encrypted kits, so they are sent as stored.
            return dbConnection.Query<FTDNA_Chromo2>("select * from FTDNA_Chromo2 where eKit1 = ? and GF_Sync is null", guid);
        }
        public void FTDNAChromoGF_Sync(int id)
        {
            sqlCmd.CommandText = "update FTDNA_Chromo2 set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            sqlCmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Deletes only rows with the kit as eKit1. FTDNA_HasChromo2 checks whether rows exist, so
        /// this alone makes those segments due again.
        /// </summary>
        public void FTDNAClearChromosome(string guid)
        {
            dbConnection.Execute("delete from FTDNA_Chromo2 where eKit1 = '" + guid + "'");
        }
        /// <summary>
        /// Clears icw_date so that FTDNA_HasICW reports false. Stored ICW2 rows remain.
        /// </summary>
        public void FTDNAClearICW(string guid)
        {
            dbConnection.Execute("update FTDNA_Matches2 set icw_date=null where ekit1 = '" + guid + "'");
        }
        /// <summary>
        /// Deletes DGTree rows whose treeurl equals a tree URL of the kit's matches. DGIndividual
        /// rows are not touched here.
        /// </summary>
        public void FTDNAClearTrees(string guid)
        {
            dbConnection.Execute("delete from DGTree where treeurl in (select familytreeurl from FTDNA_Matches2 where ekit1 = '" + guid + "')");
        }
        public List<MeAnd23W_Relatives> getRelativeData()
        {
            sqlCmd.CommandText = "select * from MeAnd23W_Relatives";

            List<MeAnd23W_Relatives> lRelatives = sqlCmd.ExecuteQuery<MeAnd23W_Relatives>();

            return lRelatives;
        }

        public void ClearFIAErrors()
        {
            dbConnection.Execute("delete from MeAnd23W_FIANew where Chromosome = 'ERROR2'");
        }

        public List<MeAnd23W_Relatives> GetM23Relatives(string psid)
        {
            try
            {
                sqlCmd.CommandText = "select * from MeAnd23W_Relatives where psid=\"" + psid + "\"";

                List<MeAnd23W_Relatives> lMR = sqlCmd.ExecuteQuery<MeAnd23W_Relatives>();
                return lMR;
            }
            catch (Exception)
            {
                return new List<MeAnd23W_Relatives>();
            }
        }

        /// <summary>
        /// One 23andMe login per username and password, tagged with Username and sync 0.
        /// </summary>
        public void AddKit(MeAnd23W_Kit obj)
        {
            string password = obj.password.Replace("\"", "");

            string username = obj.username.Replace("\"", "");

            try
            {
                sqlCmd.CommandText = "select * from MeAnd23W_Kit where username=\"" + username + "\" and password=\"" + password + "\"";

                List<MeAnd23W_Kit> l = sqlCmd.ExecuteQuery<MeAnd23W_Kit>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }

            obj.loginUsername = Username;
            obj.sync = "0";
            dbConnection.Insert(obj);
        }

        /// <summary>
        /// One relative per ehid, eiid and psid; the first one stored stays. Sex and Name must be
        /// non-null, because they are read before the lookup.
        /// </summary>
        public void AddRelativeItem(MeAnd23W_Relatives obj)
        {
            string Sex = obj.Sex.Replace("\"", "");
            string Name = obj.Name.Replace("\"", "");
            try
            {
                sqlCmd.CommandText = "select * from MeAnd23W_Relatives where ehid=\"" + obj.ehid +
                    "\" and eiid=\"" + obj.eiid + "\" and psid=\"" + obj.psid + "\"";

                List<MeAnd23W_Relatives> l = sqlCmd.ExecuteQuery<MeAnd23W_Relatives>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            obj.loginUsername = Username;
            obj.sync = "0";
            dbConnection.Insert(obj);
        }

        /// <summary>
        /// Writes by primary key; failures are swallowed.
        /// </summary>
        public void M23UpdateRelative(MeAnd23W_Relatives obj)
        {
            try
            {
                dbConnection.Update(obj);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// One ICW row per ordered id pair.
        /// </summary>
        public void AddM23ICW(MeAnd23W_ICW obj)
        {
            try
            {
                sqlCmd.CommandText = "select * from MeAnd23W_ICW where id1=\"" + obj.id1 +
                    "\" and id2=\"" + obj.id2 + "\"";
                List<MeAnd23W_ICW> l = sqlCmd.ExecuteQuery<MeAnd23W_ICW>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            dbConnection.Insert(obj);
        }
        /// <summary>
        /// One triangulation row per profile and ordered pair.
        /// </summary>
        public void AddM23Triag(MeAnd23W_Triag obj)
        {
            try
            {
                sqlCmd.CommandText = "select * from MeAnd23W_Triag where psid=\"" + obj.psid +
                    "\" and id1=\"" + obj.id1 + "\" and id2=\"" + obj.id2 + "\"";
                List<MeAnd23W_Triag> l = sqlCmd.ExecuteQuery<MeAnd23W_Triag>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            dbConnection.Insert(obj);
        }
        public List<MeAnd23W_Matches> getMatchData()
        {
            sqlCmd.CommandText = "select * from MeAnd23W_Matches";

            List<MeAnd23W_Matches> lMatches = sqlCmd.ExecuteQuery<MeAnd23W_Matches>();

            return lMatches;
        }

        /// <summary>
        /// Matches are deduplicated by name alone, with double quotes removed for the lookup.
        /// </summary>
        public void AddMatchItem(MeAnd23W_Matches obj)
        {
            string Name = obj.Name.Replace("\"", "");

            try
            {
                sqlCmd.CommandText = "select * from MeAnd23W_Matches where Name=\"" + Name + "\"";

                List<MeAnd23W_Matches> l = sqlCmd.ExecuteQuery<MeAnd23W_Matches>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            obj.loginUsername = Username;
            obj.sync = "0";
            dbConnection.Insert(obj);
        }

        /// <summary>
        /// Returns pairs that still need comparing. In quick mode it pairs two sharing relatives of
        /// the profile whose stored segments overlap on one chromosome and that have no FIA row for
        /// the pair yet. Otherwise it lists the profile's shares, other than shareId itself, that
        /// have no FIA row against shareId, ordered by DNAShared from the relative rows.
        /// </summary>
        public List<MeAnd23W_Shares> Todo_FIA(string psid, string shareId, bool quick)
        {
            // Overlap means an endpoint of f2 falls inside f's range, with positions cast to
            // integers. Example: f at 100–200 and f2 at 150–300 overlap through f2's start. f2 at
            // 50–300 has no endpoint inside f, but the reversed pairing finds it. The left join on
            // d with d.id null excludes pairs already compared.
            if (quick)
                sqlCmd.CommandText = "select distinct r.psid, f.shareid as psid,f2.shareid as guid " +
                                        "from meand23w_relatives r " +
                                        $"INNER join meand23w_fianew f on r.ehid = f.shareid and f.shareid1 = r.psid" +
                                        $"\r\nINNER JOIN  meand23w_relatives r2 on r2.psid = r.psid and r.ehid<> r2.ehid and r2.sharingstatus <> 'NONE'" +
                                        $"\r\nINNER join meand23w_fianew f2 on r2.ehid = f2.shareid and f2.shareid1 = r2.psid" +
                                            $"\r\n and f.chromosome = f2.chromosome" +
                                            $"\r\n and f.shareid<> f2.shareid" +
                                            $"\r\n and ( (cast(f2.startpoint as integer) >=cast(f.startpoint as integer) " +
                                                    $"\r\n and cast(f2.startpoint as integer) <= cast(f.endpoint as integer))" +
                                            $"\r\n or    (cast(f2.endpoint as integer) >= cast(f.startpoint as integer) " +
                                                    $"\r\n and cast(f2.endpoint as integer) <= cast(f.endpoint as integer)))" +
                                        $"\r\nLEFT JOIN meand23W_fianew d on f.shareid = d.shareid1 and f2.shareid=d.shareid" +
                                        $"\r\nwhere r.psid = '{psid}' and d.id is null and r.sharingstatus <> 'NONE'"
                    ;
            else
                sqlCmd.CommandText = $"select s.id, '{psid}' as psid, s.guid, s.name, s.source, s.created_date from MeAnd23W_Shares s left join MeAnd23W_FIANew f on s.guid = f.ShareId1 and f.shareId='{shareId}'" +
                                                $" left join MeAnd23W_Relatives m on m.ehid = s.guid and s.psid=m.psid where s.psid='{psid}' and s.guid <> '{shareId}' and f.shareId1 is null order by DNAShared desc";
            List<MeAnd23W_Shares> l = sqlCmd.ExecuteQuery<MeAnd23W_Shares>();
            return l.ToList();
        }

        /// <summary>
        /// True when no FIA row has ShareID1 human1 and ShareID human2; the order of the pair
        /// matters.
        /// </summary>
        public bool Todo_FIA(string human1, string human2)
        {
            sqlCmd.CommandText = $"select * from MeAnd23W_FIANew f where f.shareID1='{human1}' and f.ShareID = '{human2}'";

            List<MeAnd23W_FIANew> l = sqlCmd.ExecuteQuery<MeAnd23W_FIANew>();

            if (l.Count > 0) return false;
            else
                return true;
        }
        /// <summary>
        /// True only when the relative row exists with no icw_date; a missing row gives false.
        /// </summary>
        public bool Todo_MEICW(string psid, string ehid)
        {
            sqlCmd.CommandText = $"select COUNT(*) from meand23w_relatives r where r.psid='{psid}' and r.ehid = '{ehid}' and icw_date is null";

            // COUNT(*) always returns one row, so the scalar is always a number.
            int cnt = sqlCmd.ExecuteScalar<int>();

            return cnt > 0;
        }
        /// <summary>
        /// True when no FIA row exists for the profile and relative.
        /// </summary>
        public bool Todo_MEChromo(string psid, string ehid)
        {
            sqlCmd.CommandText = $"select COUNT(*) from MeAnd23W_FIANew f where f.shareID1='{psid}' and f.ShareID = '{ehid}'";

            int cnt = sqlCmd.ExecuteScalar<int>();

            return cnt == 0;
        }
        public void Update_MEICW(string psid, string ehid)
        {
            dbConnection.Execute($"update meand23w_relatives set icw_date=date('now') where psid='{psid}' and ehid = '{ehid}'");
        }

        /// <summary>
        /// One profile per guid.
        /// </summary>
        public void AddProfileItem(MeAnd23W_Profiles obj)
        {

            try
            {

                sqlCmd.CommandText = "select * from MeAnd23W_Profiles where guid=\"" + obj.guid + "\"";

                List<MeAnd23W_FIANew> l = sqlCmd.ExecuteQuery<MeAnd23W_FIANew>();

                if (l.Count > 0) return;
            }
            catch (Exception)
            { }
            obj.loginUsername = Username;
            obj.sync = "0";
            dbConnection.Insert(obj);
        }



        /// <summary>
        /// One share per guid and psid.
        /// </summary>
        public void AddShareItem(MeAnd23W_Shares obj)
        {

            try
            {

                sqlCmd.CommandText = "select * from MeAnd23W_Shares where guid=\"" + obj.guid + "\" and psid=\"" + obj.psid + "\"";

                List<MeAnd23W_Shares> l = sqlCmd.ExecuteQuery<MeAnd23W_Shares>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            obj.loginUsername = Username;
            obj.sync = "0";
            dbConnection.Insert(obj);
        }

        /// <summary>
        /// Deduplicated by Id.
        /// </summary>
        public void AddHaploItem(MeAnd23W_Haplo obj)
        {

            try
            {

                sqlCmd.CommandText = "select * from MeAnd23W_Haplo where Id=\"" + obj.Id.ToString() + "\"";

                List<MeAnd23W_Haplo> l = sqlCmd.ExecuteQuery<MeAnd23W_Haplo>();

                if (l.Count > 0) return;
            }
            catch (Exception) { }
            obj.loginUsername = Username;
            obj.sync = "0";
            dbConnection.Insert(obj);
        }

        /// <summary>
        /// One FIA segment per share pair, chromosome and start point, all compared as text.
        /// </summary>
        public void AddFIAItem(MeAnd23W_FIANew obj)
        {

            try
            {

                sqlCmd.CommandText = "select * from MeAnd23W_FIANew where ShareID=\"" + obj.ShareID + "\" and ShareID1=\"" + obj.ShareID1 + "\" and chromosome=\"" + obj.Chromosome + "\" and StartPoint=\"" + obj.StartPoint + "\"";

                List<MeAnd23W_FIANew> l = sqlCmd.ExecuteQuery<MeAnd23W_FIANew>();

                if (l.Count > 0) return;
            }
            catch (Exception)
            { }
            obj.loginUsername = Username;
            obj.sync = "0";
            dbConnection.Insert(obj);
        }

        public List<DNA_Schedule> LoadSchedules()
        {
            try
            {
                sqlCmd.CommandText = "select * from DNA_Schedule";

                {
                    List<DNA_Schedule> l = sqlCmd.ExecuteQuery<DNA_Schedule>();
                    return l;
                }
            }
            catch (Exception)
            {
                return new List<DNA_Schedule>();
            }
        }

        public void InsertGatherHistory(Gather_History obj)
        {
            dbConnection.Insert(obj);
        }

        /// <summary>
        /// InsertOrReplace replaces the row with the same primary key, or adds one when no row
        /// matches.
        /// </summary>
        public void UpdateGatherHistory(Gather_History obj)
        {
            dbConnection.InsertOrReplace(obj);
        }

        public List<Gather_History> LoadGatherHistory()
        {
            try
            {
                sqlCmd.CommandText = "select * from Gather_History order by requestDate desc";

                {
                    List<Gather_History> l = sqlCmd.ExecuteQuery<Gather_History>();
                    return l;
                }
            }
            catch (Exception)
            {
                return new List<Gather_History>();
            }
        }

        /// <summary>
        /// One row per company, kit, description and user. A zero minimum cM is counted as 9999, so
        /// it never becomes the minimum. Example: minima of 0, 12 and 8 give 8; if all are 0, the
        /// result is 9999.
        /// </summary>
        public List<Gather_History_Summary> LoadGatherHistorySummary()
        {
            try
            {
                sqlCmd.CommandText = "select company, kitIdentifier, kitDescription, userID, max(requestDate) as LastRequestDate, max(metricMaxCM) as MaxCM, min(case when metricMinCM = 0 then 9999 else metricMinCM end) as MinCM, max(metricMatchCount) as MatchCount, max(metricICWCount) as ICWCount, max(metricChromoCount) as ChromoCount, max(metricTreeCount) as TreeCount from Gather_History group by company, kitIdentifier, kitDescription, userID";

                {
                    List<Gather_History_Summary> l = sqlCmd.ExecuteQuery<Gather_History_Summary>();
                    return l;
                }
            }
            catch (Exception)
            {
                return new List<Gather_History_Summary>();
            }
        }

        /// <summary>
        /// Fills the metric columns from stored data, for Ancestry only; other companies keep the
        /// values obj already has. Update writes by primary key, so obj must already have been
        /// stored through InsertGatherHistory.
        /// </summary>
        public void FinalizeGatherHistory(Gather_History obj)
        {
            switch (obj.company)
            {
                case "Ancestry":
                    // Aggregates over no rows still return one row, so index 0 exists; min and max
                    // are null for a kit with no matches.
                    sqlCmd.CommandText = "select min(sharedcentimorgans) as metricMinCM, max(sharedcentimorgans) as metricMaxCM, count(*) as metricMatchCount from Ancestry_matchGroups where testguid = '" + obj.kitIdentifier + "'";
                    List<Gather_History> lAncGH = sqlCmd.ExecuteQuery<Gather_History>();
                    obj.metricMinCM = lAncGH[0].metricMinCM;
                    obj.metricMaxCM = lAncGH[0].metricMaxCM;
                    obj.metricMatchCount = lAncGH[0].metricMatchCount;

                    // Counts tree rows, not trees: each stored person of each match's tree adds
                    // one.
                    sqlCmd.CommandText = "select count(*) as metricTreeCount from Ancestry_matchGroups g join Ancestry_matchTrees t on t.matchid = g.matchguid where testguid = '" + obj.kitIdentifier + "'";
                    lAncGH = sqlCmd.ExecuteQuery<Gather_History>();
                    obj.metricTreeCount = lAncGH[0].metricTreeCount;

                    sqlCmd.CommandText = "select count(*) as metricICWCount from Ancestry_ICW i join Ancestry_matchGroups g on i.matchid = g.matchguid where g.testguid = '" + obj.kitIdentifier + "'";
                    lAncGH = sqlCmd.ExecuteQuery<Gather_History>();
                    obj.metricICWCount = lAncGH[0].metricICWCount;

                    break;
                case "23andMe":
                    break;
                case "FTDNA":
                    break;
                case "My Heritage":
                    break;
                case "Gedmatch":
                    break;
            }

            dbConnection.Update(obj);
        }

        /// <summary>
        /// InsertOrReplace overwrites the whole stored row with obj, so every column must be
        /// filled, not just the changed ones.
        /// </summary>
        public void UpdateSchedule(DNA_Schedule obj)
        {
            // A new schedule (Id 0) is inserted so it gets its own Id instead of replacing row 0.
            if (obj.Id == 0) dbConnection.Insert(obj); else dbConnection.InsertOrReplace(obj);
        }

        /// <summary>
        /// One summary row per kit for three services, joined with UNION. Ancestry counts distinct
        /// surnames, trees and matches, and takes its ICW count from pairs whose two members are
        /// matches of the same kit. FTDNA sums per-tree surname and tree counts and per-match
        /// segment counts. MyHeritage finds the kit name by turning a dnakit- guid prefix into D-
        /// to compare with testid. Failures return an empty list.
        /// </summary>
        public List<KSKit> KSLoadKits()
        {
            try
            {
                sqlCmd.CommandText = @"select 'Ancestry' as Company, p.name as KitName, m.testguid as kitIdentifier, count(distinct t.Surname) as SurnameCount, count(distinct m.matchtreeId) as TreeCount , count(distinct m.matchguid) as MatchCount, i.ICWCount, 0 as ChromosomeCount
                                    from Ancestry_profiles p
                                    inner join Ancestry_matchGroups m on p.guid = m.testguid
                                    left join Ancestry_matchTrees t on t.matchid = m.matchGuid 
                                    left join (select m2.testguid, count(*) as ICWCount from Ancestry_ICW i inner join Ancestry_matchGroups m2 on m2.matchguid = i.icwid 
                                    inner join Ancestry_matchGroups m on m.matchguid = i.matchid and m.testguid = m2.testguid
                                    group by m2.testguid) i on i.testguid = m.testguid
                                    group by m.testguid
                                    UNION
                                    select 'FTDNA' as Company, m.name as KitName,  m.resultId1 as kitIdentifier, sum(SurnameCount) as SurnameCount, sum(TreeCount) as TreeCount, count(distinct m.id) as MatchCount,
                                    0 as ICWCount, sum(ChromosomeCount) as ChromosomeCount
                                    from FTDNA_Matches m 
                                    left join DNA_Kits k on k.id3=m.resultid1
                                    LEFT join (select dt.treeid, count(distinct di.id) as AncestorCount, count(distinct dt.id) as TreeCount, count(distinct surname) as SurnameCount  from DGIndividual di INNER JOIN DGTree dt on dt.id = di.treeid and dt.source='FTDNA' where di.source='FTDNA' and ifnull(surname, ' ') > ' ' group by dt.treeid) t on replace(m.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=','') = t.treeid 
                                    left join (select mc.resultid1, mc.resultid2, count(*) as ChromosomeCount from FTDNA_matches mc inner join FTDNA_Chromo cc on mc.resultid1 = cc.resultid1 and mc.resultid2 = cc.resultid2 group by mc.resultid1, mc.resultid2) c on m.resultid1 = c.resultid1 and m.resultid2 = c.resultid2
                                    group by m.resultId1
                                    UNION
                                    select 'MyHeritage' as Company, k.name as KitName, m.testid as kitIdentifier, count(distinct a.surname) as SurnameCount, count(distinct t.id) as TreeCount, count(distinct m.matchid) as MatchCount, 0 as ICWCount, 0 as ChromosomeCount
                                    From MH_Match m
                                    left join DNA_Kits k on m.testid=replace(k.guid,'dnakit-','D-') and k.company='MyHeritage'
                                    LEFT JOIN MH_Tree t on m.tree_url=t.treeurl
                                    LEFT join MH_Ancestors a  on t.id=a.treeid
                                    group by m.testid
                ";
                List<KSKit> lKits = sqlCmd.ExecuteQuery<KSKit>();

                return lKits;
            }
            catch (Exception)
            {
                return new List<KSKit>();
            }
        }

        /// <summary>
        /// Surnames for one kit, with counts of distinct given names and of trees. Blank surnames
        /// are excluded, and surnames that differ only in case are grouped together. Unknown
        /// companies and failures give an empty list.
        /// </summary>
        public List<KSSurname> KSLoadSurnames(string Company, string KitIdentifier)
        {
            try
            {
                switch (Company)
                {
                    case "Ancestry":
                        sqlCmd.CommandText = "select t.Surname, count(distinct upper(t.Given)) as NameCount, count(distinct m.matchTreeId) as TreeCount " +
                                            " from Ancestry_matchGroups m join Ancestry_matchTrees t on t.matchid = m.matchGuid where ifnull(t.Surname, ' ') > ' '" +
                                            " and m.testguid = '" + KitIdentifier + "' group by upper(t.Surname)";
                        break;

                    case "FTDNA":
                        // FTDNA tree people are linked through DGTree.matchid equal to the match's
                        // kitEncrypted.
                        sqlCmd.CommandText = "select upper(i.surname) as Surname, count(distinct t.id) as TreeCount, count(distinct given) as NameCount " +
                                            "from DGTree t" +
                                            $"\r\ninner join DGIndividual i on i.treeid= t.id" +
                                            $"\r\ninner join FTDNA_Matches m on t.matchid = m.kitEncrypted" +
                                            $"\r\nwhere ifnull(i.surname, ' ') > ' ' and m.resultId1= '" + KitIdentifier + "' group by upper(i.surname)";

                        break;

                    case "MyHeritage":
                        sqlCmd.CommandText = "select upper(t.Surname) as Surname, count(distinct t.TreeId) as TreeCount, count(distinct t.given) as NameCount " +
                                                "From MH_Ancestors t join MH_Tree r on r.Id = t.TreeId join MH_Match m on m.tree_url = r.treeurl where ifnull(t.Surname, ' ') > ' '" +
                                                " and m.testid = '" + KitIdentifier + "' group by upper(t.Surname)";
                        break;

                    default:
                        return new List<KSSurname>();
                }
                List<KSSurname> lSurnames = sqlCmd.ExecuteQuery<KSSurname>();
                return lSurnames;
            }
            catch (Exception)
            {
                return new List<KSSurname>();
            }
        }

        /// <summary>
        /// People with one surname for one kit, the surname compared in upper case with quotes
        /// doubled. Ancestry groups by given name without periods, surname without apostrophes, and
        /// the dates; FTDNA and MyHeritage group by name only.
        /// </summary>
        public List<KSName> KSLoadNames(string Company, string KitIdentifier, string Surname)
        {
            try
            {
                switch (Company)
                {
                    case "Ancestry":
                        sqlCmd.CommandText = "select t.BirthPlace, t.DeathPlace, t.BirthDate, t.DeathDate, t.birthdt1 as BirthDT, t.DeathDate as DeathDT, t.Given as Name, t.Surname, count(distinct m.matchTreeId) as TreeCount" +
                                            ", min(m.matchTreeId) as TreeLink from Ancestry_matchGroups m join Ancestry_matchTrees t on t.matchid = m.matchGuid where m.testguid = '" + KitIdentifier + "' and upper(t.Surname) = '" + Surname.ToUpper().Replace("'", "''") + "' group by replace(upper(t.Given),'.',''), replace(upper(t.Surname),'''',''), t.BirthDate, t.DeathDate";
                        break;

                    case "FTDNA":
                        // Dates are rebuilt by joining year, month and day with '-'. In SQLite, ||
                        // with a NULL gives NULL, so one missing part makes the whole date null.
                        sqlCmd.CommandText = "select person_birthYear || '-' || person_birthMonth || '-' || person_birthDay as BirthDate, person_deathYear || '-' || person_deathMonth || '-' || " +
                                            "person_deathDay  as DeathDate, t.person_firstname as Name, t.person_lastname as Surname, count(distinct treeId) as TreeCount, '" +
                                            "https://www.familytreedna.com/my/family-tree/Share?k=' || min(personKitNum) as TreeLink " +
                                            "from FTDNA_Tree t inner join FTDNA_Matches m on replace(m.kitEncrypted,'%3D%3D','==') = replace(t.personKitNum,'%3D%3D','==') where m.resultId1= '" + KitIdentifier + "' and upper(person_lastname) = '" +
                                            Surname.ToUpper().Replace("'", "''") + "'  group by t.person_firstname, t.person_lastname";

                        break;
                    case "MyHeritage":
                        sqlCmd.CommandText = "select a.BirthDate, a.DeathDate, a.Given as Name, a.Surname, count(distinct a.TreeId) as TreeCount, min(t.treeurl) as TreeLink" +
                                                " from MH_Ancestors a join MH_Tree t on t.Id = a.TreeId join MH_Match m on m.tree_url = t.treeurl where m.testid = '" + KitIdentifier + "' and upper(a.Surname) = '" + Surname.ToUpper().Replace("'", "''") +
                                                "' group by a.Given";
                        break;

                    default:
                        return new List<KSName>();
                }
                List<KSName> lNames = sqlCmd.ExecuteQuery<KSName>();
                return lNames;
            }
            catch (Exception)
            {
                return new List<KSName>();
            }
        }

        /// <summary>
        /// Distinct people across all match trees of an Ancestry kit, with tree counts; other
        /// companies give an empty list.
        /// </summary>
        public List<KSName> KSLoadAncestors(string Company, string KitIdentifier)
        {
            try
            {
                switch (Company)
                {
                    case "Ancestry":
                        sqlCmd.CommandText = "select t.BirthPlace, t.DeathPlace, t.BirthDate, t.DeathDate, t.Given as Name, t.Surname, count(distinct m.matchTreeId) as TreeCount" +
                                            ", min(m.matchTreeId) as TreeLink from Ancestry_matchGroups m join Ancestry_matchTrees t on t.matchid = m.matchGuid where m.testguid = '" + KitIdentifier + "' group by t.Given, t.Surname, t.BirthDate, t.DeathDate, t.BirthPlace, t.DeathPlace";
                        break;

                    default:
                        return new List<KSName>();
                }
                List<KSName> lNames = sqlCmd.ExecuteQuery<KSName>();
                return lNames;
            }
            catch (Exception)
            {
                return new List<KSName>();
            }
        }

        /// <summary>
        /// Trees of the kit's matches that hold a given person, one row per tree, most nodes first.
        /// A null ksName or null fields become empty strings. Ancestry compares surname and given
        /// name exactly, case included, and compares dates with nulls read as empty. FTDNA and
        /// MyHeritage compare names only.
        /// </summary>
        public List<KSTree> KSLoadTrees(string Company, string KitIdentifier, KSName ksName)
        {
            try
            {
                string birthdate = "";
                string deathdate = "";
                string pname = "";
                string surname = "";
                if (ksName != null)
                {
                    if (ksName.BirthDate is object)
                        birthdate = ksName.BirthDate;
                    if (ksName.DeathDate is object)
                        deathdate = ksName.DeathDate;
                    if (ksName.Name is object)
                        pname = ksName.Name;
                    if (ksName.Surname is object)
                        surname = ksName.Surname;
                }

                switch (Company)
                {
                    case "Ancestry":
                        sqlCmd.CommandText = "select printf('%.1f', sharedCentimorgans) as cM, 'Ancestor: ' || ifnull(t.Given, ' ') || ' ' || ifnull(t.Surname, ' ') as TreeName, 'Match: ' || ifnull(matchTestDisplayName, ' ') as MatchName, " +
                                            "count(distinct t.Id) as NodeCount, 'https://www.ancestry.com/discoveryui-matches/compare/' || m.testGuid || '/with/' ||  m.matchGuid as MatchLink" +
                                            ", m.matchTreeId as TreeLink from Ancestry_matchGroups m join Ancestry_matchTrees t on t.matchid = m.matchGuid where m.testguid = '" + KitIdentifier + "' and t.Surname = '" + surname.Replace("'", "''") +
                                            "' and t.Given = '" + pname.Replace("'", "''") + "' and ifnull(t.Birthdate,'') = '" + birthdate.Replace("'", "''") + "' and ifnull(t.Deathdate,'') = '" + deathdate.Replace("'", "''") +
                                                "' group by m.matchTreeId, testGuid, matchGuid order by count(distinct t.Id) desc";
                        break;

                    case "FTDNA":
                        sqlCmd.CommandText = "select m.totalCM as cM, 'Ancestor: ' || ifnull(t.person_firstname , ' ') || ' ' || ifnull(t.person_lastname, ' ') as TreeName, 'Match: ' ||  ifnull(m.name, ' ') as MatchName" +
                                            ", count(distinct t.Id) as NodeCount, 'https://www.familytreedna.com/my/family-tree/Share?k=' || personKitNum as TreeLink, '' as MatchLink " +
                                            "from FTDNA_Tree t inner join FTDNA_Matches m on replace(m.kitEncrypted,'%3D%3D','==') " +
                                            "= replace(t.personKitNum,'%3D%3D','==') where m.resultId1= '" + KitIdentifier + "' " +
                                            "and person_lastname = '" + surname.Replace("'", "''") + "' and person_firstname = '" + pname.Replace("'", "''") + "' group by personKitNum order by count(distinct t.Id) desc";
                        break;
                    case "MyHeritage":
                        sqlCmd.CommandText = "select m.totalCM as cM, 'Ancestor: ' || ifnull(a.Given, ' ') || ' ' || ifnull(a.Surname, ' ') as TreeName, 'Match: ' || ifnull(name, ' ') as MatchName" +
                                ", count(distinct a.Id) as NodeCount, 'https://www.myheritage.com/dna/match/' || replace(guid, 'dnamatch-', '') as MatchLink, t.treeurl as TreeLink " +
                                "from MH_Ancestors a join MH_Tree t on t.Id = a.TreeId join MH_Match m on m.tree_url = t.treeurl where m.testid = '" + KitIdentifier + "' " +
                                "and a.Surname = '" + surname.Replace("'", "''") + "' and a.Given = '" + pname.Replace("'", "''") + "' group by t.treeurl order by count(distinct a.Id) desc";
                        break;

                    default:
                        return new List<KSTree>();
                }
                List<KSTree> lTrees = sqlCmd.ExecuteQuery<KSTree>();
                return lTrees;
            }
            catch (Exception)
            {
                return new List<KSTree>();
            }
        }

        public void getAncestrySyncingData()
        {
            sqlCmd.CommandText = "select * from Ancestry_Kit where sync='0'";

            sqlCmd.CommandText = "select * from Ancestry_ICW where sync='0'";

            sqlCmd.CommandText = "select * from Ancestry_matchGroups where sync='0'";

            sqlCmd.CommandText = "select * from Ancestry_matchTrees where sync='0'";
        }
        public void clearMeAnd23Data()
        {
        }
        public void clearFTDNAData()
        {
        }

        public void getFTDNASyncingData()
        {
        }
        /// <summary>
        /// Reports progress in tenths of a percent, 1000 × cnt / total, so 250 of 1000 gives 250.
        /// When cnt is a multiple of 100, the open transaction is committed (except at 0) and a new
        /// one begun, so writes between reports go in batches of 100. Example: 250 / 100 × 100 is
        /// 200, not 250, so nothing changes; at 300 a batch is committed.
        /// </summary>
        private void UpdateProgress(CancellationToken token, IProgress<int> progressReport, int cnt, int total, string Status)
        {
            try
            {
                token.ThrowIfCancellationRequested();
            }
            catch (Exception e) { }
            int percentComplete =
                (int)((1000d * cnt) / total);

            progressReport.Report(percentComplete);

            try
            {
                if (cnt / 100 * 100 == cnt)
                {
                    if (cnt != 0) EndTransaction();
                    try
                    {
                        StartTransaction();
                    }
                    catch
                    { }
                }
            }
            catch
            { }
        }


        /// <summary>
        /// Writes the rows of sqlQuery to a UTF-8 CSV file, with args bound in order to its ?
        /// markers. The connection is reset first and closed at the end, so the caller must reopen
        /// it with StartDB or ResetDB before any further call. Errors are rethrown after the close.
        /// </summary>
        public void exportToCSVfile<T>(string fileOut, string sqlQuery, params object[] args)
        {
            try
            {
                ResetDB();
                // FileMode.Create overwrites an existing file, and the StreamWriter disposes the
                // FileStream when it closes.
                var fs = new FileStream(fileOut, FileMode.Create);
                using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                {
                    Type recordType = typeof(T);
                    TypeInfo recordTypeInfo = recordType.GetTypeInfo();

                    var typeInfoProperties = recordTypeInfo.DeclaredProperties;

                    // first starts false and turns true after the first column, so a comma goes
                    // before every later column.
                    bool first = false;
                    foreach (PropertyInfo prop in typeInfoProperties)
                    {
                        if (first) sw.Write(",");
                        // A property named pprivate is written to the header as private.
                        if (prop.Name.Equals("pprivate"))
                            sw.Write("private");
                        else
                            sw.Write(prop.Name);
                        first = true;
                    }

                    sw.WriteLine();

                    sqlCmd.CommandText = sqlQuery;
                    foreach (object arg in args) sqlCmd.Bind(arg);
                    // Rows are streamed from a deferred query rather than all loaded at once.
                    dynamic List = sqlCmd.ExecuteDeferredQuery<T>();

                    foreach (T CC in List)
                    {
                        first = false;
                        foreach (var Field in CC.GetType().GetRuntimeProperties())
                        {
                            var Value = Field.GetValue(CC);
                            {
                                if (first) sw.Write(",");
                                if (Value != null)
                                {
                                    string line = Value.ToString();

                                    // Double quotes are removed and line breaks become spaces, and
                                    // the value is quoted only when it contains a comma. Example:
                                    // a "b", c is written as "a b, c" in quotes. A null gives an
                                    // empty field.
                                    if (line.Contains(','))
                                        sw.Write("\"" + line.Replace("\"", "").Replace("\r", " ").Replace("\n", " ") + "\"");
                                    else
                                        sw.Write(line.Replace("\"", "").Replace("\r", " ").Replace("\n", " "));
                                }
                                else
                                {
                                    sw.Write("");
                                }
                                first = true;
                            }
                        }
                        sw.WriteLine();
                    }
                }
            }
            catch (Exception e2)
            {
                throw e2;
            }
            finally
            {
                try
                {
                    dbConnection.Close();
                }
                catch { }
            }
        }

        #region "Migration Functions"
        /// <summary>
        /// Each SP method returns every row of one table, or of DNA_Kits for one company, loaded
        /// fully into memory.
        /// </summary>
        public List<Ancestry_Kit> SPAncKit()
        {
            sqlCmd.CommandText = "select * from Ancestry_Kit";

            return sqlCmd.ExecuteQuery<Ancestry_Kit>();
        }
        public List<Ancestry_Profiles> SPAncProfiles()
        {
            sqlCmd.CommandText = "select * from Ancestry_Profiles";

            return sqlCmd.ExecuteQuery<Ancestry_Profiles>();
        }

        public List<Ancestry_ICW> SPAncICW()
        {
            sqlCmd.CommandText = "select * from Ancestry_ICW";

            return sqlCmd.ExecuteQuery<Ancestry_ICW>();
        }
        public List<Ancestry_matchDetail> SPAncDetail()
        {
            sqlCmd.CommandText = "select * from Ancestry_matchDetail";

            return sqlCmd.ExecuteQuery<Ancestry_matchDetail>();
        }
        public List<Ancestry_matchEthnicity> SPAncEthnicity()
        {
            sqlCmd.CommandText = "select * from Ancestry_matchEthnicity";

            return sqlCmd.ExecuteQuery<Ancestry_matchEthnicity>();
        }

        public List<Ancestry_matchGroups> SPAncGroups()
        {
            sqlCmd.CommandText = "select * from Ancestry_matchGroups";

            return sqlCmd.ExecuteQuery<Ancestry_matchGroups>();
        }
        public List<Ancestry_matchTrees> SPAncTrees()
        {
            sqlCmd.CommandText = "select * from Ancestry_matchTrees";

            return sqlCmd.ExecuteQuery<Ancestry_matchTrees>();
        }

        /// <summary>
        /// The company match here is exact, case included, unlike the upper() tests in GetKits.
        /// </summary>
        public List<DNA_Kits> SPFTDNADNAKit()
        {
            sqlCmd.CommandText = "select * from DNA_Kits where company = 'FTDNA'";

            return sqlCmd.ExecuteQuery<DNA_Kits>();
        }
        public List<FTDNA_Kit> SPFTDNAKit()
        {
            sqlCmd.CommandText = "select * from FTDNA_Kit";

            return sqlCmd.ExecuteQuery<FTDNA_Kit>();
        }
        public List<FTDNA_Chromo> SPFTDNAChromo()
        {
            sqlCmd.CommandText = "select * from FTDNA_Chromo";

            return sqlCmd.ExecuteQuery<FTDNA_Chromo>();
        }

        public List<FTDNA_Matches> SPFTDNAMatch()
        {
            sqlCmd.CommandText = "select * from FTDNA_Matches";

            return sqlCmd.ExecuteQuery<FTDNA_Matches>();
        }
        public List<FTDNA_Tree> SPFTDNATree()
        {
            sqlCmd.CommandText = "select * from FTDNA_Tree";

            return sqlCmd.ExecuteQuery<FTDNA_Tree>();
        }
        public List<FTDNA_ICW> SPFTDNAICW()
        {
            sqlCmd.CommandText = "select * from FTDNA_ICW";

            return sqlCmd.ExecuteQuery<FTDNA_ICW>();
        }

        public List<MeAnd23W_Kit> SP23Kit()
        {
            sqlCmd.CommandText = "select * from MeAnd23W_Kit";

            return sqlCmd.ExecuteQuery<MeAnd23W_Kit>();
        }
        public List<DNA_Kits> SP23DNAKit()
        {
            sqlCmd.CommandText = "select * from DNA_Kits where company = '23andMe'";

            return sqlCmd.ExecuteQuery<DNA_Kits>();
        }
        public List<MeAnd23W_Matches> SP23Match()
        {
            sqlCmd.CommandText = "select * from MeAnd23W_Matches";

            return sqlCmd.ExecuteQuery<MeAnd23W_Matches>();
        }
        public List<MeAnd23W_Profiles> SP23Profile()
        {
            sqlCmd.CommandText = "select * from MeAnd23W_Profiles";

            return sqlCmd.ExecuteQuery<MeAnd23W_Profiles>();
        }
        public List<MeAnd23W_Relatives> SP23Relative()
        {
            sqlCmd.CommandText = "select * from MeAnd23W_Relatives";

            return sqlCmd.ExecuteQuery<MeAnd23W_Relatives>();
        }

        public List<MeAnd23W_Shares> SP23Share()
        {
            sqlCmd.CommandText = "select * from MeAnd23W_Shares";

            return sqlCmd.ExecuteQuery<MeAnd23W_Shares>();
        }
        public List<MeAnd23W_Haplo> SP23Haplo()
        {
            sqlCmd.CommandText = "select * from MeAnd23W_Haplo";

            return sqlCmd.ExecuteQuery<MeAnd23W_Haplo>();
        }
        public List<MeAnd23W_FIANew> SP23FIA()
        {
            sqlCmd.CommandText = "select * from MeAnd23W_FIANew";

            return sqlCmd.ExecuteQuery<MeAnd23W_FIANew>();
        }

        public List<GM_Kit> SPGMKit()
        {
            sqlCmd.CommandText = "select * from GM_Kit";

            return sqlCmd.ExecuteQuery<GM_Kit>();
        }
        public List<DNA_Kits> SPGMDNAKit()
        {
            sqlCmd.CommandText = "select * from DNA_Kits where company = 'Gedmatch'";

            return sqlCmd.ExecuteQuery<DNA_Kits>();
        }
        public List<GM_Match> SPGMMatch()
        {
            sqlCmd.CommandText = "select * from GM_Match";

            return sqlCmd.ExecuteQuery<GM_Match>();
        }
        public List<GM_ICW> SPGMICW()
        {
            sqlCmd.CommandText = "select * from GM_ICW";

            return sqlCmd.ExecuteQuery<GM_ICW>();
        }
        public List<GM_Segment> SPGMChromo()
        {
            sqlCmd.CommandText = "select * from GM_Segment";

            return sqlCmd.ExecuteQuery<GM_Segment>();
        }

        public List<DNA_Kits> SPMHDNAKit()
        {
            sqlCmd.CommandText = "select * from DNA_Kits where company = 'MyHeritage'";

            return sqlCmd.ExecuteQuery<DNA_Kits>();
        }
        public List<MH_Match> SPMHMatch()
        {
            sqlCmd.CommandText = "select * from MH_Match";

            return sqlCmd.ExecuteQuery<MH_Match>();
        }
        public List<MH_ICW> SPMHICW()
        {
            sqlCmd.CommandText = "select * from MH_ICW";

            return sqlCmd.ExecuteQuery<MH_ICW>();
        }
        public List<MH_Chromo> SPMHChromo()
        {
            sqlCmd.CommandText = "select * from MH_Chromo";

            return sqlCmd.ExecuteQuery<MH_Chromo>();
        }
        public List<MH_Ancestors> SPMHAncestors()
        {
            sqlCmd.CommandText = "select * from MH_Ancestors";

            return sqlCmd.ExecuteQuery<MH_Ancestors>();
        }
        public List<MH_Tree> SPMHTree()
        {
            sqlCmd.CommandText = "select * from MH_Tree";

            return sqlCmd.ExecuteQuery<MH_Tree>();
        }
        public List<MH_Triangulate> SPMHTriangulate()
        {
            sqlCmd.CommandText = "select * from MH_Triangulate";

            return sqlCmd.ExecuteQuery<MH_Triangulate>();
        }
        private static readonly object _dbLock = new object();

        #endregion
    }

}
