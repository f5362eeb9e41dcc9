using System;
using System.IO;

namespace DNAParse
{
    public class WikiTree : GatherBase
    {
        public WikiTree()
        {
        }

        public WikiTree(string exportDir)
        {
            ExportDir = exportDir;
        }

        /// <summary>
        /// Reports the result as a message instead of throwing; an unknown id gives LoadWikiTree's
        /// message and is not saved, any other load or save failure gives the same error text.
        /// </summary>
        public string GetAncestors(string id, string username = "", string password = "")
        {
            try
            {
                DGedcom gedcom = new DGedcom();
                string loaded = gedcom.LoadWikiTree(id, username, password);
                if (!loaded.Equals("Success")) return loaded.Equals("Error") ? "Error loading file" : loaded;
                // The file is named after the id; with the parameterless constructor ExportDir
                // must be set first.
                gedcom.SaveFile(Path.Combine(ExportDir, id + ".ged"));
            }
            catch (Exception)
            {
                return "Error loading file";
            }
            return "File saved at " + Path.Combine(ExportDir, id + ".ged");
        }
    }
}
