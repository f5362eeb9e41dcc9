/*
 * Collects the family-tree people behind each match of the current kit, stores them, then exports
 * a joined summary to CSV. GatherTrees asks dbAdmin for the matches still to process for
 * m_resultId1. For each match it takes a kit number from the share URL, fetches tree details
 * through doRequest and parses the JSON dynamically. Each person it finds becomes one FTDNA_Tree
 * row saved with AddFTDNA_Tree. After the gathering stage and its progress messages, a second
 * stage calls ResetDB again and runs one SQL query that writes a CSV into ExportDir, named after
 * m_kitNumber.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using CsvHelper;

using DatabaseCore;

using Newtonsoft.Json;

namespace DNAParse
{
    public partial class FTDNAParse
    {
        /// <summary>
        /// grab user trees into new Tree file
        /// </summary>
        public void GatherTrees(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            doCancel = true;

            dbAdmin.ResetDB();

            try
            {
                // The list comes entirely from dbAdmin for m_resultId1, and its count fixes the
                // progress total, so later skips never change iTotal.
                List<FTDNA_Matches> todoTrees = dbAdmin.Todo_FTDNA_Tree(m_resultId1);

                int iTotal = todoTrees.Count;
                int iCounter = 0;
                foreach (FTDNA_Matches ftDNA_Matches in todoTrees)
                {
                    // The counter is read before it is incremented, so the first report is 0 of
                    // iTotal. Any OperationCanceledException raised in this loop is caught below
                    // and ends the whole gathering stage, not just the current match.
                    UpdateProgress(token, progressReport, iCounter++, iTotal, "Gathering Trees ");

                    string familyTreeUrl = ftDNA_Matches.familyTreeUrl;

                    // Matches without a tree link are skipped, but they were already counted in
                    // the progress report above.
                    if (familyTreeUrl == null || familyTreeUrl.Length < 1)
                    {
                        continue;
                    }

                    // The share URL carries the kit number after the eight-character marker
                    // "Share?k=". For example, "…/Share?k=ABC123" gives personKitNum "ABC123" and
                    // treeId as everything before the marker. A URL without the marker is skipped.
                    int iPos = familyTreeUrl.IndexOf("Share?k=");
                    if (iPos < 0) continue;

                    string treeId = familyTreeUrl.Substring(0, iPos);
                    // Adding 8 skips exactly the marker's length. If the marker ends the URL,
                    // personKitNum is empty and is still sent in the request.
                    string personKitNum = familyTreeUrl.Substring(iPos + 8);

                    // The kit number replaces the FTDNA_EKIT placeholder in the resource template
                    // to build the per-tree request address.
                    string url = FTDNAResource.TreeDetails.Replace("FTDNA_EKIT", personKitNum);

                    // The response body is handled as JSON text below; a body that fails to parse
                    // only skips this match.
                    string data = doRequest(url, true);

                    dynamic result;

                    try
                    {
                        // Parsing without a target type yields a dynamic JSON token, so the member
                        // reads below are bound at runtime.
                        result = JsonConvert.DeserializeObject(data);
                    }
                    catch
                    {
                        // A malformed response stores nothing for this match and moves on to the
                        // next one, with no report.
                        continue;
                    }

                    // Each element of the parsed response is treated as one person node and
                    // produces exactly one stored row.
                    foreach (dynamic item in result)
                    {
                        // Appending "" turns each dynamic value into its string form, so an absent
                        // or null member becomes an empty string rather than null. The person
                        // members are read through item.person, so every element needs a person
                        // object; without one the runtime binder throws, and the outer catch then
                        // ends gathering for all remaining matches.
                        string id = item.id + "";
                        string personKitNumDirty = item.personKitNumDirty + "";
                        string contactId = item.contactId + "";
                        string person_prefix = item.person.prefix + "";
                        string person_firstName = item.person.firstName + "";
                        string person_middleName = item.person.middleName + "";
                        string person_lastName = item.person.lastName + "";
                        string person_suffix = item.person.suffix + "";
                        string person_gender = item.person.gender + "";
                        string person_birthDay = item.person.birthDay + "";
                        string person_birthMonth = item.person.birthMonth + "";
                        string person_birthYear = item.person.birthYear + "";
                        string person_birthPlace = item.person.birthPlace + "";
                        string person_living = item.person.living + "";
                        string person_deathDay = item.person.deathDay + "";
                        string person_deathMonth = item.person.deathMonth + "";
                        string person_deathYear = item.person.deathYear + "";
                        string person_deathPlace = item.person.deathPlace + "";
                        string person_email = item.person.email + "";
                        string person_location = item.person.location + "";
                        string person_story = item.person.story + "";
                        string person_pictureUrl = item.person.pictureUrl + "";
                        string person_newPictureId = item.person.newPictureId + "";
                        string person_pictureCropX = item.person.pictureCropX + "";
                        string person_pictureCropY = item.person.pictureCropY + "";
                        string person_pictureCropW = item.person.pictureCropW + "";
                        string person_pictureCropH = item.person.pictureCropH + "";
                        string person_hasSurnamesChanged = item.person.hasSurnamesChanged + "";
                        string person_surnames = item.person.surnames + "";
                        string paternalAncestor = item.paternalAncestor + "";
                        string maternalAncestor = item.maternalAncestor + "";
                        string imageFile = item.imageFile + "";
                        string notes = item.notes + "";
                        string motherId = item.motherId + "";
                        string fatherId = item.fatherId + "";
                        string spouseId = item.spouseId + "";
                        string generation = item.generation + "";
                        string dependsOnId = item.dependsOnId + "";
                        string isTreeOwner = item.isTreeOwner + "";
                        string isFamilyPedigree = item.isFamilyPedigree + "";
                        string yHaploGroup = item.yHaploGroup + "";
                        string mtHaploGroup = item.mtHaploGroup + "";
                        string hasFamilyFinder = item.hasFamilyFinder + "";
                        string isFamilyFinderMatch = item.isFamilyFinderMatch + "";
                        string hasYTest = item.hasYTest + "";
                        string isyTestMatch = item.isyTestMatch + "";
                        string duplicateOfId = item.duplicateOfId + "";
                        string yTestName = item.yTestName + "";
                        string hasMtTest = item.hasMtTest + "";
                        string isMtTestMatch = item.isMtTestMatch + "";
                        string mtMatchTest = item.mtMatchTest + "";
                        string isMatch = item.isMatch + "";
                        string isLinked = item.isLinked + "";
                        string privacyLevel = item.privacyLevel + "";
                        string isInspectable = item.isInspectable + "";
                        string sendLinkNotification = item.sendLinkNotification + "";

                        FTDNA_Tree ftdTree = new FTDNA_Tree();
                        // The stored treeId is the per-person id taken from the response, not the
                        // text before the share marker.
                        ftdTree.treeId = id;
                        // Every person from one response shares the kit number parsed from the
                        // URL. This is the column the export query later joins on.
                        ftdTree.personKitNum = personKitNum;
                        ftdTree.personKitNumDirty = personKitNumDirty;
                        ftdTree.contactId = contactId;

                        ftdTree.person_prefix = person_prefix;
                        ftdTree.person_firstName = person_firstName;
                        ftdTree.person_middleName = person_middleName;
                        ftdTree.person_lastName = person_lastName;
                        ftdTree.person_suffix = person_suffix;
                        ftdTree.person_gender = person_gender;
                        ftdTree.person_birthDay = person_birthDay;
                        ftdTree.person_birthMonth = person_birthMonth;
                        ftdTree.person_birthYear = person_birthYear;
                        ftdTree.person_birthPlace = person_birthPlace;
                        ftdTree.person_living = person_living;
                        ftdTree.person_deathDay = person_deathDay;
                        ftdTree.person_deathMonth = person_deathMonth;
                        ftdTree.person_deathYear = person_deathYear;
                        ftdTree.person_deathPlace = person_deathPlace;
                        ftdTree.person_email = person_email;
                        ftdTree.person_location = person_location;
                        ftdTree.person_story = person_story;
                        ftdTree.person_pictureUrl = person_pictureUrl;
                        ftdTree.person_newPictureId = person_newPictureId;
                        ftdTree.person_pictureCropX = person_pictureCropX;
                        ftdTree.person_pictureCropY = person_pictureCropY;
                        ftdTree.person_pictureCropW = person_pictureCropW;
                        ftdTree.person_pictureCropH = person_pictureCropH;
                        ftdTree.person_hasSurnamesChanged = person_hasSurnamesChanged;
                        ftdTree.person_surnames = person_surnames;

                        ftdTree.paternalAncestor = paternalAncestor;
                        ftdTree.maternalAncestor = maternalAncestor;
                        ftdTree.imageFile = imageFile;
                        ftdTree.notes = notes;
                        ftdTree.motherId = motherId;
                        ftdTree.fatherId = fatherId;
                        ftdTree.spouseId = spouseId;
                        ftdTree.generation = generation;
                        ftdTree.dependsOnId = dependsOnId;
                        ftdTree.isTreeOwner = isTreeOwner;
                        ftdTree.isFamilyPedigree = isFamilyPedigree;
                        ftdTree.yHaploGroup = yHaploGroup;
                        ftdTree.mtHaploGroup = mtHaploGroup;
                        ftdTree.hasFamilyFinder = hasFamilyFinder;
                        ftdTree.isFamilyFinderMatch = isFamilyFinderMatch;
                        ftdTree.hasYTest = hasYTest;
                        ftdTree.isyTestMatch = isyTestMatch;
                        ftdTree.duplicateOfId = duplicateOfId;
                        ftdTree.yTestName = yTestName;
                        ftdTree.hasMtTest = hasMtTest;
                        ftdTree.isMtTestMatch = isMtTestMatch;
                        ftdTree.mtMatchTest = mtMatchTest;
                        ftdTree.isMatch = isMatch;
                        ftdTree.isLinked = isLinked;
                        ftdTree.privacyLevel = privacyLevel;
                        ftdTree.isInspectable = isInspectable;
                        ftdTree.sendLinkNotification = sendLinkNotification;
                        // Stamps the local date as a four-digit year, then month and day, each
                        // zero-padded and separated by dashes.
                        ftdTree.created_date = DateTime.Now.ToString("yyyy-MM-dd");

                        // One insert is made per person, so a tree with 40 people adds 40 rows.
                        dbAdmin.AddFTDNA_Tree(ftdTree);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // After a cancel, this message is followed by the finally block's completion
                // message, and the CSV export below still runs.
                UpdateProgress(token, progressReport, 0, 3, "Cancelling Retrieving FTDNA Trees");
            }
            catch (Exception ex)
            {
                // The finally block reports completion right after this. The CSV export below also
                // runs after an error.
                FinishProgress(progressReport, "Error gathering trees");
            }
            finally
            {
                FinishProgress(progressReport, "Completed gathering trees");
            }

            try
            {
                // ResetDB is called again between the gathering and export stages, as it was
                // before the loop.
                dbAdmin.ResetDB();

                // The left join pairs each match with tree rows by stripping the full share-URL
                // prefix, so the remainder equals personkitnum. Matches with no stored rows still
                // appear, with empty tree columns. Dates are built as year-month-day, then '--' is
                // removed. For example, 1900, 5 and 3 give "1900-5-3", 1900 with an empty month
                // and day gives "1900", and all three empty give "". The result id is wrapped in
                // double quotes, with any embedded double quote doubled.
                dbAdmin.exportToCSVfile<FTDNATree>(Path.Combine(ExportDir, m_kitNumber + "_Family_Finder_Trees.csv"), "select  m.name as \"Match_Name\", m.resultid2 as Resultid, treeId as \"TreeId\", personKitNum as \"Kit_Number\", t.contactId as \"ContactId\", person_firstName as \"First_Name\", person_middleName as \"Middle_Name\", person_lastName as \"Last_Name\", imageFile as \"image_url\", motherId as \"Mother_Id\", fatherId as \"Father_Id\", generation as \"Generation\", person_gender as \"Gender\", replace(person_birthYear||'-'||person_birthMonth||'-'||person_birthDay,'--','') as \"Birth_Date\", person_birthPlace as \"Birth_Place\",  replace(person_deathYear||'-'||person_deathMonth||'-'||person_deathDay,'--','') as \"Death_Date\", person_deathPlace as \"Death_Place\" from ftdna_matches m left join ftdna_tree t on replace(m.familytreeurl, 'https://www.familytreedna.com/my/family-tree/Share?k=', '') = t.personkitnum where m.familytreeurl <> '' and resultid1=\"" + (m_resultId1 + "").Replace("\"", "\"\"") + "\"");
            }
            catch (Exception ex)
            {
                // Any export failure propagates to the caller, so the final progress message below
                // is not sent.
                throw ex;
            }

            // This is reached only when the export finished without throwing.
            FinishProgress(progressReport, "Completed writing trees");
        }
    }
}
