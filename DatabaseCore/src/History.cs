/*
 * Gather_History is a SQLite row for one gather request: the kit and options asked for, request,
 * start and end times, and counts for matches, ICW, chromosome and tree data.
 * Gather_History_Summary holds totals per kit with no table attributes. Both classes expose
 * read-only Disp properties that turn these values into text.
 */
using System;

namespace DatabaseCore
{
    public class Gather_History
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        public string company { get; set; }
        public string kitIdentifier { get; set; }
        public string kitDescription { get; set; }
        public string userID { get; set; }
        public bool gatherICW { get; set; }
        public bool gatherChromo { get; set; }
        public bool gatherTree { get; set; }
        /// <summary>
        /// minCM and maxCM are the requested range; the metric fields below record what was
        /// actually found.
        /// </summary>
        public float minCM { get; set; }
        public float maxCM { get; set; }

        public DateTime requestDate { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }

        public float metricMaxCM { get; set; }
        public float metricMinCM { get; set; }
        public int metricMatchCount { get; set; }

        public int metricICWCount { get; set; }
        public int metricChromoCount { get; set; }
        public int metricTreeCount { get; set; }

        public string StartDateDisp
        {
            get
            {
                // An unset DateTime has year 1 (DateTime.MinValue), so Year < 2 reports a request
                // that has not started as "Pending".
                if (startDate == null || startDate.Year < 2)
                    return "Pending";
                else
                    return startDate.ToString();
            }
        }

        public string EndDateDisp
        {
            get
            {
                // The same year-1 test leaves the end date blank until a run finishes.
                if (endDate == null || endDate.Year < 2)
                    return "";
                else
                    return endDate.ToString();
            }
        }

        public string cMDisp
        {
            get
            {
                // Both bounds are formatted to two decimals, e.g. minCM 7 and maxCM 3500 give
                // "7.00 to 3500.00".
                return minCM.ToString("0.00") + " to " + maxCM.ToString("0.00");
            }
        }

        public string metriccMDisp
        {
            get
            {
                return metricMinCM.ToString("0.00") + " to " + metricMaxCM.ToString("0.00");
            }
        }


    }

    /// <summary>
    /// Summary of gather activity for one kit, with the last request date, the cM range seen, and
    /// the counts.
    /// </summary>
    public class Gather_History_Summary
    {
        public string company { get; set; }
        public string kitIdentifier { get; set; }
        public string kitDescription { get; set; }
        public string userID { get; set; }

        public DateTime LastRequestDate { get; set; }

        public float MaxCM { get; set; }
        public float MinCM { get; set; }
        public int MatchCount { get; set; }

        public int ICWCount { get; set; }
        public int ChromoCount { get; set; }
        public int TreeCount { get; set; }


        public string cMDisp
        {
            get
            {
                // A MinCM of 9999 or more shows as "Unknown".
                string minCM = "Unknown";
                if (MinCM < 9999)
                    minCM = MinCM.ToString("0.00");

                string maxCM = "Unknown";
                // A MaxCM of zero or less shows as "Unknown", e.g. MinCM 9999 and MaxCM 250.5 give
                // "Unknown to 250.50".
                if (MaxCM > 0)
                    maxCM = MaxCM.ToString("0.00");

                return minCM + " to " + maxCM;
            }
        }
        /// <summary>
        /// The count and date Disp properties use the default ToString, so dates follow the current
        /// culture's format.
        /// </summary>
        public string MatchCountDisp
        {
            get
            {
                return MatchCount.ToString();
            }
        }

        public string ICWCountDisp
        {
            get
            {
                return ICWCount.ToString();
            }
        }
        public string ChromoCountDisp
        {
            get
            {
                return ChromoCount.ToString();
            }
        }
        public string TreeCountDisp
        {
            get
            {
                return TreeCount.ToString();
            }
        }

        public string LastRequestedDisp
        {
            get
            {
                return LastRequestDate.ToString() ;
            }
        }

        public string KitDescriptionDisp
        {
            get
            {
                return kitDescription;
            }

        }

        public string CompanyDisp
        {
            get
            {
                return company;
            }

        }

    }
}
