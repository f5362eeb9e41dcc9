/*
 * Converts a dynamic person node, and recursively the fathers and mothers reachable through its
 * parents, into match-tree rows tagged with the given match id. Each field is read inside its own
 * try/catch, so a missing or malformed member leaves that field unset instead of stopping the row.
 * Positions double at each generation: a father gets twice the caller's number and a mother twice
 * plus one, so starting at 1 gives parents 2 and 3 and paternal grandparents 4 and 5.
 */
using System;

using HtmlAgilityPack;

namespace DNAParse;

public partial class GatherAncestry : GatherBase
{
    public void SavePerson(dynamic person, int af, string matchGuid)
    {
        DatabaseCore.Ancestry_matchTrees eu = new DatabaseCore.Ancestry_matchTrees();
        eu.matchid = matchGuid;

        if (person.lastName != null)
        {
            try
            {
                // fix newlines and quotes
                // make backslashes forward slashes
                eu.surname = person.lastName.ToString().Replace("\n", @"\n").Replace("\r", "").Replace("\"", "").Replace(@"\", "/");
            }
            catch { }
        }
        if (person.firstName != null)
        {
            try
            {
                // fix newlines and quotes
                // make backslashes forward slashes
                eu.given = person.firstName.ToString().Replace("\n", @"\n").Replace("\r", "").Replace("\"", "").Replace(@"\", "/");
            }
            catch { }
        }
        try
        {
            if (person.birth != null)
            {
                var bir = person.birth;
                if (bir.date != null)
                {
                    try
                    {
                        // Spaces in the trimmed date become hyphens, so "12 Mar 1901" is stored as
                        // "12-Mar-1901".
                        eu.birthdate = bir.date.ToString().Trim().Replace(' ', '-');
                    }
                    catch { }
                }
                var loc = bir.location;
                if (loc != null && loc.name != null)
                {
                    // Place names get the same newline and quote cleanup as names but keep their
                    // backslashes.
                    eu.birthplace = loc.name.ToString().Replace("\n", @"\n").Replace("\r", "").Replace("\"", "");
                }
            }
        }
        catch { }
        try
        {
            if (person.death != null)
            {
                var bir = person.death;
                if (bir.date != null)
                {
                    try
                    {
                        eu.deathdate = bir.date.ToString().Trim().Replace(' ', '-');
                    }
                    catch { }
                }
                var loc = bir.location;
                if (loc != null && loc.name != null)
                {
                    eu.deathplace = loc.name.ToString().Replace("\n", @"\n").Replace("\r", "").Replace("\"", "");
                }
            }
        }
        catch { }
        try
        {
            eu.personId = person.id;
        }
        catch { }
        var pars = person.parents;
        if (pars != null)
        {
            try
            {
                var per = pars.father;
                if (per != null)
                {
                    // The father id is set before recursing, so if the recursive call throws, the
                    // catch keeps this id and the mother is still processed.
                    eu.fatherId = per.id;
                    SavePerson(per, af * 2, matchGuid);
                }
            }
            catch { }
            try
            {
                var per = pars.mother;
                if (per != null)
                {
                    eu.motherId = per.id;
                    SavePerson(per, af * 2 + 1, matchGuid);
                }
            }
            catch { }
        }
        // Parents' rows are written before this one.
        eu.relid = af.ToString();
        // Source is left empty, and the creation date is stored as month/day/year text from the
        // local clock.
        eu.source = "";
        eu.created_date = DateTime.Now.ToString("MM/dd/yyyy");
        WithDbMutex(() => eh.AddMatchTreeItem(eu));
    }
}
