/*
 * Gathers, under one AncestorKey, the match names, match IDs, person IDs and cluster numbers
 * linked to it, and renders them as display text. Callers fill the public lists directly after
 * construction. ClusterList joins the cluster numbers in numeric order. MatchNameList joins the
 * match names with HTML line breaks, optionally putting one cluster's names first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElvoNo.CLM3D
{
    public class AncestorStats
    {
        public List<string> MatchNames;
        public List<string> MatchIDs;
        public List<string> PersonIds;
        public List<string> ClusterNumbers;

        public string AncestorKey;
        public AncestorStats()
        {
            MatchNames = new List<string>();
            MatchIDs = new List<string>();
            ClusterNumbers = new List<string>();
            PersonIds = new List<string>();
        }

        public string ClusterList
        {
            get
            {
                string ret = "";
                try
                {
                    // Each entry is sorted by its int value, so {"10","2"} gives "2, 10". OrderBy
                    // parses every key before it yields the first item, so a single null or
                    // non-numeric entry sends control to the catch with ret still empty, and the
                    // whole list comes back as "".
                    foreach (string s in ClusterNumbers.OrderBy(x => int.Parse(x)))
                    {
                        if (!string.IsNullOrEmpty(ret))
                            ret += ", ";

                        ret += s;
                    }
                }
                catch { }
                return ret;
            }
        }

        public string MatchNameList(string curClus)
        {
            string ret = "";
            // This makes two passes over the alphabetical names. The first takes names that begin
            // with "Cluster {curClus} - " and the second takes all the rest, so that cluster's
            // matches lead. For example, with curClus "3", "Cluster 3 - B" comes before "Cluster 1
            // - A". "Cluster 30 - C" does not count as cluster 3, because the prefix includes " -
            // ".
            if (!string.IsNullOrEmpty(curClus))
            {
                foreach (string n in MatchNames.OrderBy(x => x))
                {
                    if (n.StartsWith("Cluster " + curClus + " - "))
                    {
                        if (!string.IsNullOrEmpty(ret))
                            ret += "<br/>";

                        ret += n;
                    }
                }

                foreach (string n in MatchNames.OrderBy(x => x))
                {
                    if (!n.StartsWith("Cluster " + curClus + " - "))
                    {
                        if (!string.IsNullOrEmpty(ret))
                            ret += "<br/>";

                        ret += n;
                    }
                }
            }
            else
            {
                // With no cluster given, all names are simply joined in alphabetical order.
                foreach (string n in MatchNames.OrderBy(x => x))
                {
                    if (!string.IsNullOrEmpty(ret))
                        ret += "<br/>";

                    ret += n;
                }
            }
            return ret;
        }

    }
}
