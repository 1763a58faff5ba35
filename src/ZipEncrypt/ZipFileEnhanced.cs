/*
 * Extends SharpZipLib's ZipFile, opened on a path with a password, with listing helpers that scan
 * entries front to back through a separate ZipInputStream over the same file. Both listings match
 * entries by name prefix and take folder paths with forward slashes, as ZipArchive passes them.
 * ZipNameTransform is set as the NameTransform during updates, so added and deleted names land
 * under a chosen folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

using System.Security;


namespace ZipEncrypt
{
    //inherits from ZipFile, but adds some much needed features
    public class ZipFileEnhanced : ZipFile
    {

        /// <summary>
        /// Kept because the listing methods reopen the file by path through their own stream.
        /// </summary>
        private String _fileName;
        private String _password;


        /// <summary>
        /// The base constructor opens the archive; setting Password lets the base class read and
        /// write encrypted entries.
        /// </summary>
        public ZipFileEnhanced(string filename, string password)
            : base(filename)
        {
            _fileName = filename;
            _password = password;
            this.Password = _password;
        }


         /// <summary>
         /// Only file entries whose names start with directory are kept. With TopDirectoryOnly an
         /// entry qualifies when it has as many slashes as directory, that is, when it sits
         /// directly inside it. Example: for "docs/" (one slash), "docs/a.txt" yields "a.txt" while
         /// "docs/sub/b.txt" (two slashes) is skipped; for "" only root-level files qualify.
         /// </summary>
         internal List<string> GetFiles(string directory, System.IO.SearchOption option)
         {
            
             List<string> Files = new List<string>();

             ZipInputStream stream = new ZipInputStream(File.OpenRead(_fileName));

                using (stream)
                {
                    // A null or empty password leaves the stream without one.
                    if (_password != null)
                    {
                        if (_password.Length > 0)
                        {
                            stream.Password = _password;
                        }
                    }

                    ZipEntry entry;
                    // GetNextEntry returns null after the last entry, which ends the scan.
                    while (((entry = stream.GetNextEntry()) != null))
                    {
                        if ((entry.IsFile & entry.Name.StartsWith(directory) == true))
                        {
                            if (option == System.IO.SearchOption.TopDirectoryOnly)
                            {
                                if (CountForwardSlashes(directory) == CountForwardSlashes(entry.Name))
                                {
                                    string nameOfJustFile = entry.Name.Substring(directory.Length);
                                    Files.Add(nameOfJustFile);
                                }
                            }
                            else
                            {
                                Files.Add(entry.Name);
                            }                            
                        }
                    }

                   
                }
           
                 return Files;
         }


         /// <summary>
         /// Accepts an empty string for the root, or a folder ending in either slash.
         /// </summary>
         internal List<string> GetDirectories(string directory, System.IO.SearchOption option)
         {
             if (directory.Length > 0 &&
                 (!(directory.EndsWith("\\"))) &&
                 (!directory.EndsWith("/")))
             {
                 throw new Exception("Not a valid directory path (string must end in backslash)");
             }
             List<string> directories = new List<string>();

             ZipInputStream stream = new ZipInputStream(File.OpenRead(_fileName));

                using (stream)
                {

                    if (_password != null)
                    {
                        if (_password.Length > 0)
                        {
                            stream.Password = _password;
                        }
                    }

                    ZipEntry entry;
                    while (((entry = stream.GetNextEntry()) != null))
                    {
                        // The prefix match takes both file and folder entries at any depth below
                        // directory.
                        if (entry.Name.StartsWith(directory))
                        {
                            if (option == System.IO.SearchOption.TopDirectoryOnly)
                            {
                                // Top-level mode keeps only the first folder name after directory,
                                // and the split on backslash relies on Path.GetDirectoryName
                                // returning backslash separators on Windows. Example: directory
                                // "docs/" with entry "docs/x/y/c.txt" gives "x/y/c.txt", whose
                                // folder part splits into "x", "y", "", so "docs/x\\" is added;
                                // "docs/a.txt" has no folder part, dirs[0] is empty and nothing is
                                // added.
                                string just2ndPart = entry.Name.Substring(directory.Length);

                                //need to add \\ because GetDirectoryName strips it off, and we need to add it back in
                                if (just2ndPart.Length > 0)
                                {
                                    string justDirs = Path.GetDirectoryName(just2ndPart) + "\\";
                                    string[] dirs = justDirs.Split(new String[] { "\\" }, System.StringSplitOptions.None );

                                    if (dirs[0].Length > 0)
                                    {
                                        string FinalAddDirName = directory + dirs[0] + "\\";

                                        // Contains keeps each folder name once.
                                        if (!(directories.Contains(FinalAddDirName)))
                                        {
                                            directories.Add(FinalAddDirName);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Adds the direct parent of each matching entry with a backslash
                                // appended: "docs/sub/b.txt" gives "docs\\sub\\", and a root entry
                                // gives "\\". Parents further up are not added on their own.
                                if (!(directories.Contains(Path.GetDirectoryName(entry.Name) + "\\")))
                                {
                                    directories.Add(Path.GetDirectoryName(entry.Name) + "\\");
                                }
                            }
                        }
                    }
                }

            return directories;
        }

         /// <summary>
         /// Opens a second ZipFileEnhanced on the same file and prepends each name, so the lines
         /// come out in reverse entry order.
         /// </summary>
         public String PrintFiles()
         {
             string s = "";

             using (ZipFileEnhanced ZipFile = new ZipFileEnhanced(_fileName, _password))
             {
                 List<String> filesInZip = ZipFile.GetFiles("", System.IO.SearchOption.AllDirectories);

                 foreach (string Path in filesInZip)
                 {
                     s = Path + "\n" + s;
                 }

                 return s;
             }

         }

         /// <summary>
         /// Lists every folder the AllDirectories scan yields, one per line, with forward slashes
         /// turned into backslashes.
         /// </summary>
         public String PrintDirectories()
         {
             List<string> dirs = new List<string>();

             foreach (string Path in GetDirectories("", System.IO.SearchOption.AllDirectories))
             {
               
                 dirs.Add(Path);
             }

      

            string returnS = "";

            foreach (string Path in dirs)
            {
                returnS = returnS + Path.Replace("/", "\\") + "\n";
            }

            return returnS;
         }

         /// <summary>
         /// Counts "/" by repeated IndexOf, starting just past the last hit; "docs/sub/b.txt" gives
         /// 2 and "" gives 0.
         /// </summary>
         private int CountForwardSlashes(String S)
         {
             int count = 0;

             int start = 0;

             bool done = false;

             while (!done)
             {
                 int i = S.IndexOf("/", start);

                if (i == -1)
                    done = true;
                else
                {
                    start = i + 1;
                    count += 1;
                }

             }

             return count;
         }

         /// <summary>
         /// Same count, for backslashes.
         /// </summary>
         private int CountBackSlashes(String S)
         {
             int count = 0;

             int start = 0;

             bool done = false;

             while (!done)
             {
                 int i = S.IndexOf("\\", start);

                 if (i == -1)
                     done = true;
                 else
                 {
                     start = i + 1;
                     count += 1;
                 }

             }

             return count;
         }
    }


    /// <summary>
    /// Maps names during an update: a file keeps only its bare name, placed under the given
    /// directory, with the forward slashes that entries store. Example: "docs\\" with
    /// "C:\\x\\a.txt" gives "docs/a.txt".
    /// </summary>
    internal class ZipNameTransform : INameTransform
    {
        private string _directoryToStoreInZip;

        public ZipNameTransform(string directoryToStoreInZip)
        {
            _directoryToStoreInZip = directoryToStoreInZip;
        }

        public string TransformFile(string name)
        {
            return (_directoryToStoreInZip + Path.GetFileName(name)).Replace("\\", "/");
        }

        /// <summary>
        /// Unlike TransformFile, keeps the whole name and its separators and only prefixes the
        /// folder.
        /// </summary>
        public string TransformDirectory(string name)
        {
           return _directoryToStoreInZip + name;
        }
    }
}
