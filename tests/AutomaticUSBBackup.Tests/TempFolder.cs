using System;
using System.IO;
using Xunit;

// The tests change the working folder and Settings.current, so none of them run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutomaticUSBBackup.Tests
{
    /// <summary>
    /// Each test runs in a new temporary working folder, deleted afterwards. A Windows path such as
    /// C:\Docs is the folder C:/Docs in it (stubs/winpaths).
    /// </summary>
    public abstract class TempFolder : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _previous = Directory.GetCurrentDirectory();

        protected TempFolder()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
        }

        protected static void Write(string path, string text)
        {
            if (Path.GetDirectoryName(path) != "")
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(_previous);
            Directory.Delete(Folder, true);
        }
    }
}
