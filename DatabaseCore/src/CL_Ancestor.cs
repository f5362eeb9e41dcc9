/*
 * Holds one ancestor from a match's tree, with parent and person IDs, and decides whether two
 * records are the same person. The == operator compares surname and given name after normalizing
 * them, and compares dates only when both sides have one. Key builds a compact uppercase string
 * from name and dates once and caches it.
 */
using System;

namespace DatabaseCore
{
    public class CL_Ancestor
    {
        /// <summary>
        /// True if all four fields are identical.
        /// This is used to find individuals.
        /// </summary>
        public static bool operator ==(CL_Ancestor left, CL_Ancestor right)
        {
            // Apostrophes and case are ignored, so "O'Neil" matches "ONEIL".
            if (left.Surname.Replace("'", "").ToUpper() != right.Surname.Replace("'", "").ToUpper())
                return false;

            // Given names drop periods before comparing, so "J.R." equals "JR".
            if (left.Given.Replace(".", "").ToUpper() != right.Given.Replace(".", "").ToUpper())
                return false;

            // A date only rules out a match when both records have one; if either date is missing,
            // the pair can still match.
            if (!string.IsNullOrEmpty(left.BirthDate)
                && !string.IsNullOrEmpty(right.BirthDate))
                if (left.BirthDate != right.BirthDate)
                    return false;

            if (!string.IsNullOrEmpty(left.DeathDate)
                && !string.IsNullOrEmpty(right.DeathDate))
                if (left.DeathDate != right.DeathDate)
                    return false;
            return true;
        }

        public static bool operator !=(CL_Ancestor left, CL_Ancestor right)
        {
            // The != operator is simply the negation of ==, so both operators apply the same loose
            // rules.
            if (left == right)
                return false;
            return true;
        }


        private string key = string.Empty;

        public string MatchID { get; set; }        // The Match ID this person belongs to

        public string Surname { get; set; }
        public string Given { get; set; }
        public string BirthDate { get; set; }

        public string BirthPlace { get; set; }
        public string DeathDate { get; set; }
        public string DeathPlace { get; set; }

        public string FatherId { get; set; }
        public string MotherId { get; set; }

        public string PersonId { get; set; }
        public int RelId { get; set; }

        public string Key
        {
            get
            {
                // Key is built on first read and then cached, so later edits to the name or dates
                // do not change it; e.g. Given "John", Surname "O'Neil", BirthDate "1850-03-01",
                // DeathDate null gives "JOHNONEIL18500301 ".
                if(key == string.Empty )
                {
                    key = (Given ?? " ").ToUpper() + (Surname ?? " ").Replace("'", "").ToUpper() + (BirthDate ?? " ").Replace("-","") + (DeathDate ?? " ").Replace("-", "");
                }
                return key;
            }
        }

        public override bool Equals(object obj)
        {
            // Null or an object of another type is not equal.
            return (obj is CL_Ancestor other && this == other);
        }

    }
}
