/*
 * A property bag for one match row. Every value is held as a string, including numeric-looking
 * ones such as sharedCM and sharedSegments and flags such as starred, viewed and archived. Nothing
 * here parses or validates them.
 */
namespace DNAParse
{
	public class AncestryMatch
	{
		public AncestryMatch()
		{
		}
		public string testid{get; set;}
		public string matchid{get; set;}
		public string name{get; set;}
		public string admin{get; set;}
		public string people{get; set;}
		public string range{get; set;}
		public string confidence{get; set;}
		public string sharedCM{get; set;}
        public string sharedSegments {get;set;}
        public string lastlogin{get; set;}
		public string starred{get; set;}
		public string viewed{get; set;}
		public string pprivate{get; set;}
        public string hint {get;set;}
		public string archived{get; set;}
		public string note {get;set;}
		
		public string imageurl{get; set;}
		public string profileurl{get; set;}
		public string treeurl{get; set;}
		public string scanned{get; set;}
		public string membersince{get; set;}
        /// <summary>
        /// Each region field is a single string, so any list of regions has to be packed into it by
        /// whoever fills it.
        /// </summary>
        public string ethnicregions {get;set;}
        public string ethnictraceregions {get;set;}
        public string matchurl { get;set;}   
	}
}
