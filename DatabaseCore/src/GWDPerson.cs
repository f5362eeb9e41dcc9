/*
 * Holds one person's surname, given name, birth and death dates and places, and sex, all as plain
 * strings without parsing.
 */
namespace DatabaseCore
{
    /// <summary>
    /// Person row of a surname search.
    /// </summary>
    public class GWDPerson
    {
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string BirthDate { get; set; }
        public string DeathDate { get; set; }
        public string BirthLocation { get; set; }
        public string DeathLocation { get; set; }
        public string Sex { get; set; }
    }
}
