/*
 * Json.NET data shapes: RootObject maps the response's "d" array to ResultItem entries, each
 * holding an id, name, row position, total count, flag and image URL.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.IO.Compression;
using Newtonsoft.Json;
using CsvHelper;
using HtmlAgilityPack;

using System.Dynamic;
using System.Net.Http.Headers;

namespace DNAParse
{
    public partial class FTDNAParse
    {
    }
    public class resultList
    {
        public string resultid1 { get; set; }
        public string resultid2 { get; set; }
    }
    public class ResultItem
    {
        public string __type { get; set; }
        public string resultid2 { get; set; }
        public string name { get; set; }
        public int rownum { get; set; }
        public int totalcount { get; set; }
        /// <summary>
        /// The JSON key "is23" binds to this int even though the property name differs.
        /// </summary>
        [JsonProperty("is23")]
        public int Is23Flag { get; set; }
        public string imageUrl { get; set; }
    }
    public class RootObject
    {
        /// <summary>
        /// If the JSON has no "d" key, Items stays null rather than an empty list.
        /// </summary>
        [JsonProperty("d")]
        public List<ResultItem> Items { get; set; }
    }
}
