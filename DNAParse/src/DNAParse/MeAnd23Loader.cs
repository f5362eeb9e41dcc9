using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CsvHelper;
using DatabaseCore;
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    /// <summary>
    /// Gathers a 23andMe account: its profiles, the people sharing with a profile (shares), the
    /// profile's DNA relatives with their relatives in common, and the segments two people share
    /// (Family Inheritance: Advanced), into the MeAnd23W_* tables.
    /// </summary>
    public class MeAnd23Loader : GatherBase
    {
        /// <summary>
        /// The profile being gathered (set at login to the account's first profile, then by
        /// ChangeProfile).
        /// </summary>
        public string psid;
        /// <summary>
        /// The people the FIA tool offers for the current profile: the profile itself and those
        /// sharing with it.
        /// </summary>
        public List<ProfileItem> sil = new List<ProfileItem>();
        /// <summary>
        /// The site version of the current profile; "Original" has no sharing tools.
        /// </summary>
        public string Version { get; set; } = string.Empty;
        const int PageSize = 100;

        public MeAnd23Loader(string user, string pass, string exportDir, string dbName) : base(exportDir, dbName, null)
        {
            PCValues["ICW"] = new ProgressClass();
            PCValues["Chromosome"] = new ProgressClass();
        }

        /// <summary>
        /// Signs in; a refused sign-in leaves the site's reason in ErrorMsg. With getProfiles the
        /// account's profiles are read into pil and psid is the first of them.
        /// </summary>
        public bool Login(string user, string pass, bool getProfiles)
        {
            ErrorMsg = string.Empty;
            try
            {
                JObject job = JObject.Parse(doRequest(MeAnd23Resource.MeLogin.Replace("LOGINUSER", Uri.EscapeDataString(user)).Replace("LOGINPASS", Uri.EscapeDataString(pass))));
                if ((string)job["status"] != "ok")
                {
                    ErrorMsg = (string)job["error"] ?? "Invalid login";
                    return false;
                }
                eh.AddKit(new MeAnd23W_Kit() { username = user, password = pass });
                if (getProfiles) ReadProfiles();
                return true;
            }
            catch (Exception)
            {
                ErrorMsg = "Couldn't get a valid login response from 23andMe.";
                return false;
            }
        }

        private void ReadProfiles()
        {
            JObject job = JObject.Parse(doRequest(MeAnd23Resource.MeProfile));
            pil = job["profiles"].Select(p => new ProfileItem() { guid = (string)p["id"], name = (string)p["name"], source = "23andMe" }).ToList();
            if (pil.Count > 0 && psid == null) psid = pil[0].guid;
        }

        /// <summary>
        /// Reads the account's profiles again and stores each as a 23andMe kit.
        /// </summary>
        public void GatherProfiles()
        {
            ReadProfiles();
            foreach (ProfileItem pi in pil)
            {
                eh.AddProfileItem(new MeAnd23W_Profiles() { guid = pi.guid });
                try
                {
                    eh.Add_DNAKit(new DNA_Kits() { company = "23andMe", guid = pi.guid, name = pi.name, created_date = DateTime.Now.ToString("yyyy-MM-dd") });
                }
                catch { }
            }
        }

        /// <summary>
        /// Makes id the site's current profile and reads its site version (kept when the reply
        /// cannot be read; the page calls this outside any try).
        /// </summary>
        public void ChangeProfile(string id)
        {
            psid = id;
            try
            {
                JObject job = JObject.Parse(doRequest(MeAnd23Resource.Me2Profile.Replace("PROFILEID", id)));
                Version = (string)job["version"] ?? Version;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the people the FIA tool offers for the current profile into sil and stores them
        /// as its shares.
        /// </summary>
        public void GatherShares(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            JObject job = JObject.Parse(doRequest(MeAnd23Resource.MeFIA.Replace("PROFILEID", psid)));
            sil = job["profiles"].Select(p => new ProfileItem() { guid = (string)p["id"], name = (string)p["name"], source = (string)p["source"] }).ToList();
            int cnt = 0;
            foreach (ProfileItem pi in sil)
            {
                UpdateProgress(token, progressReport, cnt++, sil.Count, "Gathering Shares");
                eh.AddShareItem(new MeAnd23W_Shares() { psid = psid, guid = pi.guid, name = pi.name, source = pi.source, created_date = Today() });
            }
            eh.EndTransaction();
            Finish(progressReport, cnt, "Finished Gathering Shares");
        }

        /// <summary>
        /// Stores the current profile's DNA relatives (new ones added, known ones updated). With
        /// RunICW each relative's relatives in common are stored, and those whose DNA overlaps as
        /// triangulated; quicker skips relatives whose ICW was already gathered. With RunChromo
        /// the segments shared with each relative who shares are stored.
        /// </summary>
        public void GetRelativeFinder(CancellationToken token, IProgress<ProgressClass> progressReport, bool quicker)
        {
            this.token = token;
            Dictionary<string, MeAnd23W_Relatives> known = eh.GetM23Relatives(psid).GroupBy(r => r.ehid).ToDictionary(g => g.Key, g => g.First());
            int offset = 0, total = 0, cnt = 0;
            do
            {
                JObject job = JObject.Parse(doRequest(MeAnd23Resource.MeRelativeFetch.Replace("PROFILEID", psid).Replace("OFFSET", offset.ToString()).Replace("LIMIT", PageSize.ToString())));
                total = (int)job["total"];
                JArray page = (JArray)job["relatives"];
                foreach (JToken r in page)
                {
                    UpdateProgress(token, progressReport, cnt++, total, "Gathering Matches");
                    MeAnd23W_Relatives rel = new MeAnd23W_Relatives()
                    {
                        psid = psid,
                        ehid = (string)r["ehid"],
                        eiid = (string)r["eiid"],
                        Name = (string)r["name"] ?? "",
                        Sex = (string)r["sex"] ?? "",
                        dnashared = (string)r["dna_shared"],
                        MaternalHaplogroup = (string)r["maternal_haplogroup"],
                        PaternalHaplogroup = (string)r["paternal_haplogroup"],
                        sharingstatus = (string)r["sharing_status"] ?? "NONE"
                    };
                    if (known.TryGetValue(rel.ehid, out MeAnd23W_Relatives old))
                    {
                        rel.Id = old.Id;
                        rel.icw_date = old.icw_date;
                        rel.loginUsername = old.loginUsername;
                        rel.sync = old.sync;
                        eh.M23UpdateRelative(rel);
                    }
                    else
                        eh.AddRelativeItem(rel);
                }
                offset += PageSize;
                if (page.Count == 0) break;
            } while (offset < total);
            eh.EndTransaction();

            List<MeAnd23W_Relatives> relatives = eh.GetM23Relatives(psid);
            if (RunICW) ForEachRelative(PCValues["ICW"], "ICW", relatives.Where(r => !quicker || eh.Todo_MEICW(psid, r.ehid)), GatherICW);
            if (RunChromo) ForEachRelative(PCValues["Chromosome"], "Chromosomes", relatives.Where(r => r.sharingstatus != "NONE" && eh.Todo_MEChromo(psid, r.ehid)), r => Compare(psid, r.ehid));
            Finish(progressReport, cnt, "Finished Gathering Matches");
        }

        /// <summary>
        /// Runs work for each relative, keeping pc (read by the page's timer) up to date.
        /// </summary>
        private void ForEachRelative(ProgressClass pc, string what, IEnumerable<MeAnd23W_Relatives> relatives, Action<MeAnd23W_Relatives> work)
        {
            List<MeAnd23W_Relatives> todo = relatives.ToList();
            pc.tot = todo.Count;
            pc.cnt = 0;
            eh.StartTransaction();
            foreach (MeAnd23W_Relatives r in todo)
            {
                token.ThrowIfCancellationRequested();
                pc.message = "Gathering " + what + " " + (pc.cnt + 1) + " of " + pc.tot;
                work(r);
                pc.cnt++;
            }
            eh.EndTransaction();
            pc.message = "Finished Gathering " + what;
        }

        private void GatherICW(MeAnd23W_Relatives r)
        {
            JObject job = JObject.Parse(doRequest(MeAnd23Resource.MeICW.Replace("PROFILEID", psid).Replace("MATCHID", r.ehid)));
            foreach (JToken icw in job["relatives"])
            {
                eh.AddM23ICW(new MeAnd23W_ICW() { id1 = r.ehid, id2 = (string)icw["ehid"] });
                if ((bool?)icw["overlap"] == true)
                    eh.AddM23Triag(new MeAnd23W_Triag() { psid = psid, id1 = r.ehid, id2 = (string)icw["ehid"] });
            }
            eh.Update_MEICW(psid, r.ehid);
        }

        /// <summary>
        /// Compares shareId with each of the current profile's shares it was not yet compared
        /// with. all marks one turn of a run over every share: the error rows of earlier runs are
        /// kept then, while a single run clears them so those pairs are fetched again.
        /// </summary>
        public void GatherFIA(string shareId, bool all, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            GatherFIANew(shareId, all, false, token, progressReport);
        }

        /// <summary>
        /// As GatherFIA; with quick, instead compares each two of the profile's sharing relatives
        /// whose segments with the profile overlap and who were not yet compared.
        /// </summary>
        public void GatherFIANew(string shareId, bool all, bool quick, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            if (!all) eh.ClearFIAErrors();
            List<MeAnd23W_Shares> todo = eh.Todo_FIA(psid, shareId, quick);
            int cnt = 0;
            foreach (MeAnd23W_Shares s in todo)
            {
                UpdateProgress(token, progressReport, cnt++, todo.Count, "Gathering ICW");
                // The overlap list names the pair as psid and guid; the share list pairs guid with shareId.
                string human1 = quick ? s.psid : s.guid;
                string human2 = quick ? s.guid : shareId;
                if (eh.Todo_FIA(human1, human2)) Compare(human1, human2);
            }
            eh.EndTransaction();
            Finish(progressReport, cnt, "Finished Gathering ICW");
        }

        /// <summary>
        /// Fetches the segments two people share and stores each both ways round, so either side
        /// counts the pair as compared. A reply that cannot be read is stored as an ERROR2 row
        /// (ClearFIAErrors removes those).
        /// </summary>
        private void Compare(string human1, string human2)
        {
            string a = string.CompareOrdinal(human1, human2) <= 0 ? human1 : human2;
            string b = a == human1 ? human2 : human1;
            List<JToken> segments;
            try
            {
                JObject job = JObject.Parse(doRequest(MeAnd23Resource.MeFIARun.Replace("PROFILEID", psid).Replace("HUMAN1", a).Replace("HUMAN2", b)));
                segments = job["segments"].ToList();
            }
            catch (Exception)
            {
                segments = new List<JToken>() { new JObject(new JProperty("chromosome", "ERROR2")) };
            }
            foreach (JToken s in segments)
                foreach (string[] pair in new[] { new[] { a, b }, new[] { b, a } })
                    eh.AddFIAItem(new MeAnd23W_FIANew()
                    {
                        ShareID1 = pair[0],
                        ShareID = pair[1],
                        Chromosome = (string)s["chromosome"],
                        StartPoint = (string)s["start"],
                        EndPoint = (string)s["end"],
                        GeneticDistance = (string)s["cm"],
                        SNPs = (string)s["snps"],
                        created_date = Today()
                    });
        }

        /// <summary>
        /// Writes the stored segments as CSV: with shareId, those of shareId with each other
        /// person; with profileId, those among the profile and its relatives and shares (the
        /// profile first); with neither, every pair. Each segment is written once.
        /// </summary>
        public void WriteFIA(string file, string shareId, string profileId)
        {
            Dictionary<string, string> names = new Dictionary<string, string>();
            HashSet<string> circle = new HashSet<string>() { profileId };
            foreach (MeAnd23W_Relatives r in eh.SP23Relative())
            {
                names[r.ehid] = r.Name;
                if (r.psid == profileId) circle.Add(r.ehid);
            }
            foreach (MeAnd23W_Shares s in eh.SP23Share())
            {
                names[s.guid] = s.name;
                if (s.psid == profileId) circle.Add(s.guid);
            }
            foreach (ProfileItem p in pil) names[p.guid] = p.name;

            IEnumerable<MeAnd23W_FIANew> rows = eh.SP23FIA().Where(f => f.Chromosome != "ERROR2");
            if (shareId != null)
                rows = rows.Where(f => f.ShareID == shareId);
            else if (profileId != null)
                rows = rows.Where(f => circle.Contains(f.ShareID1) && circle.Contains(f.ShareID) && f.ShareID != profileId && (f.ShareID1 == profileId || string.CompareOrdinal(f.ShareID1, f.ShareID) < 0));
            else
                rows = rows.Where(f => string.CompareOrdinal(f.ShareID1, f.ShareID) < 0);

            List<MeAnd23ICW> lines = rows.Select(f => new MeAnd23ICW()
            {
                Person1 = names.TryGetValue(f.ShareID1, out string n1) ? n1 : f.ShareID1,
                Person2 = names.TryGetValue(f.ShareID, out string n2) ? n2 : f.ShareID,
                Chromosome = f.Chromosome,
                StartPoint = f.StartPoint,
                EndPoint = f.EndPoint,
                GeneticDistance = f.GeneticDistance,
                SNPs = f.SNPs,
                ShareID1 = f.ShareID1,
                ShareID2 = f.ShareID
            }).OrderBy(l => l.Person1).ThenBy(l => l.Person2).ToList();

            using (StreamWriter sw = new StreamWriter(file, false, Encoding.UTF8))
            using (CsvWriter csv = new CsvWriter(sw))
                csv.WriteRecords(lines);
        }

        private static string Today()
        {
            return DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        private static void Finish(IProgress<ProgressClass> progressReport, int cnt, string message)
        {
            progressReport.Report(new ProgressClass() { percent = 100, cnt = cnt, tot = cnt, message = message });
        }
    }
}
