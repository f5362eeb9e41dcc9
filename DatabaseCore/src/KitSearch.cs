/*
 * Plain data classes for kit search results, all derived from the empty KSType so results of
 * different kinds share one base type. They hold counts, names, links, dates and match figures,
 * and they carry no SQLite attributes. Only KSMatch has logic: a read-only property that turns its
 * tag array into display text.
 */
using System;
using System.Linq;
using SQLite;
using GeneGenie.Gedcom;
using System.Collections.Immutable;

namespace DatabaseCore
    {
    public class KSKit : KSType  
        {        
        public string Company { get; set; }
        public string KitIdentifier { get; set; }
        public string KitName { get; set; } 
        public int SurnameCount { get; set; } 
        public int AncestorCount { get; set; } 
        public int TreeCount { get; set; } 
        public int MatchCount { get; set; } 
        public int ICWCount { get; set; } 
        public int ChromosomeCount { get; set; }
        }
    public class KSSurname : KSType
        {
        public string Surname { get; set; } 
        public int NameCount { get; set; } 
        public int TreeCount { get; set; } 
        }
    public class KSName : KSType
        {
        public string Name { get; set; } 
        public string Surname { get; set; } 
        public int TreeCount { get; set; } 
        public string TreeLink { get; set; } 
        public string MatchLink { get; set; } 
        /// <summary>
        /// The formatted strings sit beside the raw BirthDate/DeathDate text and the DateTime
        /// values; nothing in the class keeps the three in step.
        /// </summary>
        public string BirthDateFmt { get; set; } 
        public string DeathDateFmt { get; set; } 
        public string BirthDate { get; set; } 
        public string DeathDate { get; set; } 
        /// <summary>
        /// Non-nullable, so an unset date reads as DateTime.MinValue.
        /// </summary>
        public DateTime BirthDT { get; set; } 
        public DateTime DeathDT { get; set; } 
        public string BirthPlace { get; set; } 
        public string DeathPlace { get; set; } 

        }
    public class KSTree : KSType
        {
        /// <summary>
        /// NodeCount is a string here, unlike the integer counts in the other result classes.
        /// </summary>
        public string NodeCount { get; set; } 
        public string TreeLink { get; set; } 
        public string MatchLink { get; set; } 
        public string TreeName { get; set; } 
        public string MatchName { get; set; }
        /// <summary>
        /// Held as decimal, whereas KSMatch keeps its centimorgan figures as float.
        /// </summary>
        public decimal cM { get; set; }
        }
    /// <summary>
    /// Has no members; it only gives the KS result classes a common type.
    /// </summary>
    public class KSType
        {
        }
    public class KSMatch : KSType
        {
        public string Id { get; set; } 
        public string MatchId { get; set; } 
        public string Name { get; set; } 
        public float SharedCM { get; set; } 
        public float LargestCM { get; set; } 
        public int NumberOfSegments { get; set; } 
        public string ActualRelationship { get; set; } 
        public string CompanyRelationship { get; set; } 
        public string CalculatedRelationship { get; set; }  
        public string FamilyTree { get; set; } 
        public string Contact { get; set; } 
        public string Notes { get; set; } 
        public string ChromoBrowser { get; set; } 
        public string[] Tags { get; set; } 
        /// <summary>
        /// Rebuilt on every read by appending each tag followed by a newline. For example,
        /// ["A","B"] gives "A\nB\n", with a trailing newline. Null Tags or an empty array gives "".
        /// </summary>
        public string TagDisplay
            {
            get
                {
                string res = "";
                if (Tags != null)
                    {
                    // Count() is the LINQ extension, equal to Tags.Length for an array.
                    for (int x = 0; x < Tags.Count(); x++)
                        {
                        res = res + Tags[x] + Environment.NewLine;
                        }

                    }
                return res;
                }
            }
        public int TreeCount { get; set; } 
        public string MatchLink { get; set; } 
        public bool CanCompare { get; set; }
        }
    }
