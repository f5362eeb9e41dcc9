// Stand-in for the GeneGenie.Gedcom library (not served): the database and its records.
using System.Collections.Generic;
using System.Linq;
using GeneGenie.Gedcom.Enums;

namespace GeneGenie.Gedcom
{
    public class GedcomRecord
    {
        public GedcomDatabase Database { get; set; }
        public int Level { get; set; }
        /// <summary>Cross-reference id without the surrounding @ signs.</summary>
        public string XRefID { get; set; }
    }

    public class GedcomDatabase
    {
        private readonly List<GedcomRecord> records = new List<GedcomRecord>();
        private int lastXref;

        public GedcomHeader Header { get; set; } = new GedcomHeader();
        public IEnumerable<GedcomIndividualRecord> Individuals => records.OfType<GedcomIndividualRecord>();
        public IEnumerable<GedcomFamilyRecord> Families => records.OfType<GedcomFamilyRecord>();

        public void Add(string xrefId, GedcomRecord record)
        {
            record.XRefID = xrefId;
            record.Database = this;
            if (!records.Contains(record)) records.Add(record);
        }

        /// <summary>A new id, prefix followed by a number, that no record holds yet.</summary>
        public string GenerateXref(string prefix)
        {
            string x;
            do x = prefix + ++lastXref; while (records.Any(r => r.XRefID == x));
            return x;
        }
    }

    public class GedcomHeader : GedcomRecord
    {
        public string Filename { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public string SourceName { get; set; }
    }

    public class GedcomIndividualRecord : GedcomRecord
    {
        /// <summary>Creates the individual with one empty name and adds it to the database.</summary>
        public GedcomIndividualRecord(GedcomDatabase database)
        {
            Names.Add(new GedcomName());
            database.Add(database.GenerateXref("I"), this);
        }

        public List<GedcomName> Names { get; } = new List<GedcomName>();
        public GedcomSex Sex { get; set; }
        public List<GedcomIndividualEvent> Events { get; } = new List<GedcomIndividualEvent>();
        public List<GedcomFamilyLink> ChildIn { get; } = new List<GedcomFamilyLink>();
        public List<GedcomFamilyLink> SpouseIn { get; } = new List<GedcomFamilyLink>();
        public GedcomIndividualEvent Birth => Events.FirstOrDefault(e => e.EventType == GedcomEventType.Birth);

        /// <summary>A detached family holding the children of every family this individual is a spouse in.</summary>
        public GedcomFamilyRecord GetAllChildren()
        {
            GedcomFamilyRecord all = new GedcomFamilyRecord();
            foreach (GedcomFamilyRecord f in Database.Families.Where(f => f.Husband == XRefID || f.Wife == XRefID))
                all.Children.AddRange(f.Children.Where(c => !all.Children.Contains(c)));
            return all;
        }
    }

    public class GedcomName : GedcomRecord
    {
        public string Given { get; set; } = "";
        public string Surname { get; set; } = "";
        /// <summary>The NAME line value, "Given /Surname/".</summary>
        public string Name => ((Given ?? "") + " /" + (Surname ?? "") + "/").Trim();
    }

    public class GedcomPlace : GedcomRecord
    {
        public string Name { get; set; }
    }

    public class GedcomIndividualEvent : GedcomRecord
    {
        public GedcomEventType EventType { get; set; }
        public string EventName { get; set; }
        public string Classification { get; set; }
        public GedcomDate Date { get; set; }
        public GedcomPlace Place { get; set; }
    }

    /// <summary>
    /// This stub keeps only the spouses, the children and StartStatus of a family. The library's
    /// family record also carries family events such as marriage.
    /// </summary>
    public class GedcomFamilyRecord : GedcomRecord
    {
        public string Husband { get; set; }
        public string Wife { get; set; }
        public List<string> Children { get; } = new List<string>();
        public MarriageStartStatus StartStatus { get; set; }
    }

    public class GedcomFamilyLink : GedcomRecord
    {
        public string Family { get; set; }
        public string Individual { get; set; }
    }
}
