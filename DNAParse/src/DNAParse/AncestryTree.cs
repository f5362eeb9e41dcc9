/*
 * Holds one record as a bag of string properties with no logic, validation or defaults, so every
 * unset property stays null.
 */
namespace DNAParse
{
    public class AncestryTree
    {
        public string testid { get; set; }
        public string matchid { get; set; }
        public string name { get; set; }
        public string admin { get; set; }
        public string surname { get; set; }
        public string given { get; set; }
        /// <summary>
        /// Dates are kept as raw text and never parsed here, so their format is whatever the code
        /// filling them supplies.
        /// </summary>
        public string birthdate { get; set; }
        public string deathdate { get; set; }
        public string birthplace { get; set; }
        public string deathplace { get; set; }
        public string relid { get; set; }
        public string source { get; set; }
        public string personid { get; set; }
        public string fatherid { get; set; }
        public string motherid { get; set; }
        public string matchguid { get; set; }
    }
}
