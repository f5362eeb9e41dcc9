namespace DNAParse
{
    using Dapper;
    using DNAGeneticCore;
    using GeneticMatches;
    using HtmlAgilityPack;
    using Newtonsoft.Json;
    using SimpleUtilities;
    using GeedNetLibrary;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using static System.Net.Mime.MediaTypeNames;
    using CookieParams = GeneticMatches.CookieParams;   // 2024-07-11
    using GFWeb;
    using DatabaseCore;

    public partial class GMParse : GatherBase
    {

    }
}
