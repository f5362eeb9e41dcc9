/*
 * Carries four public string fields as one plain record.
 */
namespace DatabaseCore
{
    public class MatchItem
    {
        public string matchGuid;
        public string matchTreeId;
        public string matchTreeNodeCount;
        public string testGuid;
    }
}
