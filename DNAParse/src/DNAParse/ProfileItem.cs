namespace DatabaseCore
{
    /// <summary>
    /// One profile (kit) a site offers after sign-in; the pages bind name. In DatabaseCore because
    /// pages that use only that namespace name it.
    /// </summary>
    public class ProfileItem
    {
        public string guid { get; set; }
        public string name { get; set; }
        public string source { get; set; }
    }
}
