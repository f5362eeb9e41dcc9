namespace DNAParse
{
    using HtmlAgilityPack;
    using Newtonsoft.Json;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using static System.Net.Mime.MediaTypeNames;
    using DatabaseCore;

    public partial class GMParse : GatherBase
    {

    }
}
