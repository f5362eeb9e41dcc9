/*
 * Downloads a kit's DNA matches from Ancestry page by page and stores each one whose shared
 * centimorgans fall within mincM and maxcM, with its tree details and tags, through eh. A count
 * request sets how many pages to plan for, and a fallback is used if that request fails. Each
 * page's match list gives the guids for a second request that fetches tree data for the same
 * matches. The loop ends when a page comes back empty, when the server reports no more matches, or
 * when a match falls below mincM. GatherMatchesStart runs first, and GatherMatchesEnd and
 * eh.EndTransaction run last.
 */
using CsvHelper;
using CsvHelper.Configuration;
using DatabaseCore;
using DNAParse;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace DNAParse {
    public partial class GatherAncestry : GatherBase {

        /// <summary>
        /// Collects one page of up to 100 matches per pass, requesting page N with the bookmark
        /// returned by page N-1, so pages must run in order. Each page needs two successful
        /// responses, the match list and the tree list. The returned task ends when the gather
        /// has ended and holds any exception it rethrows.
        /// </summary>
        public async Task GatherMatches(string guid
          , CancellationToken token
          , IProgress<ProgressClass> progressReport
          ) {
      // initial check because this seems to fail once in a while
      eh.ResetDB();
            GatherMatchesStart(guid, token, progressReport);

            // gmPHtml and gmMHtml start from the same template; only gmMHtml gets PAGENUM filled
            // in inside the page loop.
            string gmPHtml = AncestryResource.A2Matches.Replace("TESTKITGUID", guid);
            string gmMHtml = AncestryResource.A2Matches.Replace("TESTKITGUID", guid);
            string gmtHtml = AncestryResource.A2TreeList.Replace("TESTKITGUID", guid);
            JObject jMatch = null;

            dynamic match = null;
            int cntTry = 1;
            int maxPage = 1;
            int cntMatch = 0;
            // Holds the last parsed shared cM and survives each page, so the check after a page
            // can stop the whole gather once it has seen a match below mincM.
            float cM = 0;
            // Only the progress total; it is replaced by the real count when the count request
            // succeeds.
            int cntAll = 50000;
            bool unknownSize = false;

            // just do some initial requests so the buckets are reasonable
            try {
                // Warm-up request whose result is discarded and whose errors are ignored.
                string req = doRequest(gmPHtml, true);
            } catch {
            }

            try {
                // TESTGROUPS is emptied so the count covers all matches, read from the "all"
                // field.
                string response = doRequest(AncestryResource.A2Counts.Replace("TESTKITGUID", guid).Replace("TESTGROUPS", ""), true);
                jMatch = JObject.Parse(response);
            } catch (Exception ex) {
                jMatch = null;
            }

            // Without a count, up to 500 pages are planned and unknownSize lets the planned page
            // count grow the progress total later.
            if (jMatch == null) {
                maxPage = 500;
                cntAll = 50000;
                unknownSize = true;
            } else {
                // Integer division plus one page, e.g. all = 250 gives 250/100 + 1 = 3 pages. An
                // exact multiple such as 300 plans 4, and the extra page ends the loop when it
                // comes back empty.
                maxPage = jMatch["all"].ToObject<int>() / 100 + 1;
                cntAll = jMatch["all"].ToObject<int>();
                unknownSize = false;
            }

            string bookmark = string.Empty;

            try {

                for (int pageNum = 1; pageNum <= maxPage; pageNum++) {
                    jMatch = null;
                    cntTry = 1;

                    do {
                        try {
                            // The bookmark from the previous page is appended right after the page
                            // number, so page 1 is requested without one.
                            string response = doRequest(gmMHtml.Replace("PAGENUM", pageNum.ToString() + bookmark), true);
                            jMatch = JObject.Parse(response);
                            match = JsonConvert.DeserializeObject(response);
                        } catch (Exception ex) {
                            jMatch = null;
                        }

                        // The wait grows with the attempt number, e.g. the third attempt sleeps
                        // between 15000 and 30000 ms, passing those bounds to rdm.Next.
                        if (jMatch == null) System.Threading.Thread.Sleep(rdm.Next(5000 * cntTry, 10000 * cntTry));
                    } while (jMatch == null && cntTry++ < 15);

                    // This exception reaches the outer catch, which logs it to AncestryError.txt
                    // and rethrows it.
                    if (cntTry >= 15) throw new Exception("Couldnt Parse data on page " + pageNum.ToString() + this.ToString());

                    // Double quotes become %22, and line breaks and spaces are stripped so the
                    // JSON can be sent as a query value.
                    bookmark = "&bookmarkdata=" + jMatch["bookmarkData"].ToString().Replace("\"", "%22").Replace("\r", "").Replace("\n", "").Replace(" ", "");

                    string ids = string.Empty;

                    // Builds a comma-separated list of quoted match guids across all groups, in
                    // page order, for the tree request.
                    foreach (var group in match.matchGroups) {
                        foreach (var m in group.matches) {
                            ids += ",\"" + m.testGuid + "\"";
                        }
                    }

                    // A page with no matches ends the gather even if maxPage has not been reached.
                    if (ids.Length == 0) {
                        break;
                    }
                    // Drops the leading comma added before the first guid.
                    ids = ids.Substring(1);

                    JObject jtMatch = null;

                    cntTry = 1;

                    dynamic tree = null;
                    do {
                        try {
                            // DGIDS receives the id list, so the tree response covers the same
                            // matches as this page.
                            string response = doRequest(gmtHtml.Replace("DGIDS", ids), true);
                            tree = JsonConvert.DeserializeObject(response);
                        } catch (Exception ex) {
                            tree = null;
                        }
                        if (tree == null)
                            System.Threading.Thread.Sleep(rdm.Next(5000 * cntTry, 10000 * cntTry));

                    } while (tree == null && cntTry++ < 15);
                    // Same retry limit as the match request; the page fails as a whole if the
                    // trees never parse.
                    if (cntTry >= 15) throw new Exception("Couldnt Parse trees on page " + pageNum.ToString() + this.ToString());

                    // Running index over every match on the page, across groups, used to pick the
                    // tree entry at the same position.
                    int posMatch = -1;
                    foreach (var mg in match.matchGroups) {
                        List<object> mgm = mg.matches.ToObject<List<object>>();
                        foreach (var m in mg.matches) {
                            try {
                                cM = float.Parse(m.relationship.sharedCentimorgans.ToString());
                                posMatch++;
                                // Progress counts every match seen, including ones later skipped
                                // by the cM limits.
                                UpdateProgress(token, progressReport, ++cntMatch, cntAll, "Gathering Matches currently at " + cM.ToString("N1") + "cM ");

                                // This break leaves only the current group's loop. The check after
                                // the page then ends the page loop as well.
                                if (cM < mincM) {
                                    break;
                                }
                                // Matches above maxcM are counted but not stored.
                                if (cM > maxcM) {
                                    continue;
                                }

                                Ancestry_matchGroups dbItme = new Ancestry_matchGroups();

                                dbItme.testGuid = guid;

                                dbItme.matchGuid = m.testGuid.ToString();

                                // Newlines are stored as a literal backslash-n, carriage returns
                                // are dropped and double quotes are removed; note and the admin
                                // name get the same treatment.
                                dbItme.matchTestDisplayName = m.displayName.ToString().Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");
                                dbItme.matchTestAdminDisplayName = m.adminDisplayName.ToString().Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");
                                // Optional fields are each wrapped in their own try so a missing
                                // value leaves that field unset instead of dropping the match.
                                try {
                                    dbItme.groupName = mg.name.key.ToString();
                                } catch {
                                }
                                dbItme.confidence = float.Parse(m.relationship.confidence.ToString());
                                dbItme.sharedCentimorgans = cM;


                                try {
                                    dbItme.sharedSegment = int.Parse(m.relationship.sharedSegments.ToString());
                                } catch {
                                }

                                dbItme.starred = m.starred.ToString();
                                dbItme.viewed = m.viewed.ToString();

                                if (m.note != null) {
                                    dbItme.note = m.note.ToString().Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");
                                } else
                                    dbItme.note = "";


                                if (m.userPhoto != null) {
                                    dbItme.userPhoto = m.userPhoto.ToString();
                                } else
                                    dbItme.userPhoto = "";

                                try {
                                    dbItme.matchTestAdminUcdmId = m.userId;
                                } catch {

                                }

                                // Any failure reading this match's tree entry leaves all tree
                                // fields at whatever was set before the failure.
                                try {
                                    if (tree[posMatch].privateTree != null)
                                        dbItme.matchTreeIsPrivate = tree[posMatch].privateTree.ToString();
                                    else
                                        dbItme.matchTreeIsPrivate = "";

                                    try {
                                        if (tree[posMatch].testGuid != null && tree[posMatch].testGuid.ToString().Length > 1) {
                                            dbItme.matchTreeId = "https://www.ancestry.com/family-tree/tree/" + tree[posMatch].testGuid;
                                        } else
                                            dbItme.matchTreeId = "";
                                    } catch {
                                    }

                                    try {
                                        // When treeId is present it replaces the link built from
                                        // testGuid. When it is absent the link is cleared, even if
                                        // testGuid supplied one.
                                        if (tree[posMatch].treeId != null && tree[posMatch].treeId.ToString().Length > 1) {
                                            dbItme.matchTreeId = "https://www.ancestry.com/family-tree/tree/" + tree[posMatch].treeId;
                                            dbItme.treeId = tree[posMatch].treeId;
                                        } else
                                            dbItme.matchTreeId = "";
                                    } catch {
                                    }

                                    if (tree[posMatch].treeSize != null) {
                                        dbItme.matchTreeNodeCount = tree[posMatch].treeSize;
                                    }
                                } catch (Exception ex) {
                                }
                                try {
                                    // A side counts as true if either of its two flags is set. If
                                    // a flag cannot be cast to bool, both sides stay at their
                                    // defaults.
                                    if ((bool)m.paternal || (bool)m.fathersSide)
                                        dbItme.paternal = true;
                                    else
                                        dbItme.paternal = false;

                                    if ((bool)m.maternal || (bool)m.mothersSide)
                                        dbItme.maternal = true;
                                    else
                                        dbItme.maternal = false;

                                } catch {
                                }

                                if (m.parentalMatch != null) {
                                    if (m.parentalMatch.autoCluster != null)
                                        dbItme.parentCluster = m.parentalMatch.autoCluster;
                                }

                                dbItme.created_date = m.createdDate;

                                try {
                                    var tags = m.tags;
                                    foreach (var t in tags) {
                                        string tx = t.ToString();
                                        // Only tags found in Tags are stored, under the mapped
                                        // name that TryGetValue writes back into tx; unknown tags
                                        // are skipped.
                                        if (Tags.TryGetValue(tx, out tx)) {
                                            DNA_Tag dt = new DNA_Tag();
                                            dt.name = tx;
                                            dt.matchguid = dbItme.matchGuid;
                                            dt.testguid = dbItme.testGuid;
                                            dt.company = Company;
                                            dt.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                                            eh.Add_DNATag(dt);
                                        }
                                    }
                                } catch (Exception ex) {
                                }


                                // The mutex serialises database writes with other users of
                                // dbMutex.
                                WithDbMutex(() => eh.AddGroupItem(dbItme));

                                // Runs for each stored match after its row is added, and not for
                                // matches skipped by the cM limits.
                                GatherAdditional(guid, m.testGuid.ToString());
                            } catch (OperationCanceledException ex) {
                                // Cancellation ends the method here; the finally block still runs,
                                // but the ResetDB call after it is skipped.
                                return;
                            } catch (Exception ex) {
                            }
                        }
                    }

                    // The server's "false" flag ends the loop after this page.
                    if (match.bookmarkData.moreMatchesAvailable.ToString().ToLower().Equals("false"))
                        maxPage = pageNum;

                    // If the last planned page still reports more matches, 100 pages are added.
                    // With an unknown size the progress total follows, e.g. 500 pages grow to 600
                    // and cntAll becomes 60000.
                    if (pageNum == maxPage && match.bookmarkData.moreMatchesAvailable.ToString().ToLower().Equals("true")) {

                        maxPage += 100;
                        if(unknownSize)
                        cntAll = maxPage * 100;
                    }
                    if (cM < mincM) {
                        break;
                    }

                    tree = null;
                    jtMatch = null;
                }
            } catch (OperationCanceledException oex) {
            } catch (Exception ex) {
                // Errors are appended to AncestryError.txt in ExportDir before being rethrown to
                // the caller.
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, @"AncestryError.txt"), true)) {
                    sw.WriteLine("Error Gathering Ancestry Matches / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                }
                throw ex;
            } finally {
                // Runs on success, error and cancellation; failures from EndTransaction are
                // swallowed so they cannot hide the original exception.
                GatherMatchesEnd();
                try {
                    eh.EndTransaction();
                } catch {

                }
            }

      // Sometimes this gets broken for some reason
      eh.ResetDB();
        }

        }
}
