// Stand-in for the GeneGenie.Gedcom library (not served): writes a database as a GEDCOM 5.5 file.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GeneGenie.Gedcom.Enums;

namespace GeneGenie.Gedcom
{
    /// <summary>
    /// This stub writes only the header, a fixed submitter, individuals with names, sex, birth,
    /// death, generic events and family links, and families with husband, wife and children. The
    /// GeneGenie.Gedcom writer also writes the library's other records and tags, such as family
    /// events, notes and sources.
    /// </summary>
    public static class GedcomRecordWriter
    {
        /// <summary>Writes HEAD, SUBM, every INDI and FAM, and TRLR. Pointers to records missing
        /// from the database are left out; FAMC/FAMS links come from the individual's links and
        /// from the families that name it.</summary>
        public static void OutputGedcom(GedcomDatabase database, string file)
        {
            using StreamWriter w = new StreamWriter(file, false, new UTF8Encoding(false)) { NewLine = "\r\n" };
            void L(int level, string tag, string value, bool always = false)
            {
                if (always || !string.IsNullOrWhiteSpace(value))
                    w.WriteLine(level + " " + tag + (string.IsNullOrWhiteSpace(value) ? "" : " " + value.Trim().Replace("\r", " ").Replace("\n", " ")));
            }
            string P(string id) => "@" + id + "@";

            GedcomHeader h = database.Header ?? new GedcomHeader();
            string app = string.IsNullOrWhiteSpace(h.ApplicationName) ? "GeneGenie" : h.ApplicationName;
            var inds = database.Individuals.Where(i => !string.IsNullOrEmpty(i.XRefID)).GroupBy(i => i.XRefID).Select(g => g.First()).ToList();
            var fams = database.Families.Where(f => !string.IsNullOrEmpty(f.XRefID)).GroupBy(f => f.XRefID).Select(g => g.First()).ToList();
            var indIds = inds.Select(i => i.XRefID).ToHashSet();
            var famIds = fams.Select(f => f.XRefID).ToHashSet();
            var childOf = fams.SelectMany(f => f.Children.Select(c => (c, f.XRefID))).ToLookup(x => x.c, x => x.XRefID);
            var spouseOf = fams.SelectMany(f => new[] { (f.Husband, f.XRefID), (f.Wife, f.XRefID) }).Where(x => x.Item1 != null).ToLookup(x => x.Item1, x => x.XRefID);

            L(0, "HEAD", null, true);
            L(1, "SOUR", app);
            L(2, "VERS", h.ApplicationVersion);
            L(2, "NAME", app);
            L(2, "DATA", h.SourceName);
            L(1, "DATE", DateTime.Now.ToString("d MMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant());
            L(1, "SUBM", "@SUBM@");
            L(1, "FILE", h.Filename);
            L(1, "GEDC", null, true);
            L(2, "VERS", "5.5");
            L(2, "FORM", "LINEAGE-LINKED");
            L(1, "CHAR", "UTF-8");
            L(0, "@SUBM@ SUBM", null, true);
            L(1, "NAME", app);

            foreach (GedcomIndividualRecord ind in inds)
            {
                L(0, P(ind.XRefID) + " INDI", null, true);
                foreach (GedcomName n in ind.Names.Distinct().Where(n => !string.IsNullOrWhiteSpace(n.Given) || !string.IsNullOrWhiteSpace(n.Surname)))
                {
                    L(1, "NAME", n.Name);
                    L(2, "GIVN", n.Given);
                    L(2, "SURN", n.Surname);
                }
                L(1, "SEX", ind.Sex.ToString().Substring(0, 1));
                foreach (GedcomIndividualEvent e in ind.Events)
                {
                    bool generic = e.EventType == GedcomEventType.GenericEvent;
                    L(1, e.EventType == GedcomEventType.Birth ? "BIRT" : e.EventType == GedcomEventType.Death ? "DEAT" : "EVEN", generic ? e.EventName : null, true);
                    L(2, "TYPE", e.Classification);
                    L(2, "DATE", e.Date?.DateString);
                    L(2, "PLAC", e.Place?.Name);
                }
                foreach (string f in ind.ChildIn.Select(l => l.Family).Concat(childOf[ind.XRefID]).Distinct().Where(famIds.Contains))
                    L(1, "FAMC", P(f));
                foreach (string f in ind.SpouseIn.Select(l => l.Family).Concat(spouseOf[ind.XRefID]).Distinct().Where(famIds.Contains))
                    L(1, "FAMS", P(f));
            }
            foreach (GedcomFamilyRecord fam in fams)
            {
                L(0, P(fam.XRefID) + " FAM", null, true);
                if (fam.Husband != null && indIds.Contains(fam.Husband)) L(1, "HUSB", P(fam.Husband));
                if (fam.Wife != null && indIds.Contains(fam.Wife)) L(1, "WIFE", P(fam.Wife));
                foreach (string c in fam.Children.Distinct().Where(c => c != null && indIds.Contains(c)))
                    L(1, "CHIL", P(c));
            }
            L(0, "TRLR", null, true);
        }
    }
}
