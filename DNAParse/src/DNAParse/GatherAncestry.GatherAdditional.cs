/*
 * Runs the optional ethnicity, ICW and tree gathers for one test/match pair. Each runs only when
 * its Run flag is on and eh reports the data is needed. Failures are appended to AncestryError.txt
 * in ExportDir instead of being rethrown.
 */
using System;
using System.Threading.Tasks;
using System.IO;

namespace DNAParse
{
	public partial class GatherAncestry : GatherBase
	{
		/// <summary>
		/// Has no await, so the whole gather runs synchronously on the caller's thread and any
		/// exception is written to AncestryError.txt inside GatherAdditional.
		/// </summary>
		public async Task GatherAdditionalAsync(string testGuid, string matchGuid)
		{
			GatherAdditional(testGuid, matchGuid);
		}

		public void GatherAdditional(string testGuid, string matchGuid)
		{
			try
			{
				// The && short-circuits, so eh is not queried for disabled steps. An exception
				// here skips the later ICW and tree gathers.
				if (RunEthnicity && eh.AncestryNeedEthnicity(matchGuid)) GatherEthnicity(testGuid, matchGuid);
				if (RunICW && eh.AncestryNeedICW(testGuid, matchGuid)) GatherICW(testGuid, matchGuid);
				if (RunTree && eh.AncestryNeedTree(matchGuid)) GatherTree(testGuid, matchGuid);
			}
			catch (Exception ex)
			{
				// The true argument opens the file in append mode, so earlier error entries are
				// kept.
				using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
				{
					sw.WriteLine("Error Gathering Ancestry Additional / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
				}
			}
		}

		/// <summary>
		/// Like GatherAdditionalAsync, this has no await and runs synchronously, logging only
		/// ethnicity failures.
		/// </summary>
		async Task GatherEthnicityAsync(string testGuid, string matchGuid)
		{
			try
			{
				GatherEthnicity(testGuid, matchGuid);
			}
			catch (Exception ex)
			{
				using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
				{
					sw.WriteLine("Error Gathering Ancestry Ethnicity / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
				}
			}
		}
  }
}
