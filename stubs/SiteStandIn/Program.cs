// Stand-in for the DNA sites (Ancestry, 23andMe, FTDNA, GEDmatch, MyHeritage) and WikiTree: run as a program, serves a folder of response files.
using System;
using System.Threading.Tasks;

namespace SiteStandIn
{
    internal static class Program
    {
        // dotnet run --project stubs/SiteStandIn -- <folder> [port]   (stop with Ctrl+C)
        private static async Task<int> Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: SiteStandIn <folder> [port]"); return 2; }
            await using var server = await SiteServer.StartAsync(args[0], args.Length > 1 ? int.Parse(args[1]) : 0, Console.Out);
            Console.WriteLine($"SiteStandIn serving {server.Folder} at {server.Address}");
            Console.Out.Flush();
            await server.WaitForShutdownAsync();
            return 0;
        }
    }
}
