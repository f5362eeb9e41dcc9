/*
 * Holds the settings for one cluster run and turns them into a short summary marked up with HTML.
 * ProgressEventArgs carries a processed count, a total and a status message for progress reports.
 * MetaData keeps file identity, kit and title, cM bounds, threshold and sort choices, inclusion
 * flags, and tag and surname filters, all as public fields with defaults. ToString reads only the
 * cM range, threshold, the two sort options, the orphan flag, tag weight and the three lists; the
 * other fields never appear in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ElvoNo.CLM3D
{
    /// <summary>
    /// Progress payload with Processed out of Total and a Substatus message; the values are not
    /// checked here.
    /// </summary>
    public class ProgressEventArgs : System.EventArgs
    {
        public int Processed;
        public int Total;
        public string Substatus;
    }

    public class MetaData
    {
        public string FileName;
        public string FullFilePath;
        public bool MetaExists;

        public string KitID = "";
        public string Title = "";

        public bool HightlightMidline = true;

        public SortOption SortBy = SortOption.ByInclusion;
        public InclusionThreshold Threshold = InclusionThreshold.Standard;

        public ClusterSortOption ClusterSort = ClusterSortOption.BySize;

        public TagWeightOption TagWeight = TagWeightOption.None;

        public bool IncludeOrphans = false;
        public bool IncludeAncestors = true;
        public bool IncludeSingleAncestors = false;
        public bool CreateGEDCOM = false;

        /// <summary>
        /// Both bounds start at 0, and ToString prints them unchanged, so an untouched instance
        /// shows "cM: 0 - 0".
        /// </summary>
        public int mincM = 0;
        public int maxcM = 0;
        public string Company = "";

        public List<string> IncludeTags = new List<string>();
        public List<string> ExcludeTags = new List<string>();
        public List<string> Surname = new List<string>();

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("cM: ");
            sb.Append(mincM.ToString());
            sb.Append(" - ");
            sb.Append(maxcM.ToString());

            // The threshold is shown as a fraction: Standard is 1/2, Easy 1/3 and Strict 2/3. A
            // value not listed here adds nothing, not even the period after the cM range.
            switch (Threshold)
            {
                case InclusionThreshold.Standard:
                    {
                        sb.Append(".  1/2 Inclusion.");
                    }
                    break;
                case InclusionThreshold.Easy:
                    {
                        sb.Append(".  1/3 Inclusion.");
                    }
                    break;
                case InclusionThreshold.Strict:
                    {
                        sb.Append(".  2/3 Inclusion.");
                    }
                    break;
            }

            // Only BycM and ByInclusion produce text, and any other SortBy value adds nothing.
            switch (SortBy)
            {
                case SortOption.BycM:
                    {
                        sb.Append("  Clusters ordered by cM");
                    }
                    break;
                case SortOption.ByInclusion:
                    {
                        sb.Append("  Clusters ordered by inclusion");
                    }
                    break;
            }

            // The Multi variants reuse the cM or size wording and add the Superclusters phrase.
            switch (ClusterSort)
            {
                case ClusterSortOption.BycM:
                    {
                        sb.Append(", sorted by cM.");
                    }
                    break;
                case ClusterSortOption.BySize:
                    {
                        sb.Append(", sorted by size.");
                    }
                    break;
                case ClusterSortOption.BycMMulti:
                    {
                        sb.Append(", sorted by cM with Superclusters.");
                    }
                    break;
                case ClusterSortOption.BySizeMulti:
                    {
                        sb.Append(", sorted by size with Superclusters.");
                    }
                    break;
            }

            // The HTML break splits the summary into a range and sorting line and a flags and
            // filters line.
            sb.Append("<br/>");

            if (IncludeOrphans)
                sb.Append("Unclustered Matches Included.  ");

            // The default None, like any value not listed here, adds no text.
            switch (TagWeight)
            {
                case TagWeightOption.ClusterWeight:
                    {
                        sb.Append("Tags Weighted Closer.  ");
                    }
                    break;
                case TagWeightOption.ClusterFull:
                    {
                        sb.Append("Tag Clustering Forced.  ");
                    }
                    break;
                case TagWeightOption.SuperCluster:
                    {
                        sb.Append("Tag Superclustering.  ");
                    }
                    break;
            }

            // Each list prints its label once, then its values joined by ", ", with no space after
            // the colon. For example, IncludeTags {"a","b"} yields "Included Tags:a, b". The lists
            // are appended back to back with no separator between them.
            if (IncludeTags.Count > 0)
            {
                // labelWritten turns true after the first tag, so later tags get ", ".
                bool labelWritten = false;
                foreach (string t in IncludeTags)
                {
                    if (!labelWritten)
                        sb.Append("Included Tags:");
                    else
                        sb.Append(", ");

                    labelWritten = true;

                    sb.Append(t);
                }
            }

            if (ExcludeTags.Count > 0)
            {
                bool labelWritten = false;
                foreach (string s in ExcludeTags)
                {
                    if (!labelWritten)
                        sb.Append("Excluded Tags:");
                    else
                        sb.Append(", ");

                    labelWritten = true;

                    sb.Append(s);
                }
            }

            // Surname follows the same label-then-comma pattern, and an empty list contributes
            // nothing.
            if (Surname.Count > 0)
            {
                bool labelWritten = false;
                foreach (string s in Surname)
                {
                    if (!labelWritten)
                        sb.Append("Surname:");
                    else
                        sb.Append(", ");

                    labelWritten = true;

                    sb.Append(s);
                }
            }

            return sb.ToString();
        }
    }
}
