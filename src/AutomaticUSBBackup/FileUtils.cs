using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Experimental.IO;

namespace AutomaticUSBBackup
{
    /// <summary>
    /// Path, file and password helpers of the backup set and the archive. A network item is a
    /// workgroup and a UNC path in one: "WORKGROUP\\\server\share\Docs\" is \\server\share\Docs\
    /// in WORKGROUP, and the archive keeps it under "WORKGROUP\server\share\Docs\".
    /// </summary>
    public static class FileUtils
    {
        private const string _UNC_IN_ITEM = @"\\\";

        /// <summary>
        /// The Names of a node and its parents, root first, each followed by '\': the drive node
        /// "C:" gives "C:\", a file gives "C:\Docs\a.txt\". Nodes without a Name add nothing.
        /// </summary>
        public static string FullPathUsingName(ThreeStateTreeNode node)
        {
            string path = "";
            for (TreeNode n = node; n != null; n = n.Parent)
            {
                if (n.Name.Length > 0)
                    path = n.Name + @"\" + path;
            }
            return path;
        }

        public static string StripLastSlash(string path)
        {
            return path.TrimEnd('\\');
        }

        /// <summary>
        /// The workgroup of a network item, or "" for any other path.
        /// </summary>
        public static string GetWorkgroup(string item)
        {
            int unc = item.IndexOf(_UNC_IN_ITEM);
            return unc > 0 ? item.Substring(0, unc) : "";
        }

        /// <summary>
        /// The workgroup of an archive path below the archive folder, as the archive tree gives
        /// it: "WORKGROUP\server\share\a.txt" gives "WORKGROUP", and a drive's "C\Docs\" gives "".
        /// </summary>
        public static string GetWorkgroupFromTreeview(string path)
        {
            int slash = path.IndexOf('\\');
            return slash > 1 ? path.Substring(0, slash) : "";
        }

        /// <summary>
        /// The UNC path of a network item, and any other path as it is.
        /// </summary>
        public static string ConvertNetworkItemToFileSystem(string item)
        {
            int unc = item.IndexOf(_UNC_IN_ITEM);
            return unc > 0 ? item.Substring(unc + 1) : item;
        }

        /// <summary>
        /// True for a UNC path that names no folder that can be made: "\\", a server or a share.
        /// </summary>
        public static bool InvalidNetworkPath(string path)
        {
            return path.StartsWith(@"\\") && path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length < 3;
        }

        /// <summary>
        /// True when the local form of an archive folder is a folder that can be made on this
        /// computer: a drive path, or a UNC path below a share.
        /// </summary>
        public static bool ConvertArchiveItemToNetworkFileSystem(string localPath)
        {
            return !InvalidNetworkPath(localPath);
        }

        /// <summary>
        /// True for a path that can name a file: not empty, no longer than _MAX_PATH_CHARS, and
        /// without a character that no path may hold.
        /// </summary>
        public static bool IsValidPath(string path)
        {
            return path.Length > 0 && path.Length <= Settings._MAX_PATH_CHARS && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
        }

        public static void SetDirectoryAllFileAttribute(string directory, FileAttributes attributes)
        {
            foreach (string file in LongPathDirectory.GetFiles(directory, "*", SearchOption.AllDirectories))
                LongPathFile.SetAttributes(file, attributes);
        }

        /// <summary>
        /// The number and size of the files of a folder (all below it) or of one file. A missing
        /// path gives none, and a cancel on the worker stops the count early.
        /// </summary>
        public static BackupInfo GetEstimates(string path, BackgroundWorker worker)
        {
            BackupInfo info = new BackupInfo();
            if (LongPathFile.Exists(path))
            {
                info.NumberOfFiles = 1;
                info.TotalSizeBytes = LongPathFile.GetFileLength(path);
            }
            else if (LongPathDirectory.Exists(path))
            {
                foreach (string file in LongPathDirectory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    if (worker.CancellationPending)
                        break;
                    info.NumberOfFiles++;
                    info.TotalSizeBytes += LongPathFile.GetFileLength(file);
                }
            }
            return info;
        }

        /// <summary>
        /// The stored form of a password: encrypted with Settings._CRYPTO_KEY, in base 64. An empty
        /// text stays empty.
        /// </summary>
        public static string Encrypt(string text)
        {
            if (text.Length == 0)
                return "";
            using (SymmetricAlgorithm crypto = Crypto())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(crypto.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// The password from its stored form. A text that is not in that form, such as a password
        /// written into the config file by hand, is taken as it is.
        /// </summary>
        public static string Decrypt(string stored)
        {
            if (stored.Length == 0)
                return "";
            try
            {
                using (SymmetricAlgorithm crypto = Crypto())
                {
                    byte[] cipher = Convert.FromBase64String(stored);
                    return Encoding.UTF8.GetString(crypto.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return stored;
            }
        }

        private static SymmetricAlgorithm Crypto()
        {
            SymmetricAlgorithm crypto = Aes.Create();
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(Settings._CRYPTO_KEY, Encoding.UTF8.GetBytes(Settings._CRYPTO_KEY)))
            {
                crypto.Key = key.GetBytes(32);
                crypto.IV = key.GetBytes(16);
            }
            return crypto;
        }
    }
}
