/*
 * A surname with counts of files and people; it has no table attributes.
 */
namespace DatabaseCore
{
    public class GWDSurname
    {
        public string LastName { get; set; }
        public int Files { get; set; }
        public int People { get; set; }

    }
}
