// Stands in for Plugin.FilePicker (CrossFilePicker, IFilePicker, FileData): the file dialog asks on the console for a path, one line from standard input; an empty line is Cancel.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker
{
    public static class CrossFilePicker
    {
        public static IFilePicker Current { get; } = new ConsoleFilePicker();
    }

    class ConsoleFilePicker : IFilePicker
    {
        public Task<FileData> PickFile()
        {
            Console.WriteLine("? file to open, empty = Cancel");
            string path = Console.In.ReadLine();
            if (string.IsNullOrWhiteSpace(path)) return Task.FromResult<FileData>(null);
            path = Path.GetFullPath(path.Trim());
            return Task.FromResult(new FileData(path, Path.GetFileName(path)));
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public interface IFilePicker
    {
        Task<FileData> PickFile();
    }

    public class FileData
    {
        public FileData(string filePath, string fileName)
        {
            FilePath = filePath;
            FileName = fileName;
        }

        public string FilePath { get; set; }
        public string FileName { get; set; }
    }
}
