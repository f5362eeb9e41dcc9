using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DatabaseCore;
using ElvoNo.ASDA;
using Xunit;

namespace AlnoTro.Tests
{
    public class CMAToolTests
    {
        internal static string Fixture(string name) => Sites.Fixture(Path.Combine("CMA", name));

        static CMATool NewTool()
        {
            var tool = new CMATool();
            tool.Options.KitID = "KA";
            tool.Options.mincM = 5;
            tool.Options.maxcM = 400;
            tool.Options.minSNPs = 500;
            return tool;
        }

        // Kit A's data: M1-M2 and M2-M3 overlap on 3 and share matches, M1-M3 overlap on X only,
        // M1-M7 only share matches; M4 has no shared match, M5's segment is under minSNPs and M6
        // is over maxcM.
        static void AssertReport(CMATool tool, string ancestorsM1M3)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            tool.WriteData("Kit A", dir, out string file);
            string csv = File.ReadAllText(file.Replace(".html", "_pairs.csv"));
            Assert.Equal("name1,cM1,name2,cM2,chromosome,start,end,icw,ancestors\n\"Alice Smith\",120.50,\"Bob Jones\",80.00,3,20000000,30000000,Yes,\"\"\n"
                + "\"Alice Smith\",120.50,\"Carol White\",60.00,X,10000000,15000000,No,\"" + ancestorsM1M3 + "\"\n\"Alice Smith\",120.50,\"Gina Gray\",50.00,,,,Yes,\"\"\n"
                + "\"Bob Jones\",80.00,\"Carol White\",60.00,3,35000000,40000000,Yes,\"\"\n", csv.Replace("\r", ""));
            Assert.Equal("M1 M2 M3 M7", Rows(file));
            Assert.Contains("class='cma-icw' data-kit-one-id='M7' data-kit-two-id='M1'", File.ReadAllText(file));

            tool.Options.Chromosome = 23;
            tool.WriteData("Kit A", Directory.CreateTempSubdirectory().FullName, out file);
            Assert.Equal("M1 M3", Rows(file));
            Assert.Contains("class='cma-overlap' data-kit-one-id='M1' data-kit-two-id='M3'", File.ReadAllText(file));

            tool.Options.Chromosome = 0;
            tool.Options.IncludeNonICW = true;
            tool.WriteData("Kit A", Directory.CreateTempSubdirectory().FullName, out file);
            Assert.Equal("M1 M2 M3 M4 M7", Rows(file));
        }

        static string Rows(string file) => string.Join(" ", Regex.Matches(File.ReadAllText(file), "data-kit-id='(\\w+)'").Select(m => m.Groups[1].Value));

        static string[][] Csv(string name) => File.ReadLines(Fixture(name)).Skip(1).Select(l => l.Split(',')).ToArray();

        /// <summary>Stores kit A's matches, shared matches and segments (the fixture files) through DBManager's own writers.</summary>
        internal static void StoreKitA(DBManager db)
        {
            foreach (var m in Csv("Kit_A_Family_Finder_Matches.csv"))
                db.AddFTDNA_matchitem2(new FTDNA_Matches2() { eKit1 = "KA", eKit2 = m[11], Name = m[0], totalCM = m[4], totalCMf = float.Parse(m[4]) });
            foreach (var i in Csv("Kit_A_ICW.csv"))
                db.AddFTDNA_icw2(new FTDNA_ICW2() { eKitKit = "KA", eKitMatch1 = i[5], eKitMatch2 = i[6] });
            foreach (var c in Csv("Kit_A_ChromosomeBrowser.csv"))
                db.AddFTDNA_Chromo2(new FTDNA_Chromo2() { eKit1 = "KA", eKit2 = c[7], chromosome = c[2] == "X" ? 23 : int.Parse(c[2]), p1 = int.Parse(c[3]), p2 = int.Parse(c[4]), cmfloat = float.Parse(c[5]), snpsI = int.Parse(c[6]) });
        }

        [Fact]
        public void FromDatabase()
        {
            var db = new DBManager() { ExportDir = Directory.CreateTempSubdirectory().FullName };
            db.initDB("cma.db", true);
            StoreKitA(db);
            foreach (string m in new[] { "M1", "M3" })
                db.Add_DGIndividual(new DGIndividual() { source = "FTDNA", personId = "P" + m, surname = "O'Neil", given = "John", treeid = db.Add_DGTree(new DGTree() { source = "FTDNA", treeid = "T" + m, matchID = m }) });

            var tool = NewTool();
            tool.Matches = db.GetCMAMatch("KA", "FTDNA").ToDictionary(x => x.MatchID);
            tool.ICWs = db.GetCMAICW("KA", 5, 400, "FTDNA");
            tool.Chromos = db.GetCMAChromo("KA", "FTDNA", 5, 400);
            tool.Ancestors = db.GetCLAncestor("KA", "FTDNA", 5, 400, "");
            AssertReport(tool, "John O'Neil");
        }

        [Fact]
        public void FromFiles()
        {
            var tool = NewTool();
            Assert.Equal("", tool.ReadMatches(Fixture("Kit_A_Family_Finder_Matches.csv"), "FTDNA"));
            Assert.Equal("", tool.ReadICWs(Fixture("Kit_A_ICW.csv"), "FTDNA"));
            Assert.StartsWith("Can not find required Chromosome column", tool.ReadChromos(Fixture("Kit_A_ICW.csv"), "FTDNA"));
            Assert.StartsWith("Unable to open", tool.ReadChromos(Fixture("none.csv"), "FTDNA"));
            Assert.Equal("", tool.ReadChromos(Fixture("Kit_A_ChromosomeBrowser.csv"), "FTDNA"));
            AssertReport(tool, "");
        }
    }
}
