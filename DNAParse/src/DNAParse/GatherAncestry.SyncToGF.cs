using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DatabaseCore;
using ElvoNo.CLM3D;

namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
        /// <summary>
        /// Uploads the kit's matches from mincM to maxcM that are not yet synced, then (with
        /// includeICW) its unsynced shared-match rows, into one upload of the maker's service, 200
        /// rows per call; each batch is marked synced once its call returns.
        /// </summary>
        public void SyncToGF(string guid, string GFToken, CancellationToken token, IProgress<ProgressClass> progressReport, float mincM, float maxcM, bool includeICW)
        {
            eh.ResetDB();
            string tree = GFDirect.BeginSynctoGF(GFToken, "AlnoTro Ancestry", guid);

            List<Ancestry_matchGroups> matches = eh.getAncestryMatchDataForGuid(guid).Where(m => m.sharedCentimorgans >= mincM && m.sharedCentimorgans <= maxcM).ToList();
            SyncPages(GFToken, tree, token, progressReport, " Match Pages ", matches, m => eh.AncestryMatchGF_Sync(m.Id));
            if (includeICW)
                SyncPages(GFToken, tree, token, progressReport, " ICW Pages ", eh.getAncestryICWDataForGuid(guid), i => eh.AncestryICWGF_Sync(i.Id));

            GFDirect.EndSynctoGF(GFToken, tree);
            progressReport.Report(new ProgressClass() { percent = 100f, message = " Sync Complete ", cnt = 1, tot = 1 });
        }

        void SyncPages<T>(string GFToken, string tree, CancellationToken token, IProgress<ProgressClass> progressReport, string message, List<T> rows, Action<T> markSynced)
        {
            int pages = (int)Math.Ceiling(rows.Count / 200d);
            for (int p = 0; p < pages; p++)
            {
                token.ThrowIfCancellationRequested();
                List<T> batch = rows.Skip(p * 200).Take(200).ToList();
                GFDirect.SyncToGF(GFToken, tree, batch.Cast<object>().ToList());
                batch.ForEach(markSynced);
                progressReport.Report(new ProgressClass() { percent = 100f * p / pages, message = message, cnt = p + 1, tot = pages });
            }
        }
    }
}
