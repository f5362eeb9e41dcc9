/*
 * Sets up and maintains the Ancestry tables of the SQLite database that the DBManager base class
 * holds. After the constructor opens the named database, AncestryCreateDB creates the tables and
 * indexes. AncestryInitDB then runs a one-time reset keyed on a Settings row and fills missing
 * parsed birth dates in Ancestry_matchTrees from their text form. Each of these steps catches its
 * own exceptions and appends them to DBError.txt in ExportDir instead of throwing. A failure can
 * therefore leave the database partly set up, and the caller gets no signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using SQLite;
using GeneGenie.Gedcom;
using GeneGenie.Gedcom.Data;

namespace DatabaseCore
    {
    class DBAncestry : DBManager
        {
        /// <summary>
        /// Static, so one lock is shared by every DBAncestry instance; it is held only around the
        /// single-row Update during date conversion.
        /// </summary>
        private static readonly Object _dbLock = new Object();
        /// <summary>
        /// Static lock that lets only one AncestryConvertTreeDates run at a time across all
        /// instances in the process.
        /// </summary>
        private static readonly Object _init = new Object();
        /// <summary>
        /// Opening the database is left to the base class StartDB; dbConnection and sqlCmd used
        /// below depend on it having run.
        /// </summary>
        public DBAncestry(string dbName)
            {
            StartDB(dbName);
            }

        /// <summary>
        /// Unique indexes reject a second row with the same key columns, and building one over a
        /// table that already holds such duplicates throws; that lands in the catch below, after
        /// the earlier tables already exist.
        /// </summary>
        public void AncestryCreateDB()
            {
            try
                {
                dbConnection.CreateTable<Ancestry_Kit>(CreateFlags.None);
                dbConnection.CreateTable<Ancestry_Profiles>(CreateFlags.None);

                dbConnection.CreateTable<Ancestry_matchGroups>(CreateFlags.None);
                // Since (testGuid, matchGuid) is already unique, the wider unique indexes below
                // never reject a row this one accepts; they add index coverage for the extra
                // columns.
                dbConnection.CreateIndex("IDX_Ancestry_matchGroups", "Ancestry_matchGroups", new string[] { "testGuid", "matchGuid" }, true);
                dbConnection.CreateIndex("IDX_Ancestry_matchGroups2", "Ancestry_matchGroups", new string[] { "matchGuid" }, false);
                dbConnection.CreateIndex("IDX_Ancestry_matchGroups3", "Ancestry_matchGroups", new string[] { "testGuid", "matchGuid", "groupName" }, true);
                dbConnection.CreateIndex("IDX_Ancestry_matchGroups4", "Ancestry_matchGroups", new string[] { "testGuid", "matchGuid", "sharedCentimorgans" }, true);
                dbConnection.CreateIndex("IDX_Ancestry_matchGroups5", "Ancestry_matchGroups", new string[] { "matchGuid", "testGuid", "sharedCentimorgans","groupName" }, true);

                dbConnection.CreateTable<Ancestry_matchTrees>(CreateFlags.None);
                dbConnection.CreateIndex("IDX_Ancestry_matchTrees", "Ancestry_matchTrees", new string[] { "matchid", "relid" }, false);
                // A person id may appear only once per matchid, while the (matchid, relid) index
                // allows repeats.
                dbConnection.CreateIndex("IDX_Ancestry_matchTrees2", "Ancestry_matchTrees", new string[] { "matchid", "personid" }, true);

                dbConnection.CreateTable<Ancestry_matchEthnicity>(CreateFlags.None);
                dbConnection.CreateIndex("IDX_Ancestry_matchEthnicity", "Ancestry_matchEthnicity", new string[] { "matchGuid" }, true);

                dbConnection.CreateTable<Ancestry_matchDetail>(CreateFlags.None);
                dbConnection.CreateIndex("IDX_Ancestry_matchDetail", "Ancestry_matchDetail", new string[] { "testGuid", "matchGuid" }, true);

                dbConnection.CreateTable<Ancestry_ICW>(CreateFlags.None);
                // The pair is indexed in both column orders, so a lookup by either column alone
                // can use an index.
                dbConnection.CreateIndex("IDX_Ancestry_ICW", "Ancestry_ICW", new string[] { "matchid", "icwid" }, true);
                dbConnection.CreateIndex("IDX_Ancestry_ICW2", "Ancestry_ICW", new string[] { "icwid", "matchid" }, true);

                }
            catch (Exception ex)
                {
                // Opens in append mode, so the log grows across runs; the exception is not
                // rethrown.
                using (StreamWriter w = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                    {
                    w.Write("Error Creating Ancestry database " + ex.Message + ex.InnerException + " - " + ex.StackTrace);
                    }
                }
            }
        public void AncestryInitDB()
            {
            try
                {
                // A missing DGVer row means the reset has not run. It clears icwRunDate on the
                // selected match groups and then writes the marker so later calls skip it. The
                // update comes first, so if it throws the marker is never written and the reset is
                // tried again on the next call.
                sqlCmd.CommandText = "select * from Settings where key='DGVer'";
                List<Settings> ss = sqlCmd.ExecuteQuery<Settings>();
                if (ss.Count == 0)
                    {
                    dbConnection.Execute("update Ancestry_MatchGroups set icwRunDate=null where  icwRunDate >= '2019-07-01'"); 
                    dbConnection.Execute("insert into Settings (key, val) values ('DGVer','3.0.6.7')");
                    }
                // convert the tree dates
                AncestryConvertTreeDates();                
                }
            catch (Exception ex)
                {
                using (StreamWriter w = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                    {
                    w.Write("Error Initing Ancestry database " + ex.Message + ex.InnerException + " - " + ex.StackTrace);
                    }
                }
            }

        /// <summary>
        /// Selects tree rows that have birthdate text but whose birthdt1 is null or equals initDT.
        /// It tries up to three parses with GedcomDate and writes each selected row back, all
        /// inside one transaction.
        /// </summary>
        private void AncestryConvertTreeDates()
            {
            List<Ancestry_matchTrees> ua;
            // Rows whose birthdt1 holds this value are handled exactly like rows with no parsed
            // date, in both the query and the loop.
            DateTime initDT = new DateTime(1800, 1, 4);
            lock (_init)
                {
                try
                    {
                    // RunInTransaction commits every Update together and rolls them all back if
                    // anything inside throws; the exception then reaches the catch below.
                    dbConnection.RunInTransaction(() =>
                    {

                        sqlCmd.CommandText = "select * from Ancestry_matchTrees where length(birthdate) > 0 and ( birthdt1 is null or birthdt1='" + initDT.ToString("s") + "')";
                        ua = sqlCmd.ExecuteQuery<Ancestry_matchTrees>();
                        foreach (var i in ua)
                            {
                            GedcomDate gedDate = new GedcomDate();
                            // Repeats the SQL filter in memory; any row failing it is skipped.
                            if (i.birthdt1 == null || i.birthdt1 == initDT)
                                {
                                if (i.birthdate.Length > 0)
                                    {
                                    gedDate.ParseDateString(i.birthdate);
                                    if (gedDate.DateTime1 == null)
                                        {
                                        // Second attempt: dots become spaces and each comma gains
                                        // a trailing space, so "3.Jan.1850" is tried as "3 Jan
                                        // 1850".
                                        gedDate.ParseDateString(i.birthdate.Replace('.', ' ').Replace(",", ", "));
                                        if (gedDate.DateTime1 == null)
                                            {
                                            // Third attempt: the text is upper-cased and month
                                            // names from StaticDateData.MonthNames are padded with
                                            // spaces, so names run together with digits come
                                            // apart.
                                            string bd = i.birthdate.ToUpper();
                                            foreach (string[] ms in StaticDateData.MonthNames)
                                                {
                                                foreach (string n in ms)
                                                    {
                                                    bd = bd.Replace(n, " " + n + " ");
                                                    }
                                                break;
                                                }
                                            gedDate.ParseDateString(bd);
                                            if (gedDate.DateTime1 != null)
                                                {
                                                i.birthdt1 = gedDate.DateTime1;
                                                }
                                            }
                                        else
                                            {
                                            i.birthdt1 = gedDate.DateTime1;
                                            }
                                        }
                                    else
                                        {
                                        i.birthdt1 = gedDate.DateTime1;
                                        }
                                    // The row is written back even when no parse succeeded. It
                                    // then keeps its old birthdt1 and is selected again by the
                                    // next conversion.
                                    lock (_dbLock)
                                        {
                                        dbConnection.Update(i);
                                        }
                                    }
                                }
                            else
                                {
                                continue;
                                }
                            }

                    });
                    }
                catch (Exception ex)
                    {
                    // Opens in append mode, so failures accumulate in the log; the rolled-back
                    // conversion is not retried here.
                    using (StreamWriter w = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
                        {
                        w.Write("Error in Ancestry convert tree dates " + ex.Message + ex.InnerException + " - " + ex.StackTrace);
                        }
                    }
                }
            }

        }
    }
