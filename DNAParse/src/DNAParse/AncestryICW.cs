/*
 * A record of strings that pairs a match's id, name and admin with the icw person's id, name and
 * admin, plus a Source.
 */
namespace DNAParse
{
	public class AncestryICW
	{
		public AncestryICW()
		{
		}
		
		public string matchid {get;set;}
		public string matchname {get;set;}
		public string matchadmin {get;set;}
		public string icwid {get;set;}
		public string icwname {get;set;}
		public string icwadmin {get;set;}
		public string Source {get;set;}		
	}
}
