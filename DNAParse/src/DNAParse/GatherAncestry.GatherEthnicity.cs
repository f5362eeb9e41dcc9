/*
 * Fetches the ethnicity comparison between a test kit and a match kit, retrying with growing
 * random pauses. It then sorts each compared region's resource ID into a main or trace list by the
 * match's percentage. Both lists are stored as comma-separated strings in one
 * Ancestry_matchEthnicity record through WithDbMutex. A failure on one comparison is logged to
 * AncestryError.txt and skipped, while other errors are swallowed.
 */
using System;
using System.IO;

namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
        public void GatherEthnicity(string testGuid, string matchGuid)
        {
            dynamic resp;
            // r counts attempts and scales the pause: for r = 1, 2, 3 the sleep is 50–80 s,
            // 100–160 s, 150–240 s, and the loop stops after the third failure, which still sleeps
            // before exiting.
            int r = 1;
            do
            {
                string data = string.Empty;

                try
                {
                    data = doRequest(AncestryResource.A2Ethnicity.Replace("TESTKITGUID", testGuid).Replace("MATCHKITGUID", matchGuid), true);
                    resp = Newtonsoft.Json.JsonConvert.DeserializeObject(data);
                }
                catch (Exception)
                {
                    // A failed request or unparsable body is treated like an empty response so the
                    // retry covers it.
                    resp = null;
                }

                if (resp == null)
                    System.Threading.Thread.Sleep(rdm.Next(50000 * r, 80000 * r));
            }
            while (resp == null && r++ < 3);

            if (resp == null)
                return;

            string ed1 = string.Empty;
            string ed2 = string.Empty;
            try
            {
                foreach (var comparison in resp.comparisons)
                {
                    try
                    {
                        if (comparison.rightList != null)
                        {
                            // Only the first rightList entry is read, as the match's share of this
                            // region.
                            var faceMatch = comparison.rightList[0];
                            // A share under 10 percent, such as 4.5, goes to the trace list; 10 or
                            // more goes to the main list.
                            if (faceMatch.percent < 10d)
                            {
                                if (ed2.Length == 0)
                                    ed2 += comparison.resourceId;
                                else
                                    ed2 += "," + comparison.resourceId;
                            }
                            else
                            {
                                if (ed1.Length == 0)
                                    ed1 += comparison.resourceId;
                                else
                                    ed1 += "," + comparison.resourceId;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        using (StreamWriter file = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                        {
                            file.WriteLine("Error Gathering Ancestry Ethnicity / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                        }
                    }
                }
                // Nothing is stored when neither list received an ID.
                if (ed1.Length > 0 || ed2.Length > 0)
                {
                    DatabaseCore.Ancestry_matchEthnicity ae = new DatabaseCore.Ancestry_matchEthnicity();
                    ae.matchGuid = matchGuid;
                    ae.ethnicregions = ed1;
                    ae.ethnictraceregions = ed2;
                    ae.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                    WithDbMutex(() => eh.AddAncestryEthnicity(ae));
                }
            }
            catch { }
        }
    }
}
