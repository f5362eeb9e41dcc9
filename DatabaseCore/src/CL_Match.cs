using System;

namespace DatabaseCore
{
    /// <summary>
    /// Match record with tree links, privacy flag, admin and notes.
    /// </summary>
    public class CL_Match
    {

        public string MatchID { get; set; }       // GeneGedcom Match ID
        public string Name { get; set; } // Name of the Match
        public decimal SharedCM { get; set; } // Shared cM

        public string TreeURL { get; set; }  // Tree URL
        public string MatchURL { get; set; } // Match URL
        public string TreePrivate { get; set; } // Tree is Private or not

        public string Admin { get; set; }  // Admin person in tree
        public string Notes { get; set; } // Notes

        private string _adminName;
        public string AdminName
        {
            get
            {
                // Stays null until BuildAdminName has been called; unlike CB_Match it is not
                // rebuilt on read.
                return _adminName;
            }
        }

        public void BuildAdminName()
        {
            // A null Name throws; names under 10 characters with an admin become "Name(m:Admin)".
            _adminName = (Name.Length < 10 && !String.IsNullOrEmpty(Admin)) ? Name + "(m:" + Admin + ")" : Name;
        }

    }
    }
