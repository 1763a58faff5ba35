// Stand-in for Microsoft.Experimental.IO, the long path library, which NuGet does not serve:
// LongPathFile and LongPathDirectory with the members this program calls, over System.IO. Results
// are in Windows form: the caller's own prefix kept, and '\' between the parts that follow it.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Experimental.IO
{
    public static class LongPathFile
    {
        /// <summary>
        /// A trailing '\' is ignored: a file's path taken from a tree ends in one (see AddItem).
        /// </summary>
        public static bool Exists(string path) => File.Exists(path.TrimEnd('\\'));

        public static void Copy(string sourcePath, string destinationPath, bool overwrite) => File.Copy(sourcePath, destinationPath, overwrite);

        public static void Delete(string path) => File.Delete(path);

        public static void SetAttributes(string path, FileAttributes attributes) => File.SetAttributes(path, attributes);

        public static DateTime GetLastWriteTime(string path) => File.GetLastWriteTime(path);

        public static long GetFileLength(string path) => new FileInfo(path).Length;

        public static string GetFileDirectory(string path) => LongPathDirectory.GetDirectoryName(path);

        /// <summary>
        /// The callers pass full paths already, so the path is its own full name.
        /// </summary>
        public static string GetFullName(string path) => path;
    }

    public static class LongPathDirectory
    {
        public static bool Exists(string path) => Directory.Exists(path);

        public static void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public static void Delete(string path, bool recursive) => Directory.Delete(path, recursive);

        public static IEnumerable<string> GetFiles(string path, string searchPattern, SearchOption options) => List(path, searchPattern, options, true);

        public static IEnumerable<string> GetDirectories(string path, string searchPattern, SearchOption options) => List(path, searchPattern, options, false);

        public static IEnumerable<string> EnumerateDirectories(string path) => List(path, "*", SearchOption.TopDirectoryOnly, false);

        public static DateTime GetLastWriteTime(string path) => Directory.GetLastWriteTime(path);

        public static void SetAttributes(string path, FileAttributes attributes) => new DirectoryInfo(path).Attributes = attributes;

        /// <summary>
        /// Everything before the last '\': "C:\Docs\a.txt" gives "C:\Docs", and "C:\a.txt" the root
        /// "C:\".
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            string directory = path.Substring(0, Math.Max(path.LastIndexOf('\\'), 0));
            return directory.EndsWith(":") ? directory + @"\" : directory;
        }

        private static List<string> List(string path, string searchPattern, SearchOption options, bool files)
        {
            string prefix = path.EndsWith(@"\") ? path : path + @"\";
            List<string> result = new List<string>();
            foreach (string entry in files ? Directory.GetFiles(path, searchPattern) : Directory.GetDirectories(path, searchPattern))
                result.Add(prefix + Path.GetFileName(entry));
            if (options == SearchOption.AllDirectories)
                foreach (string directory in Directory.GetDirectories(path))
                    result.AddRange(List(prefix + Path.GetFileName(directory), searchPattern, options, files));
            return result;
        }
    }
}
