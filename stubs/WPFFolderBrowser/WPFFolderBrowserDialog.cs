// Stands in for WPFFolderBrowser (WPFFolderBrowserDialog): the folder dialog asks on the console for a path, one line from standard input; an empty line is Cancel.
using System;
using System.IO;

namespace WPFFolderBrowser
{
    public class WPFFolderBrowserDialog
    {
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }

        public bool? ShowDialog()
        {
            Console.WriteLine("? folder (now " + InitialDirectory + "), empty = Cancel");
            string path = Console.In.ReadLine();
            if (string.IsNullOrWhiteSpace(path)) return false;
            FileName = Path.GetFullPath(path.Trim());
            return true;
        }
    }
}
