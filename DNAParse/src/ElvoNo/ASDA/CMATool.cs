using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using CsvHelper;
using DatabaseCore;
using ElvoNo.CLM3D;

namespace ElvoNo.ASDA
{
    /// <summary>
    /// The Chromosome Matrix App: lays one kit's matches against each other in a matrix showing
    /// which pairs share overlapping segments and which share matches (ICW), for one chromosome
    /// or all, and writes it as an HTML report with a CSV beside it.
    /// </summary>
    public class CMATool
    {
        /// <summary>
        /// Each row pairs a match (MatchID) with a shared match; ICWID may hold several IDs
        /// separated by ";".
        /// </summary>
        public List<CMA_ICW> ICWs;
        public Dictionary<string, CMA_Match> Matches;
        /// <summary>
        /// Segments shared with the kit; KitID is the match the segment belongs to.
        /// </summary>
        public List<CMA_Chromo> Chromos;
        public List<CL_Ancestor> Ancestors;
        public CMAOptions Options = new CMAOptions();
        /// <summary>
        /// The bridge's Kit/TagInfo reply: Data holds one entry per match with KitIdentifier and
        /// its Tags, each with a TagText. Null when the bridge did not answer.
        /// </summary>
        public dynamic TagInfo;

        public event EventHandler<ProgressEventArgs> ProgressChanged;

        /// <summary>
        /// The match and ICW files have the same columns as for the cluster report, so the cluster
        /// tool reads them and its rows are copied into CMA rows.
        /// </summary>
        private ClusterTool FileReader = new ClusterTool();

        /// <summary>
        /// One pair of matches in the matrix: the overlapping stretches of their segments and
        /// whether they share matches.
        /// </summary>
        private class CMAPair
        {
            public List<CMA_Chromo> Overlaps = new List<CMA_Chromo>();
            public bool ICW;
            public List<string> Ancestors = new List<string>();
        }

        public CMATool()
        {
            ICWs = new List<CMA_ICW>();
            Matches = new Dictionary<string, CMA_Match>();
            Chromos = new List<CMA_Chromo>();
            Ancestors = new List<CL_Ancestor>();
        }

        /// <summary>
        /// Loads the match list (as the cluster report does), keeping matches within
        /// Options.mincM..maxcM. Returns an empty string on success or a message naming the
        /// problem. Replaces any matches already loaded.
        /// </summary>
        public string ReadMatches(String filename, String company = "Ancestry")
        {
            FileReader.Options.mincM = Options.mincM;
            FileReader.Options.maxcM = Options.maxcM;
            string ret = FileReader.ReadMatches(filename, company);
            Matches = FileReader.Matches.ToDictionary(x => x.Key, x => new CMA_Match()
            {
                MatchID = x.Value.MatchID,
                Name = x.Value.Name,
                SharedCM = x.Value.SharedCM,
                TreeURL = x.Value.TreeURL,
                MatchURL = x.Value.MatchURL,
                TreePrivate = x.Value.TreePrivate,
                Admin = x.Value.Admin
            });
            return ret;
        }

        /// <summary>
        /// Loads shared-match pairs (as the cluster report does), keeping a pair only when both IDs
        /// are in Matches, so ReadMatches must run first. Returns an empty string or a message.
        /// </summary>
        public string ReadICWs(String filename, String company = "Ancestry")
        {
            FileReader.Options.mincM = Options.mincM;
            FileReader.Options.maxcM = Options.maxcM;
            FileReader.Matches = Matches.ToDictionary(x => x.Key, x => new CL_Match() { MatchID = x.Value.MatchID, Name = x.Value.Name, SharedCM = x.Value.SharedCM });
            string ret = FileReader.ReadICWs(filename, company);
            ICWs = FileReader.ICWs.Select(x => new CMA_ICW() { MatchID = x.MatchID, ICWID = x.ICWID }).ToList();
            return ret;
        }

        /// <summary>
        /// Loads segments from a chromosome browser file (KitID, Chromosome, Start, End, cM, SNPS
        /// columns, the same for every company), keeping segments of matches in Matches, so
        /// ReadMatches must run first. Chromosome "X" is read as 23. A row that does not parse is
        /// skipped. Returns an empty string on success or a message naming the problem.
        /// </summary>
        public string ReadChromos(String filename, String company = "Ancestry")
        {
            Chromos = new List<CMA_Chromo>();
            try
            {
                using (StreamReader reader = new StreamReader(filename))
                {
                    CsvParser parser = new CsvParser(reader);
                    string[] nextLine = parser.Read() as string[];
                    Dictionary<string, int> headers = new Dictionary<string, int>();
                    // An empty file gives a null first row, which ends in the open-file message.
                    for (int i = 0; i < nextLine.Count(); i++)
                        headers.Add(nextLine.GetValue(i).ToString(), i);
                    foreach (string column in new string[] { "KitID", "Chromosome", "Start", "End", "cM", "SNPS" })
                    {
                        if (!headers.ContainsKey(column))
                            return "Can not find required Chromosome column: " + column + ".";
                    }

                    nextLine = parser.Read() as string[];
                    while (nextLine != null)
                    {
                        try
                        {
                            string kitID = nextLine.GetValue(headers["KitID"]).ToString();
                            string chromosome = nextLine.GetValue(headers["Chromosome"]).ToString().Trim();
                            if (Matches.ContainsKey(kitID))
                                Chromos.Add(new CMA_Chromo()
                                {
                                    KitID = kitID,
                                    Chromosome = chromosome.ToUpper() == "X" ? 23 : int.Parse(chromosome),
                                    Start = decimal.Parse(nextLine.GetValue(headers["Start"]).ToString(), CultureInfo.InvariantCulture),
                                    End = decimal.Parse(nextLine.GetValue(headers["End"]).ToString(), CultureInfo.InvariantCulture),
                                    cM = decimal.Parse(nextLine.GetValue(headers["cM"]).ToString(), CultureInfo.InvariantCulture),
                                    SNPS = decimal.Parse(nextLine.GetValue(headers["SNPS"]).ToString(), CultureInfo.InvariantCulture)
                                });
                        }
                        catch
                        {
                            // suppress anything that doesnt pass here
                        }
                        nextLine = parser.Read() as string[];
                    }
                }
            }
            catch
            {
                return "Unable to open Chromosome file, is it open in another program?";
            }
            return "";
        }

        /// <summary>
        /// Raises ProgressChanged on the calling thread; with no handler attached nothing happens.
        /// </summary>
        private void UpdateStatus(int processed, int total, string message)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, new ProgressEventArgs() { Processed = processed, Total = total, Substatus = message });
        }

        /// <summary>
        /// Tag name and the match IDs carrying it, from TagInfo.
        /// </summary>
        private Dictionary<string, List<string>> TagKits()
        {
            Dictionary<string, List<string>> ret = new Dictionary<string, List<string>>();
            if (TagInfo == null)
                return ret;
            try
            {
                foreach (dynamic t in TagInfo.Data)
                {
                    string KitIdentifier = t.KitIdentifier;
                    foreach (dynamic tag in t.Tags)
                    {
                        string tagText = tag.TagText.ToString();
                        if (!ret.ContainsKey(tagText))
                            ret.Add(tagText, new List<string>());
                        ret[tagText].Add(KitIdentifier);
                    }
                }
            }
            catch
            {
            }
            return ret;
        }

        private static string PairKey(string id1, string id2)
        {
            return string.CompareOrdinal(id1, id2) < 0 ? id1 + "|" + id2 : id2 + "|" + id1;
        }

        private static string Mb(decimal position)
        {
            return (position / 1000000).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the matrix as HTML and the pairs as CSV in Folder, from the same base name, and
        /// returns the HTML file in outfile. Matches outside the cM range, without a segment of at
        /// least minSNPs SNPs on the chosen chromosome(s), without shared matches (unless
        /// IncludeNonICW), outside the included tags or in an excluded tag are left out.
        /// </summary>
        public void WriteData(string Name, string Folder, out string outfile)
        {
            String filename = Path.Combine(Folder, "cma_" + Name.Replace(" ", "_").Replace("\\", "_").Replace("/", "_") + DateTime.Now.ToString("_yyyyMMddHHmm_") + Options.mincM.ToString() + "_" + Options.maxcM.ToString()
                + (Options.Chromosome > 0 ? "_chr" + CMAOptions.ChromosomeName(Options.Chromosome) : "") + ".html");
            String csvfilename = filename.Replace(".html", "_pairs.csv");

            UpdateStatus(0, Matches.Count, "Filtering Matches");
            Dictionary<string, CMA_Match> kept = Matches.Where(x => x.Value.SharedCM >= Options.mincM && x.Value.SharedCM <= Options.maxcM).ToDictionary(x => x.Key, x => x.Value);

            // Shared matches count in either direction and only between matches in range.
            Dictionary<string, CMAPair> pairs = new Dictionary<string, CMAPair>();
            HashSet<string> withICW = new HashSet<string>();
            foreach (CMA_ICW icw in ICWs ?? new List<CMA_ICW>())
            {
                foreach (string icwID in (icw.ICWID ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()))
                {
                    if (icw.MatchID == icwID || !kept.ContainsKey(icw.MatchID ?? "") || !kept.ContainsKey(icwID))
                        continue;
                    string key = PairKey(icw.MatchID, icwID);
                    if (!pairs.ContainsKey(key))
                        pairs.Add(key, new CMAPair());
                    pairs[key].ICW = true;
                    withICW.Add(icw.MatchID);
                    withICW.Add(icwID);
                }
            }
            if (!Options.IncludeNonICW)
                kept = kept.Where(x => withICW.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);

            // Include tags keep only matches carrying one of them; exclusion runs after, so a
            // match in both an included and an excluded tag is left out.
            Dictionary<string, List<string>> tagKits = TagKits();
            if (Options.IncludeTags != null && Options.IncludeTags.Count > 0)
            {
                HashSet<string> included = new HashSet<string>(Options.IncludeTags.Where(x => tagKits.ContainsKey(x)).SelectMany(x => tagKits[x]));
                kept = kept.Where(x => included.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
            }
            if (Options.ExcludeTags != null)
                foreach (string tag in Options.ExcludeTags.Where(x => tagKits.ContainsKey(x)))
                    foreach (string m in tagKits[tag])
                        kept.Remove(m);

            List<CMA_Chromo> segments = (Chromos ?? new List<CMA_Chromo>()).Where(x => x.KitID != null && kept.ContainsKey(x.KitID) && x.SNPS >= Options.minSNPs
                && (Options.Chromosome <= 0 || x.Chromosome == Options.Chromosome)).OrderBy(x => x.Chromosome).ThenBy(x => x.Start).ToList();

            // Rows follow each match's first segment along the chromosomes, so matches sharing a
            // stretch of DNA sit next to each other.
            List<string> MatchKeys = segments.Select(x => x.KitID).Distinct().ToList();
            UpdateStatus(MatchKeys.Count, Matches.Count, "Matches Filtered");

            UpdateStatus(0, 0, "Finding Overlapping Segments");
            foreach (IGrouping<int, CMA_Chromo> chromosome in segments.GroupBy(x => x.Chromosome))
            {
                List<CMA_Chromo> sorted = chromosome.ToList();
                for (int i = 0; i < sorted.Count; i++)
                    for (int j = i + 1; j < sorted.Count && sorted[j].Start < sorted[i].End; j++)
                    {
                        if (sorted[i].KitID == sorted[j].KitID)
                            continue;
                        string key = PairKey(sorted[i].KitID, sorted[j].KitID);
                        if (!pairs.ContainsKey(key))
                            pairs.Add(key, new CMAPair());
                        pairs[key].Overlaps.Add(new CMA_Chromo() { Chromosome = chromosome.Key, Start = sorted[j].Start, End = Math.Min(sorted[i].End, sorted[j].End) });
                    }
            }

            // Common ancestors of two matches, found with the loose CL_Ancestor equality.
            if (Ancestors != null)
            {
                UpdateStatus(0, 0, "Preparing Common Ancestors");
                HashSet<string> rowSet = new HashSet<string>(MatchKeys);
                foreach (IGrouping<string, CL_Ancestor> group in Ancestors.Where(x => x.MatchID != null && rowSet.Contains(x.MatchID) && !string.IsNullOrEmpty(x.Surname) && x.Given != null && !x.Surname.Equals("Unknown"))
                    .GroupBy(x => x.Surname.Replace("'", "").ToUpper() + "|" + x.Given.Replace(".", "").ToUpper()))
                {
                    List<CL_Ancestor> same = group.ToList();
                    for (int i = 0; i < same.Count; i++)
                        for (int j = i + 1; j < same.Count; j++)
                        {
                            if (same[i].MatchID == same[j].MatchID || same[i] != same[j])
                                continue;
                            string key = PairKey(same[i].MatchID, same[j].MatchID);
                            string ancestor = (same[i].Given + " " + same[i].Surname).Trim();
                            if (!pairs.ContainsKey(key))
                                pairs.Add(key, new CMAPair());
                            if (!pairs[key].Ancestors.Contains(ancestor))
                                pairs[key].Ancestors.Add(ancestor);
                        }
                }
            }

            foreach (string k in MatchKeys)
                kept[k].BuildAdminName();

            UpdateStatus(0, MatchKeys.Count, "Writing Basic CSV");
            using (StreamWriter csv = new StreamWriter(csvfilename))
            {
                csv.WriteLine("name1,cM1,name2,cM2,chromosome,start,end,icw,ancestors");
                for (int x = 0; x < MatchKeys.Count; x++)
                    for (int y = x + 1; y < MatchKeys.Count; y++)
                    {
                        CMAPair pair;
                        if (!pairs.TryGetValue(PairKey(MatchKeys[x], MatchKeys[y]), out pair))
                            continue;
                        CMA_Match m1 = kept[MatchKeys[x]];
                        CMA_Match m2 = kept[MatchKeys[y]];
                        // Names are quoted with their own double quotes removed, as in the cluster
                        // CSV; a pair with shared matches but no overlap gets empty segment fields.
                        string lead = "\"" + m1.AdminName.Replace("\"", "") + "\"," + m1.SharedCM.ToString("0.00", CultureInfo.InvariantCulture) + ",\"" + m2.AdminName.Replace("\"", "") + "\"," + m2.SharedCM.ToString("0.00", CultureInfo.InvariantCulture) + ",";
                        string tail = "," + (pair.ICW ? "Yes" : "No") + ",\"" + string.Join("; ", pair.Ancestors).Replace("\"", "") + "\"";
                        if (pair.Overlaps.Count == 0)
                            csv.WriteLine(lead + ",," + tail);
                        foreach (CMA_Chromo o in pair.Overlaps)
                            csv.WriteLine(lead + CMAOptions.ChromosomeName(o.Chromosome) + "," + o.Start.ToString(CultureInfo.InvariantCulture) + "," + o.End.ToString(CultureInfo.InvariantCulture) + tail);
                    }
            }

            using (StreamWriter writer = new StreamWriter(filename))
            {
                writer.Write(HTMLLead.Replace("%name%", HttpUtility.HtmlEncode(Name)).Replace("%kitid%", HttpUtility.HtmlEncode(Options.KitID))
                    .Replace("%chromosome%", Options.Chromosome.ToString()).Replace("%mincm%", Options.mincM.ToString()).Replace("%maxcm%", Options.maxcM.ToString())
                    .Replace("%minsnps%", Options.minSNPs.ToString()).Replace("%includenonicw%", Options.IncludeNonICW.ToString()));

                writer.Write("<body><div style=\"float:left; width:600px;\"><h3>Chromosome Matrix for " + HttpUtility.HtmlEncode(Name)
                    + (string.IsNullOrEmpty(Options.Company) ? "" : "(" + HttpUtility.HtmlEncode(Options.Company) + ")") + "</h3></div><div style=\"float:left\">" + Options.ToString()
                    + " " + MatchKeys.Count.ToString() + " of " + Matches.Count.ToString() + " matches shown.</div><div style='clear:both'></div>"
                    + "<div class='cma-legend'><span class='cma-both'></span> Overlapping segments and shared matches <span class='cma-overlap'></span> Overlapping segments <span class='cma-icw'></span> Shared matches <span class='cma-self'></span> Same match, A: common ancestor</div>"
                    + "<div class='gf-table'><div class='gf-header'><div class='gf-row-holder'>&nbsp;</div>");
                foreach (string k in MatchKeys)
                    writer.Write("<div class='gf-header-node'>" + HttpUtility.HtmlEncode(kept[k].AdminName) + "</div>");
                writer.Write("</div>");

                for (int x = 0; x < MatchKeys.Count; x++)
                {
                    UpdateStatus(x, MatchKeys.Count, "Rows Written");
                    CMA_Match rowmatch = kept[MatchKeys[x]];
                    CMA_Chromo first = segments.First(s => s.KitID == rowmatch.MatchID);
                    string segmentList = string.Join(", ", segments.Where(s => s.KitID == rowmatch.MatchID).Select(s => "Chr " + CMAOptions.ChromosomeName(s.Chromosome) + ": " + Mb(s.Start) + "-" + Mb(s.End) + " Mb (" + s.cM.ToString("0.0", CultureInfo.InvariantCulture) + " cM)"));

                    writer.Write("<div class='gf-row' data-kit-id='" + HttpUtility.HtmlEncode(rowmatch.MatchID) + "'><div class='gf-row-tree'>");
                    if (ClusterTool.IsWebLink(rowmatch.TreeURL))
                        writer.Write("<a " + (rowmatch.TreePrivate == "True" ? "title='[Private tree]' " : "") + "href='" + HttpUtility.HtmlEncode(rowmatch.TreeURL) + "' target='_blank'>&#127795;</a>");
                    else
                        writer.Write("&nbsp;");
                    writer.Write("</div><div class='gf-row-name' title='" + HttpUtility.HtmlEncode(segmentList) + "'>" + HttpUtility.HtmlEncode(rowmatch.AdminName) + "</div><div class='gf-row-cm'>"
                        + rowmatch.SharedCM.ToString("0.0", CultureInfo.InvariantCulture) + " cM</div><div class='gf-row-seg'>" + CMAOptions.ChromosomeName(first.Chromosome) + ": " + Mb(first.Start) + "-" + Mb(first.End) + "</div>");

                    for (int y = 0; y < MatchKeys.Count; y++)
                    {
                        CMA_Match colmatch = kept[MatchKeys[y]];
                        if (x == y)
                        {
                            writer.Write("<div class='cma-self' title='" + HttpUtility.HtmlEncode(rowmatch.AdminName) + "'></div>");
                            continue;
                        }
                        CMAPair pair;
                        if (!pairs.TryGetValue(PairKey(rowmatch.MatchID, colmatch.MatchID), out pair))
                        {
                            writer.Write("<div class='cma-none'></div>");
                            continue;
                        }
                        string cellClass = pair.Overlaps.Count > 0 ? (pair.ICW ? "cma-both" : "cma-overlap") : (pair.ICW ? "cma-icw" : "cma-none");
                        string title = rowmatch.AdminName + " : " + colmatch.AdminName;
                        foreach (CMA_Chromo o in pair.Overlaps)
                            title += " - Chr " + CMAOptions.ChromosomeName(o.Chromosome) + ": " + Mb(o.Start) + "-" + Mb(o.End) + " Mb";
                        if (pair.ICW)
                            title += " - Shared Matches";
                        if (pair.Ancestors.Count > 0)
                            title += " [" + string.Join(", ", pair.Ancestors) + "]";
                        writer.Write("<div class='" + cellClass + "' data-kit-one-id='" + HttpUtility.HtmlEncode(rowmatch.MatchID) + "' data-kit-two-id='" + HttpUtility.HtmlEncode(colmatch.MatchID) + "' title='"
                            + HttpUtility.HtmlEncode(title) + "'>" + (pair.Ancestors.Count > 0 ? "A" : "") + "</div>");
                    }
                    writer.Write("</div>");
                }
                writer.Write("</div><div style='font-size:12px'>Generated by AlnoTro</div></body></html>");
            }

            UpdateStatus(MatchKeys.Count, MatchKeys.Count, "Chromosome Matrix Created.  Done!");
            outfile = filename;
        }

        /// <summary>
        /// WriteData fills the %name% style placeholders; the meta tags hold the run's settings.
        /// </summary>
        private string HTMLLead = @"<!doctype html>
<html>
    <head>
        <meta charset='utf-8'>
        <meta name='Name' content='%name%' >
        <meta name='KitID' content='%kitid%' >
        <meta name='Chromosome' content='%chromosome%' >
        <meta name='mincM' content='%mincm%' >
        <meta name='maxcM' content='%maxcm%' >
        <meta name='minSNPs' content='%minsnps%' >
        <meta name='IncludeNonICW' content='%includenonicw%' >
        <title>Chromosome Matrix</title>
<style Type=""text/css"">
body {
    padding: 0px 10px 10px 10px;
    font-family: 'Helvetica', 'Arial', sans-serif;
}
.gf-table {
    margin: 10px 0px 0px 10px;
    white-space: nowrap;
}
.gf-header, .gf-row {
    font-size: 0;
}
.gf-header {
    height: 175px;
}
    .gf-header div {
        transform: rotate(180deg);
        width: 20px;
        overflow: hidden;
        height: 170px !important;
        writing-mode: vertical-lr;
        padding-top: 5px !important;
    }
    .gf-header div, .gf-row div {
        display: inline-block;
        border: 1px solid rgba(211,211,211,.5);
        padding: 0px;
        font-size: 16px;
        height: 20px;
        vertical-align: top;
        text-align: center;
    }
.gf-row-holder {
    width: 398px !important;
}
.gf-row div.gf-row-name {
    width: 170px;
    overflow: hidden;
    text-align: left;
}
.gf-row div.gf-row-cm {
    width: 74px;
    text-align: right;
}
.gf-row div.gf-row-seg {
    width: 128px;
    font-size: 12px;
    text-align: right;
}
.gf-row div {
    width: 20px;
}
.cma-legend span {
    display: inline-block;
    width: 14px;
    height: 14px;
    margin-left: 10px;
}
.cma-both { background-color: rgba(51, 102, 0, 1); color: white; }
.cma-overlap { background-color: rgba(238, 156, 0, 1); }
.cma-icw { background-color: rgba(178, 206, 254, 1); }
.cma-self { background-color: black; }
</style>
</head>
";
    }
}
