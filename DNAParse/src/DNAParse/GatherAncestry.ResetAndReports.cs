/*
 * Clears stored Ancestry data for a kit and exports that data to CSV reports. Reset picks one
 * clear routine on eh by name. RunReports builds one SQL condition with inRange and shares a
 * single argument array across the exports. It writes the match report first, then the optional
 * ICW and tree reports, into ExportDir. A local step function checks for cancellation and reports
 * progress before each export, and eh.ResetDB is called before each clear and before every export
 * after the first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DatabaseCore;

namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
        /// <summary>
        /// Clears one kind of gathered data of the kit ("ICW", "Tree" or "Ethnicity"), so the next
        /// gather fetches it again. An unknown clearType clears nothing, and any failure is
        /// swallowed.
        /// </summary>
        public void Reset(string guid, string clearType)
        {
            try
            {
                // ResetDB runs before the switch, so it happens even when clearType matches no
                // case.
                eh.ResetDB();
                switch (clearType)
                {
                    case "ICW":
                        eh.AncestryClearICW(guid);
                        break;
                    case "Tree":
                        eh.AncestryClearTrees(guid);
                        break;
                    case "Ethnicity":
                        eh.AncestryClearEthnicity(guid);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes m_&lt;name&gt;.csv (matches with their ethnicity), then icw_&lt;name&gt;.csv when
        /// RunICW and a_&lt;name&gt;.csv (tree people) when RunTree, for the kit's matches from mincM
        /// to maxcM. A filter (a group or tag name; empty or "all" for every match) limits the
        /// matches. Errors are appended to AncestryError.txt and rethrown.
        /// </summary>
        public void RunReports(string guid, CancellationToken token, IProgress<ProgressClass> progressReport, string fileName, float mincM, float maxcM, string filter = null)
        {
            // A null fileName falls back to guid, and spaces and the characters < > : " / \ | ? *
            // become underscores, so "My Kit/2" gives "My_Kit_2.csv".
            fileName = Regex.Replace(fileName ?? guid, "[ <>:\"/\\\\|?*]", "_") + ".csv";
            // Null and "all" become the empty string, which makes the "? = ''" test in inRange
            // true for every row.
            string f = filter == null || filter.Equals("all") ? "" : filter;
            // One match of the kit in range and filter; ICW rows need both ends to pass it.
            string inRange(string a) => " " + a + ".testGuid = ? and " + a + ".sharedCentimorgans >= ? and " + a + ".sharedCentimorgans <= ?" +
                " and (? = '' or " + a + ".groupName = ? or exists (select 1 from DNA_Tag t where t.company = 'ANCESTRY' and t.testguid = " + a + ".testGuid and t.matchguid = " + a + ".matchGuid and t.name = ?)) ";
            // The order follows the placeholders of inRange: kit, lower cM and upper cM, then the
            // filter three times, for the empty test, the group name and the tag name.
            object[] args = { guid, mincM, maxcM, f, f, f };
            // The match report always runs, plus one report per enabled option, so with both
            // options tot is 3.
            int tot = 1 + (RunICW ? 1 : 0) + (RunTree ? 1 : 0);
            int i = 0;
            void step(string message)
            {
                // Cancellation is checked only here, between exports, and the
                // OperationCanceledException is caught silently below, so files already written
                // stay in place.
                token.ThrowIfCancellationRequested();
                // Percent uses i before it is incremented: with tot 3 the steps report 0, 33.3 and
                // 66.7, and the final step reports 100.
                progressReport.Report(new ProgressClass() { percent = 100f * i / tot, message = message, cnt = i++, tot = tot });
            }
            try
            {
                step("Matches");
                eh.exportToCSVfile<AncestryMatch>(Path.Combine(ExportDir, "m_" + fileName),
                    "select mg.testGuid as testid, mg.matchGuid as matchid, mg.matchTestDisplayName as name, mg.matchTestAdminDisplayName as admin, mg.matchTreeNodeCount as people" +
                    ", mg.groupName as range, mg.confidence as confidence, printf('%.1f', mg.sharedCentimorgans) as sharedCM, mg.sharedSegment as sharedSegments, mg.starred as starred, mg.viewed as viewed" +
                    ", mg.matchTreeIsPrivate as pprivate, mg.note as note, mg.userPhoto as imageurl, mg.matchTreeId as treeurl, mg.created_date as scanned" +
                    ", e.ethnicregions as ethnicregions, e.ethnictraceregions as ethnictraceregions" +
                    ", 'https://www.ancestry.com/discoveryui-matches/compare/' || mg.testGuid || '/with/' || mg.matchGuid as matchurl" +
                    " from Ancestry_matchGroups mg left join Ancestry_matchEthnicity e on e.matchGuid = mg.matchGuid" +
                    " where" + inRange("mg") + "order by mg.sharedCentimorgans desc", args);
                if (RunICW)
                {
                    eh.ResetDB();
                    step("ICW");
                    // inRange appears twice, once for the match and once for the shared match, so
                    // args is repeated to fill twelve placeholders.
                    eh.exportToCSVfile<AncestryICW>(Path.Combine(ExportDir, "icw_" + fileName),
                        "select i.matchid as matchid, m1.matchTestDisplayName as matchname, m1.matchTestAdminDisplayName as matchadmin" +
                        ", i.icwid as icwid, m2.matchTestDisplayName as icwname, m2.matchTestAdminDisplayName as icwadmin, 'Ancestry' as Source" +
                        " from Ancestry_ICW i join Ancestry_matchGroups m1 on m1.matchGuid = i.matchid join Ancestry_matchGroups m2 on m2.matchGuid = i.icwid" +
                        " where" + inRange("m1") + "and" + inRange("m2") + "order by m1.sharedCentimorgans desc, m2.sharedCentimorgans desc", args.Concat(args).ToArray());
                }
                if (RunTree)
                {
                    eh.ResetDB();
                    step("Tree");
                    // Tree rows are ordered by relid cast to integer, so "10" sorts after "9"
                    // rather than before it.
                    eh.exportToCSVfile<AncestryTree>(Path.Combine(ExportDir, "a_" + fileName),
                        "select mg.testGuid as testid, t.matchid as matchid, mg.matchTestDisplayName as name, mg.matchTestAdminDisplayName as admin, t.surname as surname, t.given as given" +
                        ", t.birthdate as birthdate, t.deathdate as deathdate, t.birthplace as birthplace, t.deathplace as deathplace, t.relid as relid, 'Ancestry' as source" +
                        ", t.personId as personid, t.fatherId as fatherid, t.motherId as motherid, t.matchid as matchguid" +
                        " from Ancestry_matchGroups mg join Ancestry_matchTrees t on t.matchid = mg.matchGuid" +
                        " where" + inRange("mg") + "order by mg.sharedCentimorgans desc, cast(t.relid as integer)", args);
                }
                eh.ResetDB();
                step("Completed All Reports");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The true argument opens the file for appending, so errors from earlier runs are
                // kept.
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                {
                    sw.WriteLine("Error Running Ancestry Reports / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                }
                // A bare throw passes the original exception and its stack trace on to the caller
                // after logging.
                throw;
            }
        }
    }
}
