/*
 * Wraps one zip file and its password and offers folder-style operations over its entries:
 * listing, existence, size and date checks, adding, removing and extracting. Callers pass paths
 * with backslashes, and each method turns them into the forward slashes the entries store. Every
 * method opens its own ZipFileEnhanced inside a using block, so no handle stays open between calls
 * and each change is committed on its own. Writes follow one order: BeginUpdate, set a
 * ZipNameTransform that places the bare file name under a folder, Add or Delete, then
 * CommitUpdate. An empty folder is recorded by adding a zero-length marker file inside it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;



namespace ZipEncrypt
{
    public class ZipArchive
    {

        /// <summary>
        /// Path of the archive on disk; every method reopens it from here.
        /// </summary>
        string _fileName;
        /// <summary>
        /// Null or empty means no password: the constructor and Extract then leave the stream
        /// password unset.
        /// </summary>
        String _password;
        /// <summary>
        /// Name of the zero-length file that AddDirectory creates in the temp folder and stores
        /// inside a folder, so that folder has an entry.
        /// </summary>
        const string emptyDirFileName = "_empty_directory_marker";

        /// <summary>
        /// Only creates the archive when the file is missing; an existing file is left as it is and
        /// opened later by each method.
        /// </summary>
        public ZipArchive(String filename, String password)
        {
            _fileName = filename;
            _password = password;



            FileInfo fi = new FileInfo(filename);
            if (!fi.Exists)
            {
                //can't create the file, if the directory doesn't exist      
                if (!fi.Directory.Exists)
                {
                    // Creates the missing parent folder, along with any missing folders above it,
                    // since File.Create fails without it.
                    fi.Directory.Create();
                }


                // Writing no entries and calling Finish leaves a valid zip with an empty central
                // directory, which ZipFile can later open for updates.
                using (ZipOutputStream newZip = new ZipOutputStream(File.Create(filename)))
                {
                    if (!(password == null))
                    {
                        if (password.Length > 0)
                        {
                            newZip.Password = password;
                        }
                    }
                    newZip.Finish();
                }
            }
        }




        /// <summary>
        /// Paths come back with forward slashes: with TopDirectoryOnly they are relative to
        /// directory, otherwise they are full entry names. Example: "docs\\" becomes "docs/", and
        /// the entry "docs/a.txt" is returned as "a.txt".
        /// </summary>
        public List<String> GetFiles(string directory, SearchOption option)
        {
            directory = ConvertBackSlashesToForwardSlashes(directory);



            using (ZipFileEnhanced Zip = new ZipFileEnhanced(_fileName, _password))
            {
                return Zip.GetFiles(directory, option);
            }
        }


        /// <summary>
        /// Reverse of the conversion below, turning stored entry names back into backslash paths.
        /// </summary>
        internal string ConvertForwardSlashesToBackSlashes(String S)
        {
            return S.Replace("/", "\\");
        }

        internal string ConvertBackSlashesToForwardSlashes(String S)
        {
            return S.Replace("\\", "/");
        }

        /// <summary>
        /// The folder must be empty or end in a slash, and the returned folder names end in a
        /// backslash; ZipFileEnhanced.GetDirectories shows how they are built.
        /// </summary>
        public List<String> GetDirectories(string directory, SearchOption option)
        {
            directory = ConvertBackSlashesToForwardSlashes(directory);

            using (ZipFileEnhanced Zip = new ZipFileEnhanced(_fileName, _password))
            {

                return Zip.GetDirectories(directory, option);
            }
        }

        //for testing with...
        internal string PrintFiles()
        {
            // Result lists every file entry, one per line.
            using (ZipFileEnhanced ZipFile = new ZipFileEnhanced(_fileName, _password))
            {
                return ZipFile.PrintFiles();
            }
        }

        internal string PrintDirectories()
        {
            using (ZipFileEnhanced Zip = new ZipFileEnhanced(_fileName, _password))
            {
                return Zip.PrintDirectories();
            }
        }

        /// <summary>
        /// Exact-case match on the full entry name; FindEntry returns the entry index, or -1 when
        /// the entry is absent.
        /// </summary>
        public Boolean FileExists(string file)
        {
            file = ConvertBackSlashesToForwardSlashes(file);

            using (ZipFileEnhanced ZipHandle = new ZipFileEnhanced(_fileName, _password))
            {
                if (ZipHandle.FindEntry(file, false) == -1)
                    return false;
                else
                    return true;
            }
        }

        public Boolean DirectoryExists(string directoryName)
        {
            directoryName = ConvertBackSlashesToForwardSlashes(directoryName);

            // The name must end in a slash after conversion, so "docs" without one returns false
            // even when the folder exists.
            if (!(directoryName.EndsWith("/")))
            {
                return false;
            }

            using (ZipFileEnhanced ZipHandle = new ZipFileEnhanced(_fileName, _password))
            {

                // The listing only holds direct parents of entries, so an intermediate folder may
                // be missing from it; the prefix test below still finds it. Example: with only
                // "docs/sub/b.txt" stored, "docs\\sub\\" becomes "docs/sub/", which starts with
                // "docs/", so "docs\\" is reported as present.
                List<string> directories = ZipHandle.GetDirectories("", System.IO.SearchOption.AllDirectories);

                foreach (string dir in directories)
                {
                    if (ConvertBackSlashesToForwardSlashes(dir).StartsWith(directoryName))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Throws rather than returning a sentinel value when the entry is missing.
        /// </summary>
        public Int64 FileLength(string file)
        {

            file = ConvertBackSlashesToForwardSlashes(file);
            using (ZipFileEnhanced ZipHandle = new ZipFileEnhanced(_fileName, _password))
            {
                int offset = ZipHandle.FindEntry(file, false);

                if (offset == -1)
                    throw new Exception("Tried to find the length of a file in the zip that does not exist!");



                // ZipEntry.Size is the uncompressed length, not the space the entry takes in the
                // archive.
                return ZipHandle[offset].Size;
            }
        }


        public DateTime GetDate(string file)
        {
            file = ConvertBackSlashesToForwardSlashes(file);

            using (ZipFileEnhanced ZipHandle = new ZipFileEnhanced(_fileName, _password))
            {
                // The index only confirms that the entry exists; GetEntry below looks it up again
                // by name to read its timestamp.
                int offset = ZipHandle.FindEntry(file, false);

                if (offset == -1)
                    throw new Exception("File doesn't exist in archive!");

                ZipEntry Entry = ZipHandle.GetEntry(file);

                return Entry.DateTime;
            }
        }






        /// This method adds a FILE to a currently archive

        //fileToCompressPath: name of the file to compress, with full path path (ex: "c\\folderA\\folderB\\file.mp3")
        // destinationDirectoryInZip: the directory in the zip to place it in, not including the FILE,
        // with a backslash at the end (ex: "my_music\\folderB\\")
        // (if this is empty, it will be placed in the root directory)
        // this is IMPORTANT.... if you don't end it in a backslash, and the string is non-empty, you could place this folder
        // incorrectly!!
        //overWrite: True if you want to overwrite the file (if it exists), false if you are not
        public void AddFile(string fileToCompressPath, string destinationDirectoryInZip, Boolean overWrite)
        {
            // An empty string stands for the archive root and is allowed without a trailing
            // backslash.
            if (!(destinationDirectoryInZip.EndsWith("\\")))
            {
                if (destinationDirectoryInZip.Length > 0)
                    throw new Exception("Not a valid directory path (string must end in backslash)");
            }

            // Only the bare file name is kept; the source folders are dropped and the entry goes
            // under destinationDirectoryInZip alone.
            string final_filename = new FileInfo(fileToCompressPath).Name;



            using (ZipFileEnhanced Zip = new ZipFileEnhanced(_fileName, _password))
            {

                // The duplicate check runs before BeginUpdate, so refusing to overwrite leaves the
                // archive untouched.
                if ((Zip.FindEntry(ConvertBackSlashesToForwardSlashes(destinationDirectoryInZip + final_filename), false) != -1) && (!overWrite))
                    throw new Exception("File already exists but you did not specify overwrite!");



                Zip.BeginUpdate();
                // The transform makes both Delete and Add below resolve to
                // destinationDirectoryInZip plus the bare name in forward slashes; e.g.
                // "my_music\\folderB\\" with "c\\folderA\\file.mp3" gives
                // "my_music/folderB/file.mp3".
                Zip.NameTransform = new ZipNameTransform(destinationDirectoryInZip);

                if (Zip.FindEntry(ConvertBackSlashesToForwardSlashes(destinationDirectoryInZip + final_filename), false) != -1)
                {
                    // Delete is given the bare name, and the transform maps it back to the full
                    // entry name, so the old entry is replaced rather than duplicated.
                    Zip.Delete(final_filename);
                }


                Zip.Add(fileToCompressPath);




                // Changes queued since BeginUpdate are written to the archive only here.
                Zip.CommitUpdate();
            }
        }



        /// <summary>
        /// pathOfDirToAdd is a folder inside the archive, ending in a backslash, not a path on
        /// disk.
        /// </summary>
        public void AddDirectory(string pathOfDirToAdd)
        {

            if (!(pathOfDirToAdd.EndsWith("\\")))
                throw new Exception("Not a valid directory path (string must end in backslash)");

            using (ZipFileEnhanced Zip = new ZipFileEnhanced(_fileName, _password))
            {

                // An entry with exactly the folder's name means the folder already exists, so
                // nothing is added.
                if (Zip.FindEntry(ConvertBackSlashesToForwardSlashes(pathOfDirToAdd), false) != -1)
                    return;

                Zip.BeginUpdate();
                // Places the marker under the folder: "docs\\" gives the entry
                // "docs/_empty_directory_marker".
                Zip.NameTransform = new ZipNameTransform(pathOfDirToAdd);


                // The writer is closed at once, leaving a zero-length file that Add can read.
                StreamWriter s = new StreamWriter(File.Create(Path.GetTempPath() + emptyDirFileName));
                s.Close();


                Zip.Add(Path.GetTempPath() + emptyDirFileName);

                Zip.CommitUpdate();
            }

            // The temp marker is deleted only after the using block, once CommitUpdate has copied
            // it into the archive.
            if (File.Exists(Path.GetTempPath() + emptyDirFileName))
            {
                File.Delete(Path.GetTempPath() + emptyDirFileName);
            }
        }




        /// <summary>
        /// pathFileToDelete names the stored entry, with backslashes or forward slashes. It is split
        /// so the transform maps the bare name back to the same folder for Delete.
        /// </summary>
        public void RemoveFile(string pathFileToDelete)
        {
            // Example: "docs\\a.txt" gives the directory "docs\\" and the file "a.txt", and the
            // transform turns "a.txt" back into "docs/a.txt" for Delete.
            String directory = Path.GetDirectoryName(pathFileToDelete) + "\\";
            String file = Path.GetFileName(pathFileToDelete);

            using (ZipFileEnhanced Zip = new ZipFileEnhanced(_fileName, _password))
            {
                // Checked before BeginUpdate, so a missing entry throws with the archive
                // unchanged.
                if (Zip.FindEntry(ConvertBackSlashesToForwardSlashes(pathFileToDelete), false) == -1)
                    throw new Exception("Trying to remove a file that doesn't exist in archive!");

                Zip.BeginUpdate();
                Zip.NameTransform = new ZipNameTransform(directory);
                Zip.Delete(file);
                Zip.CommitUpdate();
            }
        }

        /// <summary>
        /// Each file entry under the prefix, marker files included, is removed through RemoveFile,
        /// which commits separately, so the archive is rewritten once per file. Folder entries that
        /// are not files are not listed by GetFiles and stay.
        /// </summary>
        public void RemoveDirectory(string directory)
        {
            foreach (String path in GetFiles(directory, SearchOption.AllDirectories))
            {
                RemoveFile(path);
            }
        }

        /// <summary>
        /// Works in two passes. ZipFileEnhanced first checks that the entry exists and that the
        /// destination may be written. A ZipInputStream then reads entries from the start until the
        /// name matches exactly, which leaves the stream at that entry's data.
        /// </summary>
        public void Extract(string file, string destination, Boolean overwrite)
        {
            file = ConvertBackSlashesToForwardSlashes(file);

            using (ZipFileEnhanced ZipHandle = new ZipFileEnhanced(_fileName, _password))
            {
                int offset = ZipHandle.FindEntry(file, false);

                if (offset == -1)
                    throw new Exception("Trying to remove a file that doesn't exist in archive!");

                // With overwrite set, File.Create below truncates the existing destination.
                if ((File.Exists(destination)) && (!overwrite))
                    throw new Exception("Destination file already exists, and not set to overwrite.");
            }

            using (ZipInputStream stream = new ZipInputStream(File.OpenRead(_fileName)))
            {
                if (_password != null)
                {
                    if (_password.Length > 0)
                    {
                        stream.Password = _password;
                    }
                }

                Boolean done = false;


                while (!done)
                {
                    ZipEntry entry = stream.GetNextEntry();

                    if (entry.Name == file)
                    {
                        done = true;
                    }
                }

                // Creates the destination's folder chain when the path has one; a bare file name
                // writes into the working directory.
                string FileDirectory = Path.GetDirectoryName(destination);


                string FileFilenameOnly = Path.GetFileName(destination);
                if (FileDirectory.Length > 0)
                {
                    Directory.CreateDirectory(FileDirectory);
                }


                // A destination with no file name part, such as one ending in a separator, writes
                // nothing.
                if (FileFilenameOnly != string.Empty)
                {
                    using (FileStream fileStreamer = File.Create(destination))
                    {
                        int size = 2048;
                        byte[] data = new byte[2048];
                        // Copies in 2048-byte chunks until Read returns 0; the last Write, with
                        // size 0, adds nothing.
                        do
                        {
                            size = stream.Read(data, 0, data.Length);
                            fileStreamer.Write(data, 0, size);

                        } while (size > 0);
                    }
                }
            }


        }
    }








}
