/*
 * Console test that clears earlier outputs, zips a "testdir" folder with SharpZipLib's FastZip
 * under a fixed password, then builds a second password-protected archive through ZipArchive that
 * holds one file from that folder.
 */
using System;
using System.IO;


using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

using System.Security;
using ICSharpCode.SharpZipLib.Tar;

namespace ZipEncrypt
{
    static class Program
    {



       


        /// <summary>
        /// Punto di ingresso principale dell'applicazione.
        /// </summary>
        [STAThread]
        static void Main()
        {
            String TargetZipPath = "archive.zip";


            if (File.Exists(TargetZipPath))
            {
                File.Delete(TargetZipPath);
            }

            if (Directory.Exists("test"))
            {
                // Without the recursive flag, Directory.Delete only succeeds on an empty folder.
                Directory.Delete("test");
            }



            if (File.Exists("FastZip.zip"))
            {
                File.Delete("FastZip.zip");
            }

            FastZip F = new FastZip();

            F.CreateEmptyDirectories = true;


            F.Password = "bob";

            // The third argument recurses into subfolders, the null filter applies no name filter,
            // and CreateEmptyDirectories set above also stores empty folders.
            F.CreateZip("FastZip.zip", "testdir", true, null);




            // Removing it again makes the ZipArchive constructor below create a fresh, empty
            // archive instead of opening an old one.
            if (File.Exists(TargetZipPath))
            {
                File.Delete(TargetZipPath);
            }



            ZipArchive NetZip = new ZipArchive(TargetZipPath, "bob");

            // An empty destination stores file.txt at the archive root; true allows replacing an
            // existing entry.
            NetZip.AddFile("testdir\\file.txt", "", true);


            Console.WriteLine("Hopefully wrote a archive.zip with password 'bob'");
        }
    }
}
