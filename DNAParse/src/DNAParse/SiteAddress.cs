using System;

namespace DNAParse
{
    /// <summary>
    /// The DNA-sites setting: when the ALNOTRO_SITES_URL environment variable is set, every site
    /// request goes to &lt;that address&gt;/&lt;original host&gt;/&lt;original path and query&gt;;
    /// otherwise the site's own address is used.
    /// </summary>
    public static class SiteAddress
    {
        public const string Variable = "ALNOTRO_SITES_URL";

        public static string Resolve(string url)
        {
            string setting = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(setting) || !Uri.TryCreate(url, UriKind.Absolute, out Uri u) || !u.Scheme.StartsWith("http"))
                return url;
            return setting.TrimEnd('/') + "/" + u.Host + u.PathAndQuery;
        }
    }
}
