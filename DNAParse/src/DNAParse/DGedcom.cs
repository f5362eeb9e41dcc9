/*
 * Builds GEDCOM family-tree data with the GeneGenie.Gedcom library and writes DNA-tree data out as
 * CSV rows. LoadWikiTree fetches a WikiTree ancestor list as JSON and fills two stores at once:
 * the GEDCOM database gd and the dgil map of DGIndividual rows. DGSaveToDB passes those rows to
 * eh, and DGCreateCSV reads them back from eh and walks them with WritePerson. CreateCluster fills
 * IdLookup from grouped ancestors first; AddIndiParents and AddChildren then call AddIndi and
 * AddFamily, which use IdLookup so that duplicates land on one record. Most methods report failure
 * as a status string rather than by throwing.
 */
using DatabaseCore;
using DGC;
using ElvoNo.CLM3D;
using GeneGenie.Gedcom;
using GeneGenie.Gedcom.Data;
using GeneGenie.Gedcom.Enums;
using GeneGenie.Gedcom.Parser;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace DNAParse
{
    /// <summary>
    /// Holds one GEDCOM database plus the lookups below, and GatherBase supplies eh (the tree and
    /// individual store), doRequest and ExportDir. State builds up across calls, so one instance is
    /// meant to be loaded or clustered and then saved or exported.
    /// </summary>
    class DGedcom : GatherBase
    {
        /// <summary>
        /// The GEDCOM database that every add, link and save works on. The file constructor
        /// replaces it through LoadFile, and only a successful read sets it.
        /// </summary>
        private GedcomDatabase gd;
        /// <summary>
        /// Maps an incoming person id to the XRefID of the record that stands for it. AddIndi adds
        /// an entry when it finds a duplicate under another id, and CreateCluster maps each id in
        /// an ancestor group to the group's first id. AddIndiParents and AddChildren translate ids
        /// through it before linking families.
        /// </summary>
        private Dictionary<string, string> IdLookup = new Dictionary<string, string>();
        /// <summary>
        /// personId to DGIndividual. LoadWikiTree fills it, keeping the first entry for a repeated
        /// id. DGCreateCSV clears it and reloads it from eh. WritePerson and DGSaveToDB read it.
        /// </summary>
        private Dictionary<string, DGIndividual> dgil = new Dictionary<string, DGIndividual>();
        private Dictionary<string, string> DGMatch = new Dictionary<string, string>();
        private string matchid = "";

        public DGedcom()
        {
            gd = new GedcomDatabase();
        }
        public DGedcom(string exportDir, string dbName) : base(exportDir, dbName, "")
        {
            gd = new GedcomDatabase();
        }
        /// <summary>
        /// The database comes only from the file; the status text that LoadFile returns is dropped
        /// here.
        /// </summary>
        public DGedcom(string file)
        {
            LoadFile(file);
        }

        /// <summary>
        /// Returns a message instead of throwing when the parser reports an error, and in that case
        /// leaves gd as it was.
        /// </summary>
        public string LoadFile(string file)
        {
            GedcomRecordReader reader = GedcomRecordReader.CreateReader(file);
            if (reader.Parser.ErrorState != GedcomErrorState.NoError)
            {
                return String.Format("Could not read file, encountered error {0}", reader.Parser.ErrorState);
            }
            gd = reader.Database;
            return "Success";
        }

        /// <summary>
        /// Writes every record now in gd, including families added by AddFamily or LoadWikiTree, to
        /// the given path.
        /// </summary>
        public string SaveFile(string file)
        {
            GedcomRecordWriter.OutputGedcom(gd, file);
            return "Success";
        }

        /// <summary>
        /// Add an individual to the Gedcom database. Will first check if the individual already exists.
        /// </summary>
        /// <param name="id">Id for the individual</param>
        /// <param name="given">Given name</param>
        /// <param name="surname">Surname</param>
        /// <param name="gender">Gender</param>
        /// <param name="birthDate">Birth Date</param>
        /// <param name="birthPlace">Birth Place</param>
        /// <param name="isAlive">Is Alive, true or false</param>
        /// <param name="deathDate">Death Date</param>
        /// <param name="deathPlace">Death Place</param>
        public string AddIndi(string id, string given, string surname, string gender, string birthDate, string birthPlace, bool isAlive, string deathDate, string deathPlace, string matchId)
        {
            #region search
            try
            {
                // A person counts as a duplicate when the XRefID is the same. It also counts when
                // the first name matches ignoring dots and case, the surname matches ignoring
                // apostrophes and case, and the first four characters of the birth date match. A
                // missing or shorter-than-four-character date on either side is no date match
                // rather than a throw, so the search goes on to the record with the same id. A
                // missing name or birth record still throws, and the catch below treats that as
                // not found.
                GedcomIndividualRecord found = gd.Individuals.FirstOrDefault(f => f.XRefID == id || (f.Names[0].Given.Replace(".", "").ToUpper() == given.Replace(".", "").ToUpper() && f.Names[0].Surname.Replace("'", "").ToUpper() == surname.Replace("'", "").ToUpper() && birthDate?.Length >= 4 && f.Birth.Date.Date1?.StartsWith(birthDate.Substring(0, 4), StringComparison.Ordinal) == true));
                // With a match, nothing is added. The caller's id is mapped to the existing record
                // so that later family links made through IdLookup point at that record.
                if (found != null)
                {
                    //Reference the ID of the found individual by the given id
                    if (found.XRefID != id && !IdLookup.ContainsKey(id))
                    {
                        // Only the first mapping for an id is kept, so a second duplicate hit
                        // under the same id does not throw on Add.
                        IdLookup.Add(id, found.XRefID);
                    }
                    return "Duplicate";
                }
            }
            catch { }
            #endregion
            //Add the individual
            GedcomIndividualRecord ind = new GedcomIndividualRecord(gd);
            // The caller's id becomes the XRefID, which is the key that the duplicate search,
            // AddFamily and IdLookup all compare against.
            ind.XRefID = id;
            GedcomName indName = ind.Names[0];
            indName.Given = given;
            indName.Surname = surname;
            ind.Names.Add(indName);
            try
            {
                // Only the exact strings "Male" and "Female" set a sex; any other value, including
                // the "Unknown" that the cluster methods pass, gives Undetermined.
                switch (gender)
                {
                    case "Male":
                        ind.Sex = GedcomSex.Male;
                        break;
                    case "Female":
                        ind.Sex = GedcomSex.Female;
                        break;
                    default:
                        ind.Sex = GedcomSex.Undetermined;
                        break;
                }
            }
            catch
            {
                ind.Sex = GedcomSex.Undetermined;
            }
            //0 INDI - individual element begins - level 0
            //1 BIRT - Birth event - level1
            //2 DATE - Event date - level 2
            //2 PLAC - Event place - level 2

            GedcomDate birthDt = new GedcomDate(gd);
            // A date the parser rejects leaves an empty date, so the birth event is still added
            // below.
            try { birthDt.ParseDateString(birthDate);  } catch { }
            GedcomPlace birthPl = new GedcomPlace();
            try { birthPl.Name = birthPlace; birthPl.Database = gd; } catch { }

            // A birth event is added even when both date and place are empty, so every individual
            // added here has one.
            ind.Events.Add(new GedcomIndividualEvent() { Database = gd, Date = birthDt, EventType = GedcomEventType.Birth, Place = birthPl});
            // The death event and the DNA kit event are built only when isAlive is false. Both
            // cluster callers always pass false.
            if (!isAlive)
            {
                GedcomDate deathDt = new GedcomDate(gd);
                try { if (deathDate != null) deathDt.ParseDateString(deathDate); } catch { }
                GedcomPlace deathPl = new GedcomPlace();
                try { deathPl.Name = deathPlace; deathPl.Database = gd; } catch { }

                ind.Events.Add(new GedcomIndividualEvent() { Database = gd, Date = deathDt, EventType = GedcomEventType.Death, Place = deathPl});
                // The match id is stored as the name of an untyped event classified "DNA Kit",
                // which keeps the kit reference inside the GEDCOM output.
                if (matchId != null)
                {
                    GedcomIndividualEvent ama = new GedcomIndividualEvent();
                    ama.EventName = matchId;
                    ama.Classification = "DNA Kit";
                    ind.Events.Add(ama);
                }
            }
            return "Success";
        }

        /// <summary>
        /// Add a family.  If there was no father or mother I'm pretty sure you can just leave them out.
        /// </summary>
        /// <param name="childId">Child ID</param>
        /// <param name="fatherId">Father's ID</param>
        /// <param name="motherId">Mother's ID</param>
        public string AddFamily(string childId, string fatherId, string motherId)
        {
            // With neither parent present (null or "0"), no family is made and the call still
            // reports success.
            if ((fatherId == null || fatherId.Equals("0")) && (motherId == null || motherId.Equals("0"))) return "Success";
            //I'm only going to search against the father and mother in a family to see if this child is already there.
            string famXrefId = "";

            // A family matches only when both husband and wife ids are equal, so a null father
            // matches a family that has no husband. The family is not found by child.
            GedcomFamilyRecord found = gd.Families.FirstOrDefault(f => f.Husband == fatherId && f.Wife == motherId);
            if (found != null && found.Husband == fatherId && found.Wife == motherId)
            {
                //found + exist
                string existing = found.Children.FirstOrDefault(c => c == childId);
                // Returns "Duplicate" when the child id is already listed, so repeated calls from
                // the recursive cluster walk do not add the child twice.
                if (existing != null && existing == childId)
                {
                    return "Duplicate";
                }
                //found + does not exist
                famXrefId = found.XRefID;
                // The back link on the child record is made only if an individual with that id
                // already exists. The child id is still added to the family's list below either
                // way.
                GedcomIndividualRecord child = gd.Individuals.FirstOrDefault(f => f.XRefID.Equals(childId));
                if (child != null)
                {
                    GedcomFamilyLink link = new GedcomFamilyLink();
                    link.Database = gd;
                    link.Family = famXrefId;
                    link.Individual = child.XRefID;
                    child.ChildIn.Add(link);
                }
                found.Children.Add(childId);
                return "Success";
            }
            else
            {
                //not found only create new
                GedcomFamilyRecord fam = new GedcomFamilyRecord();
                // Each new family gets a fresh FAM xref from the database. The spouse and child
                // links below all carry it, so it must be set before they are built.
                famXrefId = gd.GenerateXref("FAM");
                fam.Level = 0;
                fam.Database = gd;
                fam.XRefID = famXrefId;
                GedcomIndividualRecord husb = null;
                GedcomIndividualRecord wife = null;
                // Here, unlike the early exit above, an empty string also counts as no parent.
                if (!string.IsNullOrEmpty(fatherId) && !fatherId.Equals("0"))
                {
                    fam.Husband = fatherId;
                    husb = gd.Individuals.FirstOrDefault(f => f.XRefID.Equals(fatherId));
                    if (husb != null)
                    {
                        GedcomFamilyLink link = new GedcomFamilyLink();
                        link.Database = gd;
                        link.Family = famXrefId;
                        link.Individual = husb.XRefID;
                        husb.SpouseIn.Add(link);
                    }
                }
                if (!string.IsNullOrEmpty(motherId) && !motherId.Equals("0"))
                {
                    fam.Wife = motherId;
                    wife = gd.Individuals.FirstOrDefault(f => f.XRefID.Equals(motherId));
                    if (wife != null)
                    {
                        GedcomFamilyLink link = new GedcomFamilyLink();
                        link.Database = gd;
                        link.Family = famXrefId;
                        link.Individual = wife.XRefID;
                        wife.SpouseIn.Add(link);
                    }
                }
                fam.StartStatus = MarriageStartStatus.Unknown;
                GedcomIndividualRecord child = gd.Individuals.FirstOrDefault(f => f.XRefID.Equals(childId));
                if (child != null)
                {
                    GedcomFamilyLink link = new GedcomFamilyLink();
                    link.Database = gd;
                    link.Family = famXrefId;
                    link.Individual = child.XRefID;
                    child.ChildIn.Add(link);
                }
                fam.Children.Add(childId);
                // The family is added to gd only after all links are built.
                gd.Add(famXrefId, fam);

                return "Success";
            }
        }

        /// <summary>
        /// Fetches the ancestors of one WikiTree id and adds them to gd and dgil, and stores a
        /// DGTree row through eh. Any uncaught failure, such as bad JSON or a missing Father or
        /// Mother field, ends in "Error".
        /// </summary>
        public string LoadWikiTree(string id, string username = "", string password = "")
        {
            // -1 marks that no tree row has been stored yet; the first ancestor seen triggers the
            // insert below.
            int treeidnum = -1;
            DGTree t = new DGTree();
            t.name = id;
            t.treeid = id;
            t.treeurl = "";
            t.CreateDate = DateTime.Now;
            t.UpdateDate = DateTime.Now;
            t.matchID = id;
            t.source = "WikiTree";
            try
            {
                // The WIKIID placeholder in the resource string is replaced by the requested id,
                // and the response is parsed as a JSON array whose first element carries status
                // and ancestors.
                string wikicsv = doRequest(WikiTreeResource.GetAncestors.Replace("WIKIID",id),true);
                JToken wikijson = JToken.Parse(wikicsv);
                JToken firstresult = wikijson[0];
                // The service's "Invalid user" status means the id was not accepted, which is
                // reported separately from a general error.
                if (firstresult["status"].ToString().Equals("Invalid user"))
                    return "Invalid WikiTree ID";
                GedcomHeader gdh = new GedcomHeader();
                gdh.Filename = id + ".ged";
                gdh.ApplicationName = "AlnoTro";
                gdh.ApplicationVersion = "3.0";
                gdh.SourceName = "WikiTree";
                gd.Header = gdh;
                
                foreach (JToken indi in wikijson[0]["ancestors"])
                {
                    //Person table
                    DGIndividual i = new DGIndividual();
                    GedcomIndividualRecord ind = new GedcomIndividualRecord(gd);
                    ind.XRefID = indi["Id"].ToString();
                    i.personId = indi["Id"].ToString();
                    // The first ancestor in the list becomes the tree's base person. Add_DGTree's
                    // return value is then shared by every DGIndividual from this call.
                    // DGCreateCSV later starts its walk from that base person.
                    if (treeidnum == -1) {
                        t.basePersonId = i.personId;
                        treeidnum = eh.Add_DGTree(t); }
                    i.treeid = treeidnum;
                    i.source = t.source;
                    try
                    {
                        // A missing RealName leaves the name unset; a missing LastNameAtBirth only
                        // skips the surname.
                        GedcomName indName = ind.Names[0];
                        indName.Given = indi["RealName"].ToString();
                        try
                        {
                            indName.Surname = indi["LastNameAtBirth"].ToString();
                        }
                        catch (Exception ee) { }
                        ind.Names.Add(indName);
                        i.given = indName.Given;
                        i.surname = indName.Surname;
                    }
                    catch (Exception ase) { }
                    try
                    {
                        string gender = indi["Gender"].ToString();
                        if (gender.Equals("Male")) ind.Sex = GedcomSex.Male;
                        else if (gender.Equals("Female")) ind.Sex = GedcomSex.Female;
                        else ind.Sex = GedcomSex.Undetermined;
                        // The one-letter sex is the first letter of the enum name: "M", "F" or
                        // "U". When Gender is missing, the catch sets the record to Undetermined
                        // but leaves i.sex unset.
                        i.sex = ind.Sex.ToString().Substring(0, 1);
                    }
                    catch
                    {
                        ind.Sex = GedcomSex.Undetermined;
                    }

                    //0 INDI - individual element begins - level 0
                    //1 BIRT - Birth event - level1
                    //2 DATE - Event date - level 2
                    //2 PLAC - Event place - level 2
                    GedcomDate birthDt = new GedcomDate(gd);
                    {
                        // WikiTree dates are "yyyy-MM-dd", with zeros for unknown parts.
                        // "1850-00-00" is cut to "1850" and "1850-03-00" to "1850-03". The
                        // "-00-00" test must come first because such dates also end in "-00".
                        string dts = "";
                        try
                        {
                            dts = indi["BirthDate"].ToString();
                            if (dts.EndsWith("-00-00")) dts = dts.Substring(0, 4);
                            else if (dts.EndsWith("-00")) dts = dts.Substring(0, 7);
                            // An empty date falls back to the decade field. In that case
                            // i.birthdate stays unset, so the CSV gets no birth date.
                            if (string.IsNullOrEmpty(dts)) birthDt.ParseDateString(indi["BirthDateDecade"].ToString());
                            else {
                                DateTime? dtx = GetWikiDate(dts);
                                // Partial or non-standard dates such as "1850" or "1850-03" go to
                                // the GEDCOM parser as they are and are kept as text, without
                                // birthdt1.
                                if (dtx == null)
                                {
                                    birthDt.ParseDateString(dts);
                                    i.birthdate = dts;
                                }
                                else
                                {
                                    DateTime dtz = dtx.Value;
                                    // Full dates are rewritten in "yyyy MMM d" form. For example,
                                    // "1850-03-07" becomes "1850 Mar 7". The month name is the
                                    // English one whatever the current culture, as the date parser
                                    // reads it.
                                    string dtf = dtz.ToString("yyyy MMM d", System.Globalization.CultureInfo.InvariantCulture);
                                    birthDt.ParseDateString(dtf);
                                    i.birthdt1 = dtz;
                                    i.birthdate = dtf;
                                }
                            }
                        }
                        catch { }
                    }
                    GedcomPlace birthPl = new GedcomPlace();
                    // The place is set only if BirthLocation exists; otherwise the name stays
                    // empty, and that empty name is copied to i.birthplace below.
                    try { birthPl.Name = indi["BirthLocation"].ToString(); birthPl.Database = gd; } catch { }

                    ind.Events.Add(new GedcomIndividualEvent() { Database = gd, Date = birthDt, EventType = GedcomEventType.Birth, Place = birthPl });
                    i.birthplace = birthPl.Name;
                    try
                    {
                        // IsLiving "0" builds a death event. Any other value, or a missing field
                        // (caught below), gives no death event.
                        if (indi["IsLiving"].ToString().Equals("0")) //If not living
                        {
                            GedcomDate deathDt = new GedcomDate(gd);
                            {
                                string dts = "";
                                try
                                {
                                    // Same trimming, decade fallback and "yyyy MMM d" rewrite as
                                    // the birth date above.
                                    dts = indi["DeathDate"].ToString();
                                    if (dts.EndsWith("-00-00")) dts = dts.Substring(0, 4);
                                    else if (dts.EndsWith("-00")) dts = dts.Substring(0, 7);
                                    if (string.IsNullOrEmpty(dts)) deathDt.ParseDateString(indi["DeathDateDecade"].ToString());
                                    else
                                    {
                                        DateTime? dtx = GetWikiDate(dts);
                                        if (dtx == null)
                                        {
                                            deathDt.ParseDateString(dts);
                                            i.deathdate = dts;
                                        }
                                        else
                                        {
                                            DateTime dtz = dtx.Value;
                                            string dtf = dtz.ToString("yyyy MMM d", System.Globalization.CultureInfo.InvariantCulture);
                                            i.deathdt1 = dtz;
                                            i.deathdate = dtf;
                                            deathDt.ParseDateString(dtf);
                                        }
                                    }
                                }
                                catch { }
                            }
                            GedcomPlace deathPl = new GedcomPlace();
                            try { deathPl.Name = indi["DeathLocation"].ToString(); deathPl.Database = gd; } catch { }

                            ind.Events.Add(new GedcomIndividualEvent() { Database = gd, Date = deathDt, EventType = GedcomEventType.Death, Place = deathPl });
                            i.deathplace = deathPl.Name;
                        }
                    }
                    catch
                    {
                    }
                    // Father and Mother ids are required: a missing field throws out of the loop
                    // and the whole call returns "Error". WikiTree gives "0" for an unknown
                    // parent.
                    i.fatherId = indi["Father"].ToString();
                    i.motherId = indi["Mother"].ToString();

                    // If an id shows up twice in the list, the first DGIndividual is kept.
                    if (!dgil.ContainsKey(i.personId)) dgil.Add(i.personId, i);
                }

                //Above essentially adds all the individuals
                //Below adds the family links

                for (JToken indi = wikijson[0]["ancestors"].First; indi != null; indi = indi.Next)
                {
                    string fatherId = indi["Father"].ToString();
                    string motherId = indi["Mother"].ToString();

                    // At least one known parent is needed. Each qualifying ancestor gets its own
                    // new family record, holding that ancestor as its only child.
                    if (!fatherId.Equals("0") || !motherId.Equals("0"))
                    {
                        GedcomIndividualRecord husb = null;
                        GedcomIndividualRecord wife = null;
                        GedcomFamilyRecord fam = new GedcomFamilyRecord();
                        string famXrefId = gd.GenerateXref("FAM");
                        fam.Level = 0;
                        fam.Database = gd;
                        fam.XRefID = famXrefId;
                        if (!fatherId.Equals("0") && !fatherId.Equals(""))
                        {
                            fam.Husband = fatherId;
                            husb = gd.Individuals.FirstOrDefault(f => f.XRefID.Equals(fatherId));
                            if (husb != null)
                            {
                                GedcomFamilyLink link = new GedcomFamilyLink();
                                link.Database = gd;
                                link.Family = famXrefId;
                                link.Individual = husb.XRefID;
                                husb.SpouseIn.Add(link);
                            }
                        }
                        if (!motherId.Equals("0") && !motherId.Equals(""))
                        {
                            fam.Wife = motherId;
                            wife = gd.Individuals.FirstOrDefault(f => f.XRefID.Equals(motherId));
                            if (wife != null)
                            {
                                GedcomFamilyLink link = new GedcomFamilyLink();
                                link.Database = gd;
                                link.Family = famXrefId;
                                link.Individual = wife.XRefID;
                                wife.SpouseIn.Add(link);
                            }
                        }
                        fam.StartStatus = MarriageStartStatus.Unknown;
                        // Only the family side records the child here; no ChildIn link is added to
                        // the child's record, unlike AddFamily.
                        fam.Children.Add(indi["Id"].ToString());
                        gd.Add(famXrefId, fam);
                    }

                }
                return "Success";
            }
            catch (Exception e) { }
            return "Error";
        }
        /// <summary>
        /// Returns a DateTime only for a 10-character "yyyy-MM-dd" string, e.g. "1850-03-07" gives
        /// 7 March 1850. Other lengths, misplaced dashes or impossible values such as month 13 end
        /// up null, and the caller then keeps the text.
        /// </summary>
        private DateTime? GetWikiDate(string dts)
        {
            try
            {
                if (dts.Length == 10)
                {
                    if (dts.Substring(4,1).Equals("-") && dts.Substring(7,1).Equals("-")) {
                        return new DateTime(int.Parse(dts.Substring(0, 4)), int.Parse(dts.Substring(5, 2)), int.Parse(dts.Substring(8, 2)));
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Adds clustered ancestors, their forebears and the lines down to each DNA match into gd,
        /// under a new header.
        /// </summary>
        public void CreateCluster(string fileName,
            IEnumerable<KeyValuePair<CL_Ancestor, AncestorStats>> ancestorsInCluster,
            List<CL_Ancestor> ancestors)
        {
            // Create Account
            GedcomHeader header = new GedcomHeader();
            header.Filename = fileName;
            header.ApplicationName = "AlnoTro";
            header.ApplicationVersion = "3.0";
            header.SourceName = "AlnoTro CLM";

            // Create and populate the database   
            gd.Header = header;

            // Create ID lookups for the personIds contained within a 
            //  common ancestor group.
            int personGroupCount = 0;
            // All of IdLookup must be filled before any individual is added, because AddIndi,
            // AddIndiParents and AddChildren consult it. For example, group ids ["A1","B7","C3"]
            // map B7 and C3 to A1.
            foreach (var ancestor in ancestorsInCluster)
            {
                string baseId = ancestor.Value.PersonIds[0];
                foreach (var personId in ancestor.Value.PersonIds)
                {
                    if (!IdLookup.ContainsKey(personId) && !personId.Equals(baseId))
                        IdLookup.Add(personId, baseId);
                }
            }
            foreach (var ancestor in ancestorsInCluster)
            {
                personGroupCount++;
                
                // Adds the cluster ancestor and, recursively, every parent found in the ancestors
                // list.
                AddIndiParents(ancestor.Key, ancestors);
                // For each match in the group, the entries of that match's tree with the same Key
                // are found. The walk then goes down from each one to reach the match.
                foreach (var mid in ancestor.Value.MatchIDs)
                {
                    foreach (CL_Ancestor a in ancestors.Where(a => a.MatchID == mid && a.Key == ancestor.Key.Key))
                    {
                        AddChildren(a, ancestors);
                    }
                }
            }
        }

        /// <summary>
        /// Goes up the tree depth-first. Each person is added before their parents, and the family
        /// link is made after both parent branches have been added, so AddFamily can find the
        /// parent records to link.
        /// </summary>
        public void AddIndiParents(CL_Ancestor person, List<CL_Ancestor> ancestors)
        {
            string pid = person.PersonId;
            // The sex is always "Unknown" and isAlive is false, so AddIndi adds a death event but
            // no kit event (matchId is null).
            AddIndi(pid, person.Given, person.Surname, "Unknown",
                person.BirthDate, person.BirthPlace, false,
                person.DeathDate, person.DeathPlace, null);
            if (!string.IsNullOrEmpty(person.FatherId))
            {
                try
                {
                    // First throws when a parent id is not in the list. The catch skips that
                    // branch, but the family link below still uses the id.
                    CL_Ancestor father = ancestors.First(x => x.PersonId == person.FatherId);
                    AddIndiParents(father, ancestors);

                }
                catch { }
            }
            if (!string.IsNullOrEmpty(person.MotherId))
            {
                try
                {
                    CL_Ancestor mother = ancestors.First(x => x.PersonId == person.MotherId);
                    AddIndiParents(mother, ancestors);

                }
                catch { }
            }
            if (!string.IsNullOrEmpty(person.FatherId) || !string.IsNullOrEmpty(person.MotherId))
            {
                // Ids go through IdLookup as in AddChildren, so a person or parent that AddIndi
                // found as a duplicate under another id is linked to the record that exists.
                AddFamily(pid != null && IdLookup.ContainsKey(pid) ? IdLookup[pid] : pid,
                    person.FatherId != null && IdLookup.ContainsKey(person.FatherId) ? IdLookup[person.FatherId] : person.FatherId,
                    person.MotherId != null && IdLookup.ContainsKey(person.MotherId) ? IdLookup[person.MotherId] : person.MotherId);
            }
        }

        /// <summary>
        /// Goes down the tree depth-first. It takes every entry whose father or mother id equals
        /// this person's id, adds it and its family, then recurses into its own children.
        /// </summary>
        public void AddChildren(CL_Ancestor person, List<CL_Ancestor> ancestors)
        {
            foreach (CL_Ancestor child in ancestors.Where(x => x.MotherId == person.PersonId || x.FatherId == person.PersonId))
            {
                string chid = child.PersonId;
                string matchid = null;
                // Only entries with RelId 1 pass their MatchID, so the "DNA Kit" event appears
                // only on those records.
                if (child.RelId == 1) { matchid = child.MatchID; }

                // The child is added under its mapped id when one exists, so a person shared by
                // several trees in a group becomes one record.
                if (IdLookup.ContainsKey(child.PersonId))
                    chid = IdLookup[child.PersonId];

                AddIndi(chid, child.Given, child.Surname, "Unknown",
                    child.BirthDate, child.BirthPlace, false,
                    child.DeathDate, child.DeathPlace, matchid);
                string faid = child.FatherId;
                if (faid != null && (IdLookup.ContainsKey(faid)))
                    faid = IdLookup[child.FatherId];

                string moid = child.MotherId;
                if (moid != null && (IdLookup.ContainsKey(moid)))
                    moid = IdLookup[child.MotherId];

                AddFamily(chid, faid, moid);

                // Recursion is on the unmapped child entry, so its children are matched by their
                // original parent ids.
                AddChildren(child, ancestors);
            }
        }

        /// <summary>
        /// Rebuilds dgil from the stored tree and its individuals, then writes rows starting at the
        /// tree's base person. First throws when no tree matches, and that error is appended to
        /// DGedcomError.txt in ExportDir.
        /// </summary>
        public string DGCreateCSV(StreamWriter sw, string source, string treeid, string testid = "", string name = "", string admin = "", string matchid = "")
        {
            try
            {
                DGTree t = eh.Get_DGTree(source, treeid).First();
                List<DGIndividual> li = eh.Get_DGIndividual(source, treeid);
                dgil.Clear();
                foreach (DGIndividual i in li)
                {
                    dgil.Add(i.personId, i);
                }
                WritePerson(sw, source, treeid, t.basePersonId, 1, testid, matchid, name, admin);
            }
            catch (Exception err)
            {
                using (StreamWriter wc = new StreamWriter(Path.Combine(ExportDir, "DGedcomError.txt"), true))
                {
                    wc.WriteLine("Error " + err.Message + " - " + err.StackTrace);
                }
                return "Fail";
            }
            return "Success";
        }


        /// <summary>
        /// Writes one CSV row per person, numbered in Ahnentafel style: the base person is 1, a
        /// person's father is 2n and their mother 2n+1. For example, the base person's mother is 3
        /// and her father is 6.
        /// </summary>
        private string WritePerson(StreamWriter sw, string source, string treeid, string personid, int relid, string testid, string matchid, string name = "", string admin = "")
        {
            // Rows numbered above 8192 are skipped, which bounds how many generations are written
            // and stops a loop in parent links from recursing without end.
            if (relid > 8192) return "Over";
            string mid = "";
            string fid = "";
            try
            {
                // An id missing from dgil throws here. The error is logged and only that branch
                // stops; the call still returns "Success".
                DGIndividual i = dgil[personid];

                // Column order: test id, match id, name, admin, then the person's own fields,
                // relid, source, personId, parent ids and matchid. Only the last field is written
                // with false, through WriteLine, which ends the row.
                sw.Write(DGHelper.FixCSVField(testid, true));
                sw.Write(DGHelper.FixCSVField(matchid, true));
                sw.Write(DGHelper.FixCSVField(name, true));
                sw.Write(DGHelper.FixCSVField(admin, true));

                sw.Write(DGHelper.FixCSVField(i.surname, true));
                sw.Write(DGHelper.FixCSVField(i.given, true));
                sw.Write(DGHelper.FixCSVField(i.birthdate, true));
                sw.Write(DGHelper.FixCSVField(i.deathdate, true));
                sw.Write(DGHelper.FixCSVField(i.birthplace, true));
                sw.Write(DGHelper.FixCSVField(i.deathplace, true));
                sw.Write(DGHelper.FixCSVField(relid.ToString(), true));
                sw.Write(DGHelper.FixCSVField(source, true));
                sw.Write(DGHelper.FixCSVField(i.personId, true));
                sw.Write(DGHelper.FixCSVField(i.fatherId, true));
                sw.Write(DGHelper.FixCSVField(i.motherId, true));
                sw.WriteLine(DGHelper.FixCSVField(i.matchid, false));
                fid = i.fatherId;
                mid = i.motherId;
                // The father's branch is written completely before the mother's, so rows come out
                // in depth-first order rather than numeric order.
                if (!string.IsNullOrWhiteSpace(fid)) WritePerson(sw, source, treeid, fid, 2 * relid,testid, matchid, name, admin);
                if (!string.IsNullOrWhiteSpace(mid)) WritePerson(sw, source, treeid, mid, 2 * relid + 1, testid, matchid, name, admin);
            }
            catch (Exception err)
            {
                using (StreamWriter wc = new StreamWriter(Path.Combine(ExportDir, "DGedcomError.txt"), true))
                {
                    wc.WriteLine("WritePerson Error " + err.Message + " - " + err.StackTrace);
                }
            }
            return "Success";
        }

        public string SaveToDB()
        {
            return "";
        }

        /// <summary>
        /// Saves each DGIndividual collected by LoadWikiTree through eh.
        /// </summary>
        public string DGSaveToDB()
        {
            foreach (DGIndividual i in dgil.Values)
            {
                eh.Add_DGIndividual(i);
            }
            return "Success";
        }

        /// <summary>
        /// Tries three parses and returns the first that gives DateTime1, or null. The second
        /// attempt changes dots to spaces and adds a space after commas, e.g. "12.Mar.1850" becomes
        /// "12 Mar 1850". The third attempt uppercases the text and puts spaces around each month
        /// name from the first list in StaticDateData.MonthNames only.
        /// </summary>
        private DateTime? ConvertDate(string dtStr)
        {
            DateTime? dtOut = null;
            //Make our GEDCOM date helper.
            GedcomDate gDate = new GedcomDate();
            gDate.ParseDateString(dtStr);
            if (gDate.DateTime1.HasValue)
            {
                dtOut = gDate.DateTime1;
            }
            else
            {
                gDate.ParseDateString(dtStr.Replace('.', ' ').Replace(",", ", "));
                if (gDate.DateTime1.HasValue)
                {
                    dtOut = gDate.DateTime1;
                }
                else
                {
                    string tstr = dtStr.ToUpper();

                    foreach (string[] ss in StaticDateData.MonthNames)
                    {
                        foreach (string s in ss)
                        {
                            tstr = tstr.Replace(s, " " + s + " ");
                        }
                        break;
                    }
                    gDate.ParseDateString(tstr);
                    if (gDate.DateTime1.HasValue)
                    {
                        dtOut = gDate.DateTime1;
                    }
                }
            }
            return dtOut;
        }
        /// <summary>
        /// Finds the record by XRefID and fills a WATOMain from it. A person not in gd gives a null
        /// record, the error is logged, and the call returns "Fail".
        /// </summary>
        public string DGCreateWATO(StreamWriter sw, string personId)
        {
            try
            {
                GedcomIndividualRecord ind = gd.Individuals.FirstOrDefault(f => f.XRefID == personId);
                WATOMain w = new WATOMain();
                w.enteredcms = 0;
                w.id = personId;
                w.active = false;
                w.edit = false;
                // The display name comes from the record's first name entry.
                w.name = ind.Names[0].Name;
                w.match = false;
                foreach (string s in ind.GetAllChildren().Children)
                {
                    
                }

            }
            catch (Exception err)
            {
                using (StreamWriter wc = new StreamWriter(Path.Combine(ExportDir, "DGedcomError.txt"), true))
                {
                    wc.WriteLine("Error " + err.Message + " - " + err.StackTrace);
                }
                return "Fail";
            }
            return "Success";
        }
    }
}
