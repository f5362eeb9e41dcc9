/*
 * Reads the family tree share link from a match record, pulls the key that follows "Share?k=",
 * fills it into the TreeDetails URL template and requests that address through doRequest. The JSON
 * reply is parsed into a dynamic object, and each top-level node is flattened field by field into
 * a new FTDNA_Tree. Each record is stamped with today's date and handed to eh.AddFTDNA_Tree. A
 * missing link, a link without the share marker, or a reply that is not valid JSON ends the method
 * with nothing added.
 */
using System;
using System.Web;
using HtmlAgilityPack;
using System.Net.Http;
using System.Net.Http.Headers;
using CsvHelper;
using Newtonsoft.Json;
using DatabaseCore;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        /// <summary>
        /// The testGuid parameter is not read in this body; everything comes from rl.familyTreeUrl.
        /// </summary>
        public void GatherTreeOld(string testGuid, FTDNA_Matches rl)
        {

            string tree = rl.familyTreeUrl;

            // Null and empty links are treated alike: the method returns at once and makes no
            // request.
            if ((tree == null) || (tree.Length < 1)) { return; }

            // The lookup is ordinal and case-sensitive, so a link spelled "share?k=" is rejected
            // by the next check.
            int p = tree.IndexOf("Share?k=");
            if (p < 0) { return; }
            string at_node = tree.Substring(0, p);
            // The offset 8 is the length of "Share?k=". For "x/Share?k=AB12", p is 2, so the
            // substring starts at 10 and EKIT is "AB12", which is everything after the marker,
            // including any further query text.
            string EKIT = tree.Substring(p + 8);



            // Every occurrence of the placeholder FTDNA_EKIT in the template is replaced with the
            // extracted key.
            string tURL = FTDNAResource.TreeDetails.Replace("FTDNA_EKIT", EKIT);
            string cont = doRequest(tURL, true);

            dynamic currTree;
            // Only the parse is guarded here, so an exception from doRequest or from the loop
            // below reaches the caller.
            try
            {
                currTree = JsonConvert.DeserializeObject(cont);
            }
            catch
            {
                return;  //usually means it wasn't a tree
            }


            // Records are added one at a time inside the loop, so an exception partway through
            // leaves the earlier nodes already handed on.
            foreach (var node in currTree)
            {
                // Appending "" turns each dynamic value into text. A JSON null or an absent
                // property becomes an empty string rather than null, and numbers and booleans
                // become their string form.
                string treeGUID = node.id + "";
                // The kit number comes from the share key, not from the node, so every node in one
                // tree gets the same value.
                string personKitNum = EKIT;
                string personKitNumDirty = node.personKitNumDirty + "";
                string contactId = node.contactId + "";
                // These reads go through node.person. If a node has no person object, member
                // access on null throws a runtime binder exception, which stops the loop.
                string person_prefix = node.person.prefix + "";
                string person_firstName = node.person.firstName + "";
                string person_middleName = node.person.middleName + "";
                string person_lastName = node.person.lastName + "";
                string person_suffix = node.person.suffix + "";
                string person_gender = node.person.gender + "";
                string person_birthDay = node.person.birthDay + "";
                string person_birthMonth = node.person.birthMonth + "";
                string person_birthYear = node.person.birthYear + "";
                string person_birthPlace = node.person.birthPlace + "";
                string person_living = node.person.living + "";
                string person_deathDay = node.person.deathDay + "";
                string person_deathMonth = node.person.deathMonth + "";
                string person_deathYear = node.person.deathYear + "";
                string person_deathPlace = node.person.deathPlace + "";
                string person_email = node.person.email + "";
                string person_location = node.person.location + "";
                string person_story = node.person.story + "";
                string person_pictureUrl = node.person.pictureUrl + "";

                string person_newPictureId = node.person.newPictureId + "";
                string person_pictureCropX = node.person.pictureCropX + "";
                string person_pictureCropY = node.person.pictureCropY + "";
                string person_pictureCropW = node.person.pictureCropW + "";
                string person_pictureCropH = node.person.pictureCropH + "";
                string person_hasSurnamesChanged = node.person.hasSurnamesChanged + "";
                // If surnames is an array or object, it is stored as its JSON text rather than as
                // separate values.
                string person_surnames = node.person.surnames + "";

                string paternalAncestor = node.paternalAncestor + "";
                string maternalAncestor = node.maternalAncestor + "";
                string imageFile = node.imageFile + "";
                string notes = node.notes + "";

                // The parent and spouse links are kept as the tree's own node ids as text.
                // Relations are recovered by matching them against treeId on the other records.
                string motherId = node.motherId + "";
                string fatherId = node.fatherId + "";
                string spouseId = node.spouseId + "";

                string generation = node.generation + "";
                string dependsOnId = node.dependsOnId + "";
                string isTreeOwner = node.isTreeOwner + "";
                string isFamilyPedigree = node.isFamilyPedigree + "";
                string yHaploGroup = node.yHaploGroup + "";
                string mtHaploGroup = node.mtHaploGroup + "";
                string hasFamilyFinder = node.hasFamilyFinder + "";
                string isFamilyFinderMatch = node.isFamilyFinderMatch + "";
                string hasYTest = node.hasYTest + "";
                string isyTestMatch = node.isyTestMatch + "";
                string duplicateOfId = node.duplicateOfId + "";
                string yTestName = node.yTestName + "";
                string hasMtTest = node.hasMtTest + "";
                string isMtTestMatch = node.isMtTestMatch + "";
                string mtMatchTest = node.mtMatchTest + "";
                string isMatch = node.isMatch + "";
                string isLinked = node.isLinked + "";
                string privacyLevel = node.privacyLevel + "";
                string isInspectable = node.isInspectable + "";
                string sendLinkNotification = node.sendLinkNotification + "";
                // The assignments below copy the flattened values across one to one, with no
                // validation or conversion.
                FTDNA_Tree r = new FTDNA_Tree();

                r.treeId = treeGUID;
                r.personKitNum = personKitNum;
                r.personKitNumDirty = personKitNumDirty;
                r.contactId = contactId;
                r.person_prefix = person_prefix;
                r.person_firstName = person_firstName;
                r.person_middleName = person_middleName;
                r.person_lastName = person_lastName;
                r.person_suffix = person_suffix;
                r.person_gender = person_gender;
                r.person_birthDay = person_birthDay;
                r.person_birthMonth = person_birthMonth;
                r.person_birthYear = person_birthYear;
                r.person_birthPlace = person_birthPlace;
                r.person_living = person_living;
                r.person_deathDay = person_deathDay;
                r.person_deathMonth = person_deathMonth;
                r.person_deathYear = person_deathYear;
                r.person_deathPlace = person_deathPlace;
                r.person_email = person_email;
                r.person_location = person_location;
                r.person_story = person_story;
                r.person_pictureUrl = person_pictureUrl;

                r.person_newPictureId = person_newPictureId;
                r.person_pictureCropX = person_pictureCropX;
                r.person_pictureCropY = person_pictureCropY;
                r.person_pictureCropW = person_pictureCropW;
                r.person_pictureCropH = person_pictureCropH;
                r.person_hasSurnamesChanged = person_hasSurnamesChanged;
                r.person_surnames = person_surnames;

                r.paternalAncestor = paternalAncestor;
                r.maternalAncestor = maternalAncestor;
                r.imageFile = imageFile;
                r.notes = notes;

                r.motherId = motherId;
                r.fatherId = fatherId;
                r.spouseId = spouseId;

                r.generation = generation;
                r.dependsOnId = dependsOnId;
                r.isTreeOwner = isTreeOwner;
                r.isFamilyPedigree = isFamilyPedigree;
                r.yHaploGroup = yHaploGroup;
                r.mtHaploGroup = mtHaploGroup;
                r.hasFamilyFinder = hasFamilyFinder;
                r.isFamilyFinderMatch = isFamilyFinderMatch;
                r.hasYTest = hasYTest;
                r.isyTestMatch = isyTestMatch;
                r.duplicateOfId = duplicateOfId;
                r.yTestName = yTestName;
                r.hasMtTest = hasMtTest;
                r.isMtTestMatch = isMtTestMatch;
                r.mtMatchTest = mtMatchTest;
                r.isMatch = isMatch;
                r.isLinked = isLinked;
                r.privacyLevel = privacyLevel;
                r.isInspectable = isInspectable;
                r.sendLinkNotification = sendLinkNotification;

                // The local clock is used with a fixed year-month-day pattern, so records from the
                // same run on one day share a value. A run that spans midnight can stamp one tree
                // with two dates.
                r.created_date = DateTime.Now.ToString("yyyy-MM-dd");

                // The call is made once per node, so a tree with N nodes produces N calls in the
                // order the JSON lists them.
                eh.AddFTDNA_Tree(r);


            }
        }

    }
}
