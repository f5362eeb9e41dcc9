// Stand-in for the GeneGenie.Gedcom library (not served): GEDCOM dates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GeneGenie.Gedcom.Data;

namespace GeneGenie.Gedcom
{
    /// <summary>A GEDCOM date value: optional qualifier (ABT, BEF, BET .. AND, FROM .. TO, ...),
    /// one or two dates of year, month or day precision, or a free-text date phrase.</summary>
    public class GedcomDate : GedcomRecord
    {
        private static readonly Dictionary<string, string> Qualifiers = new Dictionary<string, string>
        {
            ["ABT"] = "ABT", ["ABOUT"] = "ABT", ["CIRCA"] = "ABT", ["CA"] = "ABT", ["C"] = "ABT",
            ["EST"] = "EST", ["CAL"] = "CAL", ["BEF"] = "BEF", ["BEFORE"] = "BEF", ["AFT"] = "AFT",
            ["AFTER"] = "AFT", ["FROM"] = "FROM", ["TO"] = "TO", ["BET"] = "BET", ["BETWEEN"] = "BET", ["INT"] = "INT",
        };
        private string qualifier = "", phrase = "", text = "";
        private int[] part1, part2;   // {year, month, day}; 0 = not given

        public GedcomDate() { }
        public GedcomDate(GedcomDatabase database) { Database = database; }

        /// <summary>The first date in GEDCOM form ("12 MAR 1890"), or the text as given when unparseable.</summary>
        public string Date1 { get; private set; } = "";
        /// <summary>The first date as a DateTime (missing month/day taken as 1); null when unparseable.</summary>
        public DateTime? DateTime1 { get; private set; }

        public void ParseDateString(string dateString)
        {
            text = (dateString ?? "").Trim();
            qualifier = ""; part1 = part2 = null; DateTime1 = null;
            phrase = Regex.Match(text, @"\(([^)]*)\)").Groups[1].Value;
            string s = Regex.Replace(Regex.Replace(text, @"\([^)]*\)", " "), @"(\d{3,4})/\d{1,2}(?![\d/])", "$1"); // dual year 1750/51
            List<string> tokens = s.ToUpperInvariant().Split(new[] { ' ', '\t', ',', '-', '/', '.' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (tokens.Count > 0 && Qualifiers.TryGetValue(tokens[0], out string q)) { qualifier = q; tokens.RemoveAt(0); }
            int split = tokens.FindIndex(t => t == "AND" || t == "TO");
            if (split >= 0)
            {
                if (qualifier == "") qualifier = tokens[split] == "AND" ? "BET" : "FROM";
                part2 = ParsePart(tokens.Skip(split + 1).ToList());
                tokens = tokens.Take(split).ToList();
            }
            part1 = ParsePart(tokens);
            if (part1 == null || (split >= 0 && part2 == null)) { part1 = part2 = null; Date1 = text; return; }
            Date1 = Format(part1);
            DateTime1 = new DateTime(part1[0], Math.Max(part1[1], 1), Math.Max(part1[2], 1));
        }

        /// <summary>The value written on a DATE line.</summary>
        internal string DateString
        {
            get
            {
                if (part1 == null) return text == "" ? "" : "(" + text.Trim('(', ')').Replace("(", "").Replace(")", "") + ")";
                string s = (qualifier == "" ? "" : qualifier + " ") + Format(part1);
                if (part2 != null) s += (qualifier == "BET" ? " AND " : " TO ") + Format(part2);
                if (qualifier == "INT") s += " (" + phrase + ")";
                return s;
            }
        }

        private static string Format(int[] p) =>
            (p[2] > 0 ? p[2] + " " : "") + (p[1] > 0 ? StaticDateData.MonthNames.First()[p[1] - 1] + " " : "") + p[0];

        private static int MonthOf(string token)
        {
            string[] full = StaticDateData.MonthNames.ElementAt(1);
            for (int i = 0; i < 12; i++)
                if (token.Length >= 3 && full[i].ToUpperInvariant().StartsWith(token, StringComparison.Ordinal)) return i + 1;
            return 0;
        }

        /// <summary>Reads one date from tokens: a year of three or four digits, optionally a month
        /// (name or number) and a day, in day-month-year, month-day-year or year-month-day order.</summary>
        private static int[] ParsePart(List<string> tokens)
        {
            int month = 0, year = -1;
            List<int> rest = new List<int>();
            bool yearFirst = false;
            foreach (string t in tokens)
            {
                Match m = Regex.Match(t, @"^(\d{1,4})(ST|ND|RD|TH|S)?$");
                if (m.Success && m.Groups[1].Length >= 3)
                {
                    if (year >= 0) return null;
                    year = int.Parse(m.Groups[1].Value);
                    yearFirst = rest.Count == 0 && month == 0;
                }
                else if (m.Success) rest.Add(int.Parse(m.Groups[1].Value));
                else if (month == 0 && MonthOf(t) > 0) month = MonthOf(t);
                else if (t != "OF") return null;
            }
            int day = 0;
            if (year < 1) return null;
            if (month > 0 && rest.Count == 1) day = rest[0];
            else if (month == 0 && rest.Count == 1) month = rest[0];
            else if (month == 0 && rest.Count == 2 && yearFirst) { month = rest[0]; day = rest[1]; }
            else if (month == 0 && rest.Count == 2) { bool mdy = rest[1] > 12; month = mdy ? rest[0] : rest[1]; day = mdy ? rest[1] : rest[0]; }
            else if (rest.Count > 0) return null;
            if (month > 12 || (month == 0 && day > 0) || day > DateTime.DaysInMonth(year, Math.Max(month, 1))) return null;
            return new[] { year, month, day };
        }
    }
}
