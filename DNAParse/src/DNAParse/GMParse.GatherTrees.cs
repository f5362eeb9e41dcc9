using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using DatabaseCore;
using Newtonsoft.Json;

namespace DNAParse
{
    public partial class GMParse : GatherBase
    {
        /// <summary>
        /// Needs dbAdmin, m_resultId1, m_kitNumber and ExportDir to be set first. Gathering errors
        /// are caught and only reported, but export errors go on to the caller.
        /// </summary>
        public void GatherTrees(System.Threading.CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            try
            {
                // One entry per match to check. An empty list skips the loop and goes straight to
                // the export.
                List<FTDNA_Matches> ftdnaMatches = dbAdmin.Todo_FTDNA_Tree(m_resultId1);

                int max = ftdnaMatches.Count;
                int count = 0;

                foreach (FTDNA_Matches x in ftdnaMatches)
                {
                    // count++ passes the value before the increment, so with 5 matches the reports
                    // run from 0 to 4 of 5.
                    UpdateProgress(token, progressReport, count++, max, "Gathering Trees ");

                    string st = x.familyTreeUrl;
                    // Matches with no shared tree URL are skipped before any request is made.
                    if (st == null || st.Length < 1) continue;

                    int pos = st.IndexOf("Share?k=");
                    // A URL without the marker has no key, so only that match is skipped.
                    if (pos < 0) continue;

                    // kitNumber is the text before the marker and is not used further.
                    string kitNumber = st.Substring(0, pos);
                    // 8 is the length of "Share?k=", so a URL ending in "Share?k=ABC" gives the
                    // key "ABC". Any text after the key, such as more query parameters, stays part
                    // of the key.
                    string Key = st.Substring(pos + 8);

                    // The key replaces the FTDNA_EKIT placeholder in the template to make the
                    // details URL.
                    string detailsurl = FTDNAResource.TreeDetails.Replace("FTDNA_EKIT", Key);

                    string result = doRequest(detailsurl, true);

                    dynamic treeDetails;

                    try
                    {
                        // Without a target type, Newtonsoft returns a JToken, and its properties
                        // are then read through dynamic.
                        treeDetails = JsonConvert.DeserializeObject(result);
                    }
                    catch
                    {
                        // A reply that fails to parse skips only this match, and the loop goes on
                        // with the next one.
                        continue;
                    }

                    // Each element of the parsed reply is taken as one person entry in the match's
                    // tree.
                    foreach (dynamic treeData in treeDetails)
                    {
                        // Adding "" turns the dynamic value into its text form, and a null value
                        // becomes an empty string, so every column is stored as text.
                        string treeId = treeData.id + "";
                        // Every row gets the share key, so it can be joined back to its match in
                        // the export query below.
                        string personKitNum = Key;

                        // The rest of the reads follow the same pattern. Nested person fields are
                        // read under treeData.person, and flags and ids are kept as their text.
                        string personKitNumDirty = treeData.personKitNumDirty + "";
                        string contactId = treeData.contactId + "";
                        string person_prefix = treeData.person.prefix + "";
                        string person_firstName = treeData.person.firstName + "";
                        string person_middleName = treeData.person.middleName + "";
                        string person_lastName = treeData.person.lastName + "";
                        string person_suffix = treeData.person.suffix + "";
                        string person_gender = treeData.person.gender + "";
                        string person_birthDay = treeData.person.birthDay + "";
                        string person_birthMonth = treeData.person.birthMonth + "";
                        string person_birthYear = treeData.person.birthYear + "";
                        string person_birthPlace = treeData.person.birthPlace + "";
                        string person_living = treeData.person.living + "";
                        string person_deathDay = treeData.person.deathDay + "";
                        string person_deathMonth = treeData.person.deathMonth + "";
                        string person_deathYear = treeData.person.deathYear + "";
                        string person_deathPlace = treeData.person.deathPlace + "";
                        string person_email = treeData.person.email + "";
                        string person_location = treeData.person.location + "";
                        string person_story = treeData.person.story + "";
                        string person_pictureUrl = treeData.person.pictureUrl + "";
                        string person_newPictureId = treeData.person.newPictureId + "";
                        string person_pictureCropX = treeData.person.pictureCropX + "";
                        string person_pictureCropY = treeData.person.pictureCropY + "";
                        string person_pictureCropW = treeData.person.pictureCropW + "";
                        string person_pictureCropH = treeData.person.pictureCropH + "";
                        string person_hasSurnamesChanged = treeData.person.hasSurnamesChanged + "";
                        string person_surnames = treeData.person.surnames + "";
                        string paternalAncestor = treeData.paternalAncestor + "";
                        string maternalAncestor = treeData.maternalAncestor + "";
                        string imageFile = treeData.imageFile + "";
                        string notes = treeData.notes + "";
                        string motherId = treeData.motherId + "";
                        string fatherId = treeData.fatherId + "";
                        string spouseId = treeData.spouseId + "";
                        string generation = treeData.generation + "";
                        string dependsOnId = treeData.dependsOnId + "";
                        string isTreeOwner = treeData.isTreeOwner + "";
                        string isFamilyPedigree = treeData.isFamilyPedigree + "";
                        string yHaploGroup = treeData.yHaploGroup + "";
                        string mtHaploGroup = treeData.mtHaploGroup + "";
                        string hasFamilyFinder = treeData.hasFamilyFinder + "";
                        string isFamilyFinderMatch = treeData.isFamilyFinderMatch + "";
                        string hasYTest = treeData.hasYTest + "";
                        string isyTestMatch = treeData.isyTestMatch + "";
                        string duplicateOfId = treeData.duplicateOfId + "";
                        string yTestName = treeData.yTestName + "";
                        string hasMtTest = treeData.hasMtTest + "";
                        string isMtTestMatch = treeData.isMtTestMatch + "";
                        string mtMatchTest = treeData.mtMatchTest + "";
                        string isMatch = treeData.isMatch + "";
                        string isLinked = treeData.isLinked + "";
                        string privacyLevel = treeData.privacyLevel + "";
                        string isInspectable = treeData.isInspectable + "";
                        string sendLinkNotification = treeData.sendLinkNotification + "";

                        // The row copies every value read above, one to one, with the share key in
                        // personKitNum.
                        FTDNA_Tree xtre = new FTDNA_Tree();
                        xtre.treeId = treeId;
                        xtre.personKitNum = personKitNum;
                        xtre.personKitNumDirty = personKitNumDirty;
                        xtre.contactId = contactId;
                        xtre.person_prefix = person_prefix;
                        xtre.person_firstName = person_firstName;
                        xtre.person_middleName = person_middleName;
                        xtre.person_lastName = person_lastName;
                        xtre.person_suffix = person_suffix;
                        xtre.person_gender = person_gender;
                        xtre.person_birthDay = person_birthDay;
                        xtre.person_birthMonth = person_birthMonth;
                        xtre.person_birthYear = person_birthYear;
                        xtre.person_birthPlace = person_birthPlace;
                        xtre.person_living = person_living;
                        xtre.person_deathDay = person_deathDay;
                        xtre.person_deathMonth = person_deathMonth;
                        xtre.person_deathYear = person_deathYear;
                        xtre.person_deathPlace = person_deathPlace;
                        xtre.person_email = person_email;
                        xtre.person_location = person_location;
                        xtre.person_story = person_story;
                        xtre.person_pictureUrl = person_pictureUrl;
                        xtre.person_newPictureId = person_newPictureId;
                        xtre.person_pictureCropX = person_pictureCropX;
                        xtre.person_pictureCropY = person_pictureCropY;
                        xtre.person_pictureCropW = person_pictureCropW;
                        xtre.person_pictureCropH = person_pictureCropH;
                        xtre.person_hasSurnamesChanged = person_hasSurnamesChanged;
                        xtre.person_surnames = person_surnames;
                        xtre.paternalAncestor = paternalAncestor;
                        xtre.maternalAncestor = maternalAncestor;
                        xtre.imageFile = imageFile;
                        xtre.notes = notes;
                        xtre.motherId = motherId;
                        xtre.fatherId = fatherId;
                        xtre.spouseId = spouseId;
                        xtre.generation = generation;
                        xtre.dependsOnId = dependsOnId;
                        xtre.isTreeOwner = isTreeOwner;
                        xtre.isFamilyPedigree = isFamilyPedigree;
                        xtre.yHaploGroup = yHaploGroup;
                        xtre.mtHaploGroup = mtHaploGroup;
                        xtre.hasFamilyFinder = hasFamilyFinder;
                        xtre.isFamilyFinderMatch = isFamilyFinderMatch;
                        xtre.hasYTest = hasYTest;
                        xtre.isyTestMatch = isyTestMatch;
                        xtre.duplicateOfId = duplicateOfId;
                        xtre.yTestName = yTestName;
                        xtre.hasMtTest = hasMtTest;
                        xtre.isMtTestMatch = isMtTestMatch;
                        xtre.mtMatchTest = mtMatchTest;
                        xtre.isMatch = isMatch;
                        xtre.isLinked = isLinked;
                        xtre.privacyLevel = privacyLevel;
                        xtre.isInspectable = isInspectable;
                        xtre.sendLinkNotification = sendLinkNotification;
                        // Stamped with the local date in year-month-day form and no time part.
                        xtre.created_date = DateTime.Now.ToString("yyyy-MM-dd");

                        // Each person entry is inserted on its own as soon as it is built, so rows
                        // saved before a later failure stay stored.
                        dbAdmin.AddFTDNA_Tree(xtre);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Shows a cancelling message when an OperationCanceledException comes out of the
                // loop. The finally block still reports completion right after this.
                UpdateProgress(token, progressReport, 0, 3, "Cancelling Retrieving FTDNA Trees");
            }
            catch (Exception)
            {
                // The exception is swallowed, so the export below still runs with whatever rows
                // were stored before the failure.
                FinishProgress(progressReport, "Error gathering trees");
            }
            finally
            {
                // Runs on every path out of the gathering block, so FinishProgress is called once
                // or twice before the export.
                FinishProgress(progressReport, "Completed gathering trees");
            }

            try
            {
                dbAdmin.ResetDB();
                // The left join keeps matches that have a tree URL but no tree rows, leaving their
                // tree columns empty. The join strips the full share URL prefix from familytreeurl
                // and compares the rest with personkitnum, so only URLs that begin with exactly
                // that prefix line up with the stored keys. Dates are built as year-month-day
                // joined by '-', and '--' is removed. For example, year "1900" with an empty month
                // and day gives "1900--", which becomes "1900", and all three empty gives "".
                // m_resultId1 is put in double quotes, and any double quote inside it is doubled.
                dbAdmin.exportToCSVfile<FTDNATree>(System.IO.Path.Combine(ExportDir, m_kitNumber + @"_GEDmatch_Trees.csv"),
                    "select  m.name as \"Match_Name\", m.resultid2 as Resultid, treeId as \"TreeId\", personKitNum as \"Kit_Number\", t.contactId as \"ContactId\", "
                        + "person_firstName as \"First_Name\", person_middleName as \"Middle_Name\", person_lastName as \"Last_Name\", imageFile as \"image_url\", "
                        + "motherId as \"Mother_Id\", fatherId as \"Father_Id\", generation as \"Generation\", person_gender as \"Gender\", "
                        + "replace(person_birthYear||'-'||person_birthMonth||'-'||person_birthDay,'--','') as \"Birth_Date\", person_birthPlace as \"Birth_Place\", "
                        + " replace(person_deathYear||'-'||person_deathMonth||'-'||person_deathDay,'--','') as \"Death_Date\", person_deathPlace as \"Death_Place\""
                        + " from ftdna_matches m"
                        + " left join ftdna_tree t on replace(m.familytreeurl, 'https://www.familytreedna.com/my/family-tree/Share?k=', '') = t.personkitnum"
                        + " where m.familytreeurl <> '' and resultid1=\"" + (m_resultId1 + "").Replace("\"", "\"\"") + "\"");
            }
            catch (Exception m_e)
            {
                // Export failures go on to the caller, and then the final progress message below
                // is not sent.
                throw m_e;
            }
            // Reached only when the export succeeded.
            FinishProgress(progressReport, "Completed writing trees");
        }
    }
}
