/*
 * Wraps a backup archive that is either a password-protected archive.zip under the archive path or
 * a plain folder tree rooted at that path, and offers one set of file and directory operations
 * over both. Each operation branches on the mode chosen in the constructor. Callers pass full
 * paths that begin with _path. In ZIP mode, StripArchivePath turns these into entry names relative
 * to the archive, and listings convert ZIP forward slashes back to backslashes and put _path back
 * in front.
 */
using System;
using System.Collections.Generic;
using Microsoft.Experimental.IO;
using ZipEncrypt;
using System.IO;

namespace AutomaticUSBBackup
{
    public class Archive
    {
        #region privates
        /// <summary>
        /// Set by the constructor; the file and directory operations branch on it to choose between
        /// _zipArchive and the long-path file system calls.
        /// </summary>
        private bool _isCompressedArchive;

        /// <summary>
        /// The corresponds to the path of the boot medium, such as "K:\Program Files\Misc Utilities\BackupUSBConfig\archive"
        /// </summary>
        private string _path;

        private ZipArchive _zipArchive;
        #endregion

        #region constructor
        public Archive(string archivePath, bool isCompressedArchive, string password)
        {
            _path = archivePath;
            _isCompressedArchive = isCompressedArchive;
            if (isCompressedArchive)
            {
                // _path is joined to archive.zip with no separator, so the archive path is
                // expected to end with a backslash.
                _zipArchive = new ZipArchive(_path + @"archive.zip", password);
            }
            else //directory archive
            {
                // Directory mode creates the root folder up front, so later copies into it have a
                // parent.
                if (!LongPathDirectory.Exists(_path))
                    LongPathDirectory.CreateDirectory(_path);
            }
        }


        public void DetermineArchiveType()
        {
            _isCompressedArchive = false;
        }
        #endregion



        //the files are returned in format
        // "K:\Program Files\Misc Utilities\BackupUSBConfig\archive\SubDir\file.txt"

        public List<string> GetFiles(string initialDir, SearchOption so)
        {
            if (_isCompressedArchive)
            {
                List<string> files = new List<string>();

                // Makes the caller's full path relative to the archive root and adds a trailing
                // backslash, so '<_path>Sub' becomes 'Sub\'. An empty result stays empty, so the
                // search starts at the archive root.
                string archiveInitialDir = this.StripArchivePath(initialDir);
                if (!archiveInitialDir.EndsWith(@"\") && archiveInitialDir.Length > 0)
                    archiveInitialDir += @"\";

                foreach (string s in _zipArchive.GetFiles(archiveInitialDir, so))
                {
                    // ZIP entries use forward slashes; converting them and prefixing _path gives
                    // full paths, e.g. 'Sub/a.txt' becomes '<_path>Sub\a.txt'.
                    files.Add(_path + ConvertForwardSlashesToBackSlashes(s));
                }
                return files;
            }
            else
            {
                List<string> files = new List<string>();
                // The relative part is re-rooted onto _path; a missing directory yields an empty
                // list instead of an exception.
                string directory = _path + this.StripArchivePath(initialDir);
                if ( Microsoft.Experimental.IO.LongPathDirectory.Exists(directory) )
                    files.AddRange(LongPathDirectory.GetFiles(directory, @"*", so));
                return files;
            }
        }

        public List<string> GetDirectories(string initialDir, SearchOption so)
        {
            if (_isCompressedArchive)
            {
                List<string> dirs = new List<string>();

                string archiveInitialDir = this.StripArchivePath(initialDir);
                if (!archiveInitialDir.EndsWith(@"\") && archiveInitialDir.Length > 0)
                    archiveInitialDir += @"\";

                foreach (string s in _zipArchive.GetDirectories(archiveInitialDir, so))
                {
                    dirs.Add(_path + ConvertForwardSlashesToBackSlashes(s));
                }
                return dirs;
            }
            else //the subdirectory method
            {
                List<string> dirs = new List<string>();
                string directory = _path + this.StripArchivePath(initialDir);
                if (Microsoft.Experimental.IO.LongPathDirectory.Exists(directory))
                    dirs.AddRange(LongPathDirectory.GetDirectories(directory, @"*", so));
                return dirs;
            }

        }

        public bool FileExists(string file)
        {
            if (_isCompressedArchive)
            {
                // ZIP mode looks the entry up by its archive-relative name, while directory mode
                // checks the full path unchanged.
                return _zipArchive.FileExists(StripArchivePath(file));
            }
            else
            {
                return LongPathFile.Exists(file);
            }
        }

        public bool DirectoryExists(string directory)
        {
            if ( _isCompressedArchive)
            {
                return _zipArchive.DirectoryExists(StripArchivePath(directory));
            }
            else
            {
                return LongPathDirectory.Exists(directory);
            }

        }

        public long FileLength(string path)
        {
            if (_isCompressedArchive)
            {
                return _zipArchive.FileLength(StripArchivePath(path));
            }
            else
            {
                return LongPathFile.GetFileLength(path);
            }
        }

        public void CreateDirectory(string path)
        {
            // ZIP mode adds the directory as an entry; on disk it is created only when absent.
            if (_isCompressedArchive)
                _zipArchive.AddDirectory(StripArchivePath(path));
            else if (!LongPathDirectory.Exists(path))
                LongPathDirectory.CreateDirectory(path);
        }

        public bool CopyFileInto(string source, string destinationInArchive, bool overwrite)
        {
            try
            {
                if (_isCompressedArchive)
                {
                    // The ZIP library receives the destination folder inside the archive, not the
                    // file name: '<_path>Sub\a.txt' strips to 'Sub\a.txt', and its directory 'Sub'
                    // plus a backslash gives 'Sub\'.
                    _zipArchive.AddFile( source, LongPathDirectory.GetDirectoryName(this.StripArchivePath(destinationInArchive))+@"\", overwrite);
                }
                else
                {
                    LongPathFile.Copy(source, destinationInArchive, overwrite);
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure in either mode comes back as false rather than an exception, so
                // callers must check the result.
                return false;
            }
        }

        public bool CopyFileOutOf(string fileToCopy, string destFile, bool overwrite)
        {
            try
            {
                if (_isCompressedArchive)
                {
                    _zipArchive.Extract(this.StripArchivePath(fileToCopy), destFile, overwrite);
                }
                else
                {
                    // The copy needs the destination's parent folder, so it is created first if
                    // missing.
                    string dir = LongPathFile.GetFileDirectory(destFile);
                    if (!LongPathDirectory.Exists(dir)) //sometimes the source file is an empty folder
                        LongPathDirectory.CreateDirectory(dir);

                    LongPathFile.Copy(fileToCopy, destFile, overwrite);
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public void CopyDirectoryInto()
        {
        }

        public void DeleteDirectory(string directory)
        {
            if (_isCompressedArchive)
            {
                _zipArchive.RemoveDirectory(this.StripArchivePath(directory));
            }
            else
            {
                // FileUtils is asked to set the Normal attribute across the directory before the
                // recursive delete, since read-only files would stop it.
                FileUtils.SetDirectoryAllFileAttribute(directory, System.IO.FileAttributes.Normal);
                LongPathDirectory.Delete(directory, true);
            }
        }

        public DateTime GetDateOfFile(string file)
        {
            if (_isCompressedArchive)
            {
                return _zipArchive.GetDate(StripArchivePath(file));
            }
            else
            {
                return LongPathFile.GetLastWriteTime(file);
            }
        }
        
        public void Delete(string fileToDelete)
        {
            if (_isCompressedArchive)
            {
                _zipArchive.RemoveFile(StripArchivePath(fileToDelete));
            }
            else
            {
                // Resetting to Normal clears a read-only flag that would otherwise make the delete
                // fail.
                LongPathFile.SetAttributes(fileToDelete, System.IO.FileAttributes.Normal);
                LongPathFile.Delete(fileToDelete);
            }
        }

        internal string StripArchivePath(string path)
        {
            // Assumes path starts with _path and drops that many leading characters; a path
            // shorter than _path maps to the archive root, "".
            if (path.Length >= _path.Length)
            {
                return path.Substring(_path.Length);
            }
            else
            {
                return "";
            }
        }

        //deletes the whole archive
        internal void DeleteArchive()
        {
                // Removes archive.zip and each top-level subdirectory of _path, which clears
                // either kind of archive; other files lying directly in _path are left.
                if (Microsoft.Experimental.IO.LongPathFile.Exists(_path+@"archive.zip"))
                {
                    Microsoft.Experimental.IO.LongPathFile.SetAttributes(_path + @"archive.zip", System.IO.FileAttributes.Normal);
                    Microsoft.Experimental.IO.LongPathFile.Delete(_path + @"archive.zip");
                }

                //in the case of a place where no partial deletes occurred, we would have to remove the subdirectories
                foreach (string subdirectory in Microsoft.Experimental.IO.LongPathDirectory.GetDirectories(_path, "*", SearchOption.TopDirectoryOnly))
                {
                    FileUtils.SetDirectoryAllFileAttribute(subdirectory, System.IO.FileAttributes.Normal);
                    Microsoft.Experimental.IO.LongPathDirectory.Delete(subdirectory, true);
                }
        }

        //The ZIP file stores files using a forward slash, but the normal file system uses a back slash - so
        //we use our ZIP library type functions to convert one to the other
        internal string ConvertForwardSlashesToBackSlashes(string S)
        {
            return S.Replace(@"/", @"\");
        }

        internal string ConvertBackSlashesToForwardSlashes(string S)
        {
            return S.Replace(@"\", @"/");
        }
    }
}
