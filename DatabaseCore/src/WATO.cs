/*
 * Data shapes for a tree of people: WATOMain is the root and holds WATOChild nodes, which nest
 * through their own children lists, with parentid naming a parent by its id. Both constructors
 * create an empty half list but leave children null. Code walking the tree must therefore check
 * children for null before iterating.
 */
using System.Collections.Generic;

namespace DatabaseCore
{
    public class WATOChild
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Null until assigned, since the constructor initialises only half.
        /// </summary>
        public List<WATOChild> children { get; set; }
        public List<string> half { get; set; }
        public string parentid { get; set; }
        public bool edit { get; set; }
        public bool active { get; set; }
        public bool match { get; set; }
        public float cms { get; set; }

        public WATOChild()
        {
            half = new List<string>();
        }
    }

    public class WATOMain
    {
        public string question { get; set; }
        public string description { get; set; }
        public string subjectname { get; set; }
        public float enteredcms { get; set; }
        public string id { get; set; }
        public bool active { get; set; }
        public bool edit { get; set; }
        public string name { get; set; }
        public float cms { get; set; }
        public bool match { get; set; }
        public bool edithalves { get; set; }
        public List<string> half { get; set; }
        public List<WATOChild> children { get; set; }

        public WATOMain()
        {
            half = new List<string>();
        }
    }

    /// <summary>
    /// Holds only an id and a name, with no link into the tree.
    /// </summary>
    public class WATOSiblings
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
