// Stands in for the maker's web service: runs MakerService as a program on 127.0.0.1.
using System;

namespace AlnoTroService
{
    public static class Program
    {
        /// <summary>
        /// AlnoTroService [port | http://127.0.0.1:port/] [SettingKey=Value ...]
        /// Serves on 127.0.0.1 (port 0 or none: a free port) until Ctrl+C or SIGTERM.
        /// </summary>
        public static int Main(string[] args)
        {
            var service = new MakerService();
            string address = "0";
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                if (eq > 0) service.Settings[arg.Substring(0, eq)] = arg.Substring(eq + 1);
                else address = arg;
            }
            service.Start(address);
            Console.WriteLine("AlnoTroService listening on " + service.Url);
            service.WaitForShutdown();
            return 0;
        }
    }
}
