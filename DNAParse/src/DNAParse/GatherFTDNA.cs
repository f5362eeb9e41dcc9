/*
 * Declares the FTDNA part of a partial class built on GatherBase: two constructors and the fields
 * that other parts of the class can share, such as kit identifiers, credentials, request flags and
 * the site root address. The three-argument constructor passes the export directory, database name
 * and token unchanged to GatherBase.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using CsvHelper;
using GeneGenie.Gedcom;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        public GatherFTDNA()
        {
        }

        /// <summary>
        /// Adds no setup of its own, so each field below keeps its initial value until something
        /// else sets it.
        /// </summary>
        public GatherFTDNA(string exportDir, string dbName, string token) : base(exportDir, dbName, token)
        {
        }

        private int KitID { get; set; }
        public float ChromocM { get; set; }

        private string Company = "FTDNA";
        public int sleepCnt = 100;
        private string m_kitNumber = string.Empty;
        /// <summary>
        /// Starts as the text "0" rather than empty, unlike m_kitNumber and m_eKit.
        /// </summary>
        private string m_resultId1 = "0";
        private string m_eKit = string.Empty;
        /// <summary>
        /// Holds "Unknown" until a profile name is assigned.
        /// </summary>
        private string m_profileName = "Unknown";
        private bool doCancel = true;
        public string resultId1 = "";
        private string Bearer = "";
        private bool doBearer = false;
        private bool doRedirect = true;

        private string Username = string.Empty;
        private string Password = string.Empty;
        private bool treeProblem = false;
        private List<string> personList = new List<string>();
        private DGCFactory DGFactory;
        private string strRVT;

        /// <summary>
        /// Root address of the site, stored without a trailing slash.
        /// </summary>
        private string siteAddress = "https://www.familytreedna.com";

        public void UpdateBearer()
        {
        }
    }
}
