/*
 * Downloads a tester's Family Finder match list page by page from a JSON endpoint and stores each
 * match through dbAdmin. It then runs the chromosome and in-common-with gathering steps and writes
 * the results as CSV files in ExportDir. GatherMatches drives the whole sequence in order: match
 * pages, a matches CSV, GatherMatchesChromo, a chromosome CSV, GatherICW, and finally an ICW CSV
 * written after the main try block. The field m_resultId1, set from the stored matches, filters
 * every export query, and SqlLiteral quotes it and the other text spliced into that SQL.
 */
using System;

namespace DNAParse
{
	public partial class FTDNAParse
	{
		public void GatherMatches(System.Threading.CancellationToken token, IProgress<DatabaseCore.ProgressClass> progressReport)
		{
			doCancel = true;
			dbAdmin.ResetDB();
			var rand = new Random();
			var match = DNAParse.FTDNAResource.Match;
			try
			{

				// nPage is the 1-based page asked for, nc the number of matches covered by the
				// pages already fetched, and ncount the total the server reports.
				int nPage = 1;
				int nc = 0;
				int ncount = 0;
				do
				{
					string sr = null;
					int i = 0;
					// Retry loop: the condition compares i before incrementing it, so a request
					// that keeps failing is tried six times (checks at i = 0..5) with a 5 to 10
					// second pause after each failure, and i ends at 6.
					do
					{
						try
						{
							// The Match template has its DGEKIT, DGPAGE and DGSIZE placeholders
							// filled in; the page size of 1500 must match the step added to nc
							// below.
							sr = doRequest(match.Replace("DGEKIT", ekit).Replace("DGPAGE", nPage.ToString()).Replace("DGSIZE", "1500"), true);
						}
						catch
						{
							sr = null;
						}
						// A sign-in page in the response is treated as a lost login; the exception
						// skips the retries and lands in the general catch at the end of the outer
						// try.
						if (sr != null && sr.Contains("Family Tree DNA - Sign In"))
							throw new Exception("Please login again");
						if (sr == null)
							System.Threading.Thread.Sleep(rand.Next(5000, 10000));
					}
					while (i++ < 5 && sr == null);

					// Only reached with sr still null after every attempt.
					if (i >= 5 && sr == null)
						throw new Exception("Error gathering Match");

					dynamic jObject = Newtonsoft.Json.JsonConvert.DeserializeObject(sr);
					var data = jObject.data;
					// The total is read again from every page, and the outer loop's end test uses
					// the latest value.
					ncount = jObject.count;
					// This return leaves the method at once, skipping the exports below and
					// leaving doCancel set.
					if (ncount == 0)
					{
						FinishProgress(progressReport, "FTDNA Family Finder Results are not available yet.");
						System.Threading.Thread.Sleep(20000);
						return;
					}

					int nParsed = 0;
					foreach (var xItm in data)
					{
						// Progress counts matches across pages: the third item of page 2 reports
						// 1500 + 2 of ncount.
						UpdateProgress(token, progressReport, nc + nParsed++, ncount, "Gathering Matches");
						// Overwritten by every item, so the export queries filter on the resultId1
						// of the last match stored.
						m_resultId1 = (xItm.resultId1 + "");
						// Appending "" turns the dynamic JSON value into text; the numeric fields
						// below are read the same way.
						string resultId1 = xItm.resultId1 + "";
						string resultId2 = xItm.resultId2 + "";
						string name = xItm.name;
						string matchPersonName = xItm.matchPersonName;
						string prefix = xItm.prefix;
						string firstName = xItm.firstName;
						string middleName = xItm.middleName;
						string lastName = xItm.lastName;
						string suffix = xItm.suffix;
						string email = xItm.email;
						bool hasFamilyTree = xItm.hasFamilyTree;
						bool thirdParty = xItm.thirdParty;
						// A failed read of noteValue leaves the note empty rather than aborting
						// the match.
						string note = string.Empty;
						try
						{
							note = xItm.noteValue;
						}
						catch
						{
						}
						bool female = xItm.female;
						string contactId = xItm.contactId + "";
						string resultGuid = xItm.resultGUID;
						string kitNum = xItm.kitNum;
						string kitEncrypted = xItm.kitEncrypted;
						string aboutMe = xItm.aboutMe;
						string paternalAncestorName = xItm.paternalAncestorName;
						string maternalAncestorName = xItm.maternalAncestorName;
						string rbDate = xItm.rbDate;
						string relationship = xItm.relationship + "";
						string relationshipRange = xItm.relationshipRange;
						string suggestedRelationship = xItm.suggestedRelationship;
						string relationshipName = xItm.relationshipName;
						string totalCM = xItm.totalCM + "";
						string userSurnames = xItm.userSurnames;
						string longestCentimorgans = xItm.longestCentimorgans + "";
						string ydnaMarkers = xItm.ydnaMarkers;
						string mtDNAMarkers = xItm.mtDNAMarkers;
						string yHaplo = xItm.yHaplo;
						string mtHaplo = xItm.mtHaplo;
						// Neither flag is read from the JSON, so both are always stored as
						// "false".
						var isxMatch = false;
						var ffBack = false;
						string bucketType = xItm.bucketType + "";
						string rownum = xItm.rownum + "";
						string familyTreeUrl = xItm.familyTreeUrl;

						var match_item = new DatabaseCore.FTDNA_Matches();
						match_item.resultId1 = resultId1;
						match_item.resultId2 = resultId2;

						// Missing text fields are stored as empty strings, and the booleans are
						// stored as the strings "true" and "false".
						match_item.Name = (name == null) ? "" : name;
						match_item.MatchPersonName = (matchPersonName == null) ? "" : matchPersonName;
						match_item.Prefix = (prefix == null) ? "" : prefix;
						match_item.FirstName = (firstName == null) ? "" : firstName;
						match_item.MiddleName = (middleName == null) ? "" : middleName;
						match_item.LastName = (lastName == null) ? "" : lastName;
						match_item.Suffix = (suffix == null) ? "" : suffix;
						match_item.Email = (email == null) ? "" : email;
						match_item.HasFamilyTree = (hasFamilyTree) ? "true" : "false";
						match_item.ThirdParty = (thirdParty) ? "true" : "false";
						match_item.Note = (note == null) ? "" : note;
						match_item.Female = (female) ? "true" : "false";
						match_item.contactId = contactId;
						match_item.ResultGUID = (resultGuid == null) ? "" : resultGuid;
						match_item.KitNum = (kitNum == null) ? "" : kitNum;
						match_item.kitEncrypted = (kitEncrypted == null) ? "" : kitEncrypted;
						match_item.AboutMe = (aboutMe == null) ? "" : aboutMe;
						match_item.PaternalAncestorName = (paternalAncestorName == null) ? "" : paternalAncestorName;
						match_item.MaternalAncestorName = (maternalAncestorName == null) ? "" : maternalAncestorName;
						match_item.strRbdate = (rbDate == null) ? "" : rbDate;
						match_item.Relationship = relationship;
						match_item.strRelationshipRange = (relationshipRange == null) ? "" : relationshipRange;
						match_item.strSuggestedRelationship = (suggestedRelationship == null) ? "" : suggestedRelationship;
						match_item.strRelationshipName = (relationshipName == null) ? "" : relationshipName;
						match_item.totalCM = (totalCM);
						// float.Parse follows the current culture; if parsing fails, totalCMf
						// keeps whatever value it already had.
						try { match_item.totalCMf = float.Parse(totalCM); } catch { }
						match_item.userSurnames = (userSurnames == null) ? "" : userSurnames;
						match_item.longestCentimorgans = (longestCentimorgans);
						match_item.ydnaMarkers = (ydnaMarkers == null) ? "" : ydnaMarkers;
						match_item.mtDNAMarkers = (mtDNAMarkers == null) ? "" : mtDNAMarkers;
						match_item.yHaplo = (yHaplo == null) ? "" : yHaplo;
						match_item.mtHaplo = (mtHaplo == null) ? "" : mtHaplo;
						match_item.isxMatch = (isxMatch) ? "true" : "false";
						match_item.ffBack = (ffBack) ? "true" : "false";
						match_item.bucketType = (bucketType);
						match_item.nRownum = (rownum);
						// The relative tree link is stored as an absolute address by prefixing
						// siteAddress, and only when a link is present.
						match_item.familyTreeUrl = (familyTreeUrl == null) ? "" : siteAddress + familyTreeUrl;
						match_item.created_date = DateTime.Now.ToString("yyyy-MM-dd");

						try
						{
							// Any failure to store a match is rethrown and ends the run through
							// the outer general catch.
							dbAdmin.AddFTDNA_matchitem(match_item);
						}
						catch (Exception ex)
						{
							throw ex;
						}
					}
					// Example: with ncount 3200, pages 1, 2 and 3 are fetched (nc 0, 1500, 3000),
					// and the loop stops once nc reaches 4500.
					nc += 1500;
					nPage++;
				} while (nc < ncount);
				FinishProgress(progressReport, "Finished Gathering Matches");
				dbAdmin.ResetDB();
				try
				{
					// Collapses repeated spaces in names and keeps the date text before its first
					// space. Shared cM and longest block come from the summed and maximum segments
					// of at least MinCM when segments exist, and otherwise from the stored totals
					// with commas turned into periods. Export failures are swallowed.
					dbAdmin.exportToCSVfile<FTDNAMatch>(System.IO.Path.Combine(ExportDir, m_kitNumber + "_Family_Finder_Matches.csv"), "select replace(replace(Name,'   ',' '),'  ',' ') as \"Full_Name\", substr(strrbdate,1,instr(strrbdate,\" \")-1) as \"Match_Date\", strRELATIONSHIPRANGE as \"Relationship_Range\",strSUGGESTEDRELATIONSHIP as \"Suggested_Relationship\", ifnull(fc.totalcm,replace(fm.totalcm,\",\",\".\")) as \"Shared_cM\", ifnull(fc.maxcm,replace(longestcentimorgans,\",\",\".\")) as \"Longest_Block\", RELATIONSHIP as \"Known_Relationship\", EMAIL as \"Email\", userSURNAMES as \"Ancestral\", yHAPLO as \"YDNA_Haplogroup\",  MtHAPLO as \"mtDNA_Haplogroup\", fm.RESULTID2 as \"ResultID2\", NOTE as \"Notes\", name as \"Name\" from ftdna_matches fm LEFT JOIN (select resultid1, resultid2, sum(cast(fc.cm as double)) as totalCM, max(cast(fc.cm as double)) as maxCM, sum(snps) as totalSNPS from FTDNA_Chromo fc where cast(fc.cm as double) >= " + MinCM.ToString() + " group by resultid1, resultid2) fc on fc.resultid1 = fm.resultid1 and fc.resultid2=fm.resultid2 where fm.resultid1=" + SqlLiteral(m_resultId1));
				}
				catch
				{
				}
				dbAdmin.ResetDB();
				// Segment gathering runs only after the matches are stored, because the segment
				// queries join on the stored resultid pairs.
				GatherMatchesChromo(token, progressReport);
				try
				{
					UpdateProgress(token, progressReport, 1, 3, "Writing Chromosome Files");
					// The INNER JOIN lists only matches with stored segments, one row per segment,
					// each row labelled with the quoted m_profileName.
					dbAdmin.exportToCSVfile<FTDNAChromo>(System.IO.Path.Combine(ExportDir, m_kitNumber + "_ChromosomeBrowser.csv"), "select " + SqlLiteral(m_profileName) + " as \"Profile_Name\", replace(replace(fm.Name,'   ',' '),'  ',' ') as \"Full_Name\", CHROMOSOME as \"Chromosome\", p1 as \"Start\", p2 as \"End\", replace(cm,\",\",\".\") as \"cM\", snps as \"SNPS\", fm.resultid2 as \"KitID\" from ftdna_matches fm INNER JOIN ftdna_chromo fc on fc.resultid2=fm.resultid2 and fc.resultid1=fm.resultid1 where fm.resultid1=" + SqlLiteral(m_resultId1));
				}
				catch
				{
				}
				FinishProgress(progressReport, "Finished Gathering Matches / Chromosomes");
				dbAdmin.ResetDB();
				GatherICW(token, progressReport);
				FinishProgress(progressReport, "Finished Gathering Matches / Chromosomes / ICW");
			}

			catch (OperationCanceledException)
			{
				// Cancellation only posts this message; execution then continues below to the ICW
				// export.
				UpdateProgress(token, progressReport, 0, 3, "Cancelling Retrieving FTDNA Data");
			}
			catch (Exception ex)
			{
				// After the message and a 30 second pause, execution falls through to the ICW
				// export as well.
				FinishProgress(progressReport, "Error Gathering Matches - " + ex.Message + " / " + ex.StackTrace);
				System.Threading.Thread.Sleep(30000);
			}
			dbAdmin.ResetDB();
			// Cleared here whether the sequence finished, failed or was cancelled.
			doCancel = false;
			try
			{
				dbAdmin.ResetDB();
				UpdateProgress(token, progressReport, 2, 3, "Writing ICWFiles to " + ExportDir);

				// In Quick mode the LEFT JOIN keeps in-common matches with no segments of at least
				// MinCM, showing 0 cM. Otherwise the INNER JOIN drops them. The segment totals are
				// the tester's with the in-common match.
				if (Quick)
					dbAdmin.exportToCSVfile<FTDNAICW>(System.IO.Path.Combine(ExportDir, m_kitNumber + "_ICW.csv"), "select distinct replace(replace(fm.Name,'   ',' '),'  ',' ') as \"Profile_Name\", replace(replace(fmi.Name,'   ',' '),'  ',' ') as \"Full_Name\", ifnull(fc.totalCM,0) as \"Total_cM\", ifnull(fc.maxCM,0) as \"Max_cM\", fmi.EMAIL as \"EMail\", fm.RESULTID2 as \"Profile_KitID\", fmi.RESULTID2 as \"Match_KitID\" from ftdna_matches fm INNER JOIN ftdna_ICW fi on fm.resultid1=fi.resultid1 and fm.resultid2=fi.resultid2 INNER JOIN ftdna_matches fmi on fmi.resultid1=fm.resultid1 and fmi.resultid2=fi.icw_resultid2 LEFT JOIN (select resultid1, resultid2, sum(cast(fc.cm as double)) as totalCM, max(cast(fc.cm as double)) as maxCM, sum(cast(snps as double)) as totalSNPS from FTDNA_Chromo fc where cast(fc.cm as double) >= " + MinCM.ToString() + " group by resultid1, resultid2) fc on fc.resultid1 = fi.resultid1 and fc.resultid2=fi.icw_resultid2 where fm.resultid1=" + SqlLiteral(m_resultId1));
				else
					dbAdmin.exportToCSVfile<FTDNAICW>(System.IO.Path.Combine(ExportDir, m_kitNumber + "_ICW.csv"), "select distinct replace(replace(fm.Name,'   ',' '),'  ',' ') as \"Profile_Name\", replace(replace(fmi.Name,'   ',' '),'  ',' ') as \"Full_Name\", ifnull(fc.totalCM,0) as \"Total_cM\", ifnull(fc.maxCM,0) as \"Max_cM\", fmi.EMAIL as \"EMail\", fm.RESULTID2 as \"Profile_KitID\", fmi.RESULTID2 as \"Match_KitID\" from ftdna_matches fm INNER JOIN ftdna_ICW fi on fm.resultid1=fi.resultid1 and fm.resultid2=fi.resultid2 INNER JOIN ftdna_matches fmi on fmi.resultid1=fm.resultid1 and fmi.resultid2=fi.icw_resultid2 INNER JOIN (select resultid1, resultid2, sum(cast(fc.cm as double)) as totalCM, max(cast(fc.cm as double)) as maxCM, sum(cast(snps as double)) as totalSNPS from FTDNA_Chromo fc where cast(fc.cm as double) >= " + MinCM.ToString() + " group by resultid1, resultid2) fc on fc.resultid1 = fi.resultid1 and fc.resultid2=fi.icw_resultid2 where fm.resultid1=" + SqlLiteral(m_resultId1));
			}
			catch (Exception ex)
			{
				// Unlike the earlier exports, a failure here propagates to the caller and skips
				// the final progress message.
				throw ex;
			}
			FinishProgress(progressReport, "Finished Gathering Matches / Chromosomes / ICW and Writing Files to " + ExportDir);
		}

		/// <summary>
		/// Wraps text in single quotes and doubles embedded quotes, with null becoming '' (an empty
		/// literal): O'Brien becomes 'O''Brien'.
		/// </summary>
		private static string SqlLiteral(string value)
		{
			return "'" + (value ?? "").Replace("'", "''") + "'";
		}
	}
}
