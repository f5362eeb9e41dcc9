/*
 * Downloads chromosome segment data for each match still pending for the current result and saves
 * every segment as a database row. Each match's encoded kit value goes into the request URL, and
 * the request is retried on failure. The JSON is walked match, chromosome, then segment. Progress
 * is reported once per match.
 */
namespace DNAParse
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using DatabaseCore;
	using Newtonsoft.Json;
	public partial class FTDNAParse
	{
		public void GatherMatchesChromo(CancellationToken token, IProgress<ProgressClass> progressReport)
		{
			Random rand = new Random();
			string chromoURL = FTDNAResource.ChromoNew.Replace("FTDNA_EKIT", ekit);
			int jj = 0;
			List<DatabaseCore.FTDNA_Matches> matches = dbAdmin.Todo_Chromo(m_resultId1);
			int total = matches.Count;
			foreach (DatabaseCore.FTDNA_Matches tmp in matches)
			{
				try
				{
					int kk = 0;
					UpdateProgress(token, progressReport, jj++, total, "Gathering Chromo");
					string json = string.Empty;
					dynamic dyn = null;
					// The loop makes up to six attempts: kk is checked and then incremented after
					// each try. It sleeps 5–10 seconds only when the response was empty or the
					// request threw.
					do
					{
						try
						{
							json = doRequest(chromoURL.Replace("XKITIDS", "\"" + System.Web.HttpUtility.UrlEncode(tmp.kitEncrypted) + "\""), true);
							if(json.Equals(string.Empty))
								json = null;
							dyn = JsonConvert.DeserializeObject<dynamic>(json); 
						}
						catch (Exception ex)
						{
							json = null;
							dyn = null;
						}
						if (json == null)
							System.Threading.Thread.Sleep(rand.Next(5000, 10000));
					}
					while ((kk++ < 5) && (dyn == null));
					// Only an exhausted retry reaches this throw. The catch below logs it and then
					// stops the whole run.
					if ((kk >= 5) && (dyn == null))
						throw new Exception("Error gathering data");
					foreach (dynamic d in dyn)
						foreach (dynamic s in d.chromosomes)
							foreach (dynamic si in s.segments)
							{
								DatabaseCore.FTDNA_Chromo fc = new FTDNA_Chromo();
								fc.resultId1 = tmp.resultId1;
								fc.resultId2 = tmp.resultId2;
								fc.chromosome = (int)s.chromosome;
								fc.p1 = (int)si.startPosition;
								fc.p2 = (int)si.endPosition;
								fc.snps = (string)si.matchingSnps;
								int snp = 0;
								// If the text does not parse, snpsI and cmfloat stay 0 while the
								// raw strings are still stored.
								int.TryParse(fc.snps, out snp);
								fc.snpsI = snp;
								fc.cm = (string)si.centimorgans;
								float cm = 0;
								float.TryParse(fc.cm, out cm);
								fc.cmfloat = cm;
								fc.created_date = DateTime.Now.ToString("yyyy-MM-dd");
								dbAdmin.AddFTDNA_Chromo(fc);
							}
                }
				catch (OperationCanceledException)
				{
					FinishProgress(progressReport, "Canceling Gathering Chromosome");
					break;
				}
				catch (Exception ex)
				{
					using (StreamWriter sw = new StreamWriter(Path.Combine(this.ExportDir, "FTDNAError.txt"), true))
					{
						sw.WriteLine("Couldn't get Match / " + ex.Message);
					}
					// Other errors, such as a bad segment field, are only logged, and processing
					// moves on to the next match.
					if (ex.Message.StartsWith("Error gathering data"))
					{
						break;
					}
				}
              }
			FinishProgress(progressReport, "Completed Adding Chromosome");
		}
	}
}
