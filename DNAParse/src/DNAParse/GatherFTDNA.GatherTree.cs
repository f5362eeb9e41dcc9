/*
 * Downloads a match's shared family tree from the tree service and stores it as tree and
 * individual records. GatherTree fetches either the whole tree or one person's page, retrying
 * failed replies, then adds a tree record, builds individuals keyed by person id, links children
 * to parents from the families list and saves the individuals. It recurses into persons at
 * generation 4 or 8 and into parents absent from the page. The personList field is shared across
 * calls so persons already visited are skipped. Each page gets its own tree record, and any error
 * abandons that page silently.
 */
using CsvHelper;
using DatabaseCore;
using Newtonsoft.Json;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse
{
   public partial class GatherFTDNA : GatherBase
   {

      /// <summary>
      /// An empty personId requests the whole tree; otherwise only that person's page. generation
      /// accumulates across recursive calls.
      /// </summary>
      public void GatherTree(string testGuid, FTDNA_Matches2 rl, string personId="", int generation=1)
      {

         // The empty root id skips the visited check, so a root request always proceeds even
         // though "" is then added to the list.
         if (!personId.Equals("") && personList.Contains(personId)) return;
         // Caps recursion depth: from the root at 1, steps of 4 give 5, 9 and 13, and the next
         // step (17) stops here.
         if (generation > 14) return;
         personList.Add(personId);

         DGedcom gcm = new DGedcom(ExportDir,dbName);


         Dictionary<string, DGIndividual> Individuals = new Dictionary<string, DGIndividual>();
         string url = rl.familyTreeUrl;
         if (url == null || url.Length < 1) return;

         dynamic jsonObj;
         int requestTry = 1;
         // Only that exact prefix is stripped; a URL of another form is used whole as the tree id.
         string shareViewId = url.Replace("https://tree.familytreedna.com/?sharedView=","");
         try
         {
            do
            {
               string result;
               try
               {
                  if ( personId.Length == 0)
                     result = doRequest(FTDNAResource.TreeData.Replace("OIBEARER", Bearer).Replace("TREEID", shareViewId),true);
                  else
                     result = doRequest(FTDNAResource.TreeInd.Replace("OIBEARER", Bearer).Replace("TREEID", shareViewId).Replace("PERSONID",personId), true);
                  // doRequest reports failures as status strings. An expired login flags
                  // treeProblem and sets a message, while 500 and 403 quit at once without
                  // retrying.
                  if (result.Equals("401"))
                  {
                     treeProblem = true;
                     PCValues["Tree"].message = "Tree Login Expired.  Rerun again";
                     return;
                  }
                  if ( result.Equals("500") || result.Equals("403"))
                     return;
                  jsonObj = JsonConvert.DeserializeObject(result);
               }
               catch (Exception)
               {
                  jsonObj = null;
               }


               // The pause grows with each attempt: 1–2 s after the first failure, 2–4 s after the
               // second and 3–6 s after the third.
               if (jsonObj == null) System.Threading.Thread.Sleep(rdm.Next(1000 * requestTry, 2000 * requestTry));


               // requestTry goes 1→2→3, so at most three attempts are made. The loop exits on the
               // first parsed reply or after the third failure.
               if (jsonObj == null && requestTry++ < 3) ;
               else
               {
                  break;
               }

            } while (true);
            // No parsed reply means every attempt failed; the throw lands in the outer catch and
            // the page is abandoned.
            if (jsonObj == null)
               throw new Exception("Couldnt Parse tree ");
            DGTree gte = new DGTree();
            gte.name = rl.FirstName + " " +  rl.LastName;
            gte.treeid = shareViewId;
            gte.treeurl = url;
            gte.CreateDate = DateTime.Now;
            gte.UpdateDate = DateTime.Now;
            gte.matchID = rl.eKit2;
            gte.basePersonId = jsonObj.rootId;
            gte.source = this.Company;
            int treeId = eh.Add_DGTree(gte);
            PCValues["Tree"].cnt = 0;
            // The progress total is reset per page to that page's individual count.
            PCValues["Tree"].tot = jsonObj.individuals.Count;
            foreach (var individual in jsonObj.individuals)
            {
               try
               {
                  DGIndividual ind = new DGIndividual();
                  ind.source = Company;
                  ind.treeid = treeId;
                  ind.matchid = (string)individual.encryptedKitNumber??"";
                  ind.surname = (string)individual.name.lastName??"";
                  ind.given = (string)individual.name.firstName??"";
                  // Each event field sits in its own try, so a missing birth or death event leaves
                  // only that field unset.
                  try
                  {
                     ind.birthdate = (string)individual.birthEvent.date.displayText ?? "";
                  }
                  catch
                  {
                  }
                  try
                  {
                     ind.birthplace = (string)individual.birthEvent.placeSummaryLong??"";
                  }
                  catch
                  {
                  }
                  try
                  {
                     ind.deathdate = (string)individual.deathEvent.date.displayText ?? "";
                  }
                  catch
                  { }
                  try
                  {
                     ind.deathplace = (string)individual.deathEvent.placeSummaryLong ?? "";
                  }
                  catch
                  {
                  }

                  ind.personId = (string)individual.individualId;
                  // The generation is relative to the page's root. Persons at 4 or 8 are fetched
                  // as new pages so that ancestors beyond this page are reached. There is one call
                  // per person even when both parents exist.
                  int iGen = (int)individual.generation;
                  if (iGen == 4 || iGen == 8)
                  {
                     if (individual.hasFather.ToString().Equals("True"))
                     {
                        GatherTree(testGuid, rl, ind.personId, generation + iGen);
                     }
                     else
                     {
                        if (individual.hasMother.ToString().Equals("True"))
                        {
                           GatherTree(testGuid, rl, ind.personId, generation + iGen);
                        }
                     }
                  }
            
                  try
                  {
                     // Sex codes are 0 for M and 1 for F. Any other value, or a missing field that
                     // throws, gives "U".
                     if (individual.sex == 0)
                        ind.sex = "M";
                     else
                     {
                        if (individual.sex == 1)
                           ind.sex = "F";
                        else
                           ind.sex = "U";
                     }
                  }
                  catch
                  {
                     ind.sex = "U";
                  }

                  ind.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                  try
                  {
                     // If a person id is repeated, the first entry is kept.
                     if (!Individuals.ContainsKey(ind.personId)) Individuals.Add(ind.personId, ind);
                  }
                  catch (Exception )
                  {
                  }
               }
               catch (Exception )
               {
               }
            }
            foreach (dynamic fam in jsonObj.families)
            {
               // Underscores are removed, and each id is then cut to its first 36 characters
               // below. A shorter id makes Substring throw into the outer catch, which drops the
               // rest of the page.
               string husband = ((string)fam.husband.ToString()).Replace("_", "");
               string wife = ((string)fam.wife.ToString()).Replace("_", "");
               foreach (var chld in fam.children)
               {

                  // Every child must already be among this page's individuals. Otherwise the
                  // lookup throws and nothing from this page is saved.
                  DGIndividual n = Individuals[(string)chld.individualId];
                  if (!String.IsNullOrWhiteSpace(husband))
                  {
                     husband = husband.Substring(0, 36);
                     Individuals[(string)chld.individualId].fatherId = husband;
                     if (!Individuals.ContainsKey(husband))
                     {
                        // A parent not on this page is fetched as its own page, four generations
                        // on.
                        GatherTree(testGuid, rl, husband, generation + 4);
                     }
                  }

                  if (!String.IsNullOrWhiteSpace(wife))
                  {
                     wife = wife.Substring(0, 36);
                     Individuals[(string)chld.individualId].motherId = wife;
                     if (!Individuals.ContainsKey(wife))
                     {
                        GatherTree(testGuid, rl, wife, generation + 4);
                     }

                  }
               }

            }

            // Saving waits until the family links are set, so each record carries its father and
            // mother ids.
            foreach (DGIndividual value in Individuals.Values)
            {
               eh.Add_DGIndividual(value);
            }
        
         }
         catch (Exception)
         {
         }
      }
   }
}
