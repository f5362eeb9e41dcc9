// Stand-in for the GeneGenie.Gedcom library (not served): reads a GEDCOM file into a database.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GeneGenie.Gedcom.Enums;
using GeneGenie.Gedcom.Parser.Enums;

namespace GeneGenie.Gedcom.Parser.Enums
{
    /// <summary>The character set named on the header's CHAR line.</summary>
    public enum GedcomCharset { Unknown, Utf8, Unicode, Ansel, Ansi, Ascii }
}

namespace GeneGenie.Gedcom.Parser
{
    public enum GedcomErrorState { NoError, CannotOpenFile, LevelExpected, TagExpected, LevelTooDeep }

    public class GedcomParser
    {
        public GedcomErrorState ErrorState { get; internal set; }
    }

    public class GedcomRecordReader
    {
        private class Node { public string Xref, Tag, Value; public List<Node> Kids = new List<Node>(); }
        private static readonly Regex LineRx = new Regex(@"^(\d{1,2})\s+(?:@([^@]+)@\s+)?([A-Za-z0-9_]+)(?: (.*))?$");

        public GedcomParser Parser { get; } = new GedcomParser();
        public GedcomDatabase Database { get; } = new GedcomDatabase();

        /// <summary>Reads the file; Parser.ErrorState tells whether it could be read and parsed.</summary>
        public static GedcomRecordReader CreateReader(string file)
        {
            GedcomRecordReader r = new GedcomRecordReader();
            List<Node> records = r.ParseLines(file);
            if (r.Parser.ErrorState == GedcomErrorState.NoError)
                foreach (Node n in records) r.Build(n);
            return r;
        }

        private List<Node> ParseLines(string file)
        {
            byte[] bytes;
            try { bytes = File.ReadAllBytes(file); }
            catch { Parser.ErrorState = GedcomErrorState.CannotOpenFile; return null; }
            string head = Encoding.Latin1.GetString(bytes, 0, System.Math.Min(bytes.Length, 4096));
            string ch = Regex.Match(head, @"^\s*1\s+CHAR\s+(\S+)", RegexOptions.Multiline).Groups[1].Value.ToUpperInvariant();
            GedcomCharset charset = ch == "UTF-8" || ch == "UTF8" ? GedcomCharset.Utf8 : ch == "UNICODE" ? GedcomCharset.Unicode : ch == "ANSEL" ? GedcomCharset.Ansel
                : ch == "ANSI" || ch == "IBMPC" ? GedcomCharset.Ansi : ch == "ASCII" ? GedcomCharset.Ascii : GedcomCharset.Unknown;
            Encoding enc = charset == GedcomCharset.Ansel || charset == GedcomCharset.Ansi || charset == GedcomCharset.Ascii
                ? Encoding.Latin1 : new UTF8Encoding(false);
            string text;
            using (StreamReader sr = new StreamReader(new MemoryStream(bytes), enc, true)) text = sr.ReadToEnd();

            Node root = new Node();
            List<Node> path = new List<Node> { root };   // path[k] is the open node at level k-1
            foreach (string raw in text.Split(new[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None))
            {
                string line = raw.Trim();
                if (line == "") continue;
                Match m = LineRx.Match(line);
                if (!m.Success)
                {
                    Parser.ErrorState = char.IsDigit(line[0]) ? GedcomErrorState.TagExpected : GedcomErrorState.LevelExpected;
                    return null;
                }
                int level = int.Parse(m.Groups[1].Value);
                if (level > path.Count - 1) { Parser.ErrorState = GedcomErrorState.LevelTooDeep; return null; }
                path.RemoveRange(level + 1, path.Count - level - 1);
                Node parent = path[level];
                string tag = m.Groups[3].Value.ToUpperInvariant(), value = m.Groups[4].Success ? m.Groups[4].Value : null;
                if (tag == "CONC" || tag == "CONT") { parent.Value += (tag == "CONT" ? "\n" : "") + value; continue; }
                Node n = new Node { Xref = m.Groups[2].Success ? m.Groups[2].Value : null, Tag = tag, Value = value };
                parent.Kids.Add(n);
                path.Add(n);
            }
            return root.Kids;
        }

        private static string V(Node n, string tag) => n?.Kids.FirstOrDefault(k => k.Tag == tag)?.Value;
        private static string X(string pointer) => pointer?.Trim().Trim('@');

        /// <summary>
        /// Only HEAD, INDI and FAM records are read in this stub. Within an individual it reads
        /// only names, sex, birth, death, generic EVEN events and FAMC/FAMS links, and within a
        /// family only spouses and children; every other record and tag is dropped. The
        /// GeneGenie.Gedcom reader also reads the other standard GEDCOM records and tags, such as
        /// sources, notes, repositories and further individual and family events.
        /// </summary>
        private void Build(Node n)
        {
            switch (n.Tag)
            {
                case "HEAD":
                    Node sour = n.Kids.FirstOrDefault(k => k.Tag == "SOUR");
                    Database.Header = new GedcomHeader { Filename = V(n, "FILE"), ApplicationName = sour?.Value, ApplicationVersion = V(sour, "VERS"), SourceName = V(sour, "DATA") };
                    break;
                case "INDI":
                    GedcomIndividualRecord ind = new GedcomIndividualRecord(Database);
                    if (n.Xref != null) ind.XRefID = n.Xref;
                    bool firstName = true;
                    foreach (Node k in n.Kids)
                    {
                        switch (k.Tag)
                        {
                            case "NAME":
                                Match m = Regex.Match(k.Value ?? "", @"^([^/]*)(?:/([^/]*)/?)?");
                                GedcomName name = firstName ? ind.Names[0] : new GedcomName();
                                if (!firstName) ind.Names.Add(name);
                                firstName = false;
                                name.Given = V(k, "GIVN") ?? m.Groups[1].Value.Trim();
                                name.Surname = V(k, "SURN") ?? m.Groups[2].Value.Trim();
                                break;
                            case "SEX":
                                string sex = (k.Value ?? "").Trim().ToUpperInvariant();
                                ind.Sex = sex == "M" ? GedcomSex.Male : sex == "F" ? GedcomSex.Female : GedcomSex.Undetermined;
                                break;
                            case "BIRT":
                            case "DEAT":
                            case "EVEN":
                                GedcomDate date = new GedcomDate(Database);
                                date.ParseDateString(V(k, "DATE"));
                                ind.Events.Add(new GedcomIndividualEvent
                                {
                                    Database = Database, Date = date, Classification = V(k, "TYPE"),
                                    EventType = k.Tag == "BIRT" ? GedcomEventType.Birth : k.Tag == "DEAT" ? GedcomEventType.Death : GedcomEventType.GenericEvent,
                                    EventName = k.Tag == "EVEN" ? k.Value : null,
                                    Place = new GedcomPlace { Database = Database, Name = V(k, "PLAC") },
                                });
                                break;
                            case "FAMC":
                            case "FAMS":
                                GedcomFamilyLink link = new GedcomFamilyLink { Database = Database, Family = X(k.Value), Individual = ind.XRefID };
                                (k.Tag == "FAMC" ? ind.ChildIn : ind.SpouseIn).Add(link);
                                break;
                        }
                    }
                    break;
                case "FAM":
                    GedcomFamilyRecord fam = new GedcomFamilyRecord { Husband = X(V(n, "HUSB")), Wife = X(V(n, "WIFE")) };
                    fam.Children.AddRange(n.Kids.Where(k => k.Tag == "CHIL").Select(k => X(k.Value)));
                    Database.Add(n.Xref ?? Database.GenerateXref("F"), fam);
                    break;
            }
        }
    }
}
