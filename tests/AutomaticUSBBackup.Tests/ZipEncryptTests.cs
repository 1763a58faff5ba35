/*
 * Exercises the ZipArchive wrapper on real zip files in the temporary folder and checks the stored
 * entry names independently through SharpZipLib's ZipFile. Paths given to ZipArchive use
 * backslashes, and folder arguments must end in a backslash, while the entries stored in the zip
 * use forward slashes. Covers creating an archive, adding files and directories, reading a
 * password-protected archive written by FastZip, and running the ZipEncrypt program's entry point.
 */
using System;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using ZipEncrypt;

namespace AutomaticUSBBackup.Tests
{
    public class ZipEncryptTests : TempFolder
    {
        /// <summary>
        /// Returns the names sorted so the checks do not depend on entry order; the using block
        /// closes the zip so the file is not left locked.
        /// </summary>
        static string[] EntryNames(string zip)
        {
            using (ZipFile file = new ZipFile(zip))
                return file.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void NewArchiveIsAnEmptyZipInANewFolder()
        {
            // The constructor alone creates the missing folder "new" and an empty zip.
            new ZipArchive(@"new\archive.zip", "pw");

            Assert.Empty(EntryNames(@"new\archive.zip"));
        }

        [Fact]
        public void AddFileGoesIntoRootOrFolderAndRefusesOverwriteAndBadFolder()
        {
            Write("a.txt", "one");
            ZipArchive zip = new ZipArchive("archive.zip", "pw");

            zip.AddFile("a.txt", "", false);
            // A folder of @"sub\" stores the entry as "sub/a.txt"; an empty folder stores it at
            // the root.
            zip.AddFile("a.txt", @"sub\", false);

            Assert.Equal(new[] { "a.txt", "sub/a.txt" }, EntryNames("archive.zip"));
            Assert.True(zip.FileExists("a.txt"));
            Assert.True(zip.FileExists(@"sub\a.txt"));
            // Adding the same entry again without overwrite throws; a folder without its trailing
            // backslash throws even with overwrite set.
            Assert.Throws<Exception>(() => zip.AddFile("a.txt", @"sub\", false));
            Assert.Throws<Exception>(() => zip.AddFile("a.txt", "sub", true));
            File.WriteAllText("a.txt", "two");
            // With overwrite set the entry is replaced, as the extracted "two" shows.
            zip.AddFile("a.txt", "", true);
            zip.Extract("a.txt", "out.txt", false);
            Assert.Equal("two", File.ReadAllText("out.txt"));
        }

        [Fact]
        public void AddDirectoryStoresAMarkerAndNeedsATrailingBackslash()
        {
            ZipArchive zip = new ZipArchive("archive.zip", "");

            // A zip has no entry for a bare folder, so an empty directory is stored as a marker
            // file inside it.
            zip.AddDirectory(@"dir\");

            Assert.Equal(new[] { "dir/_empty_directory_marker" }, EntryNames("archive.zip"));
            Assert.Throws<Exception>(() => zip.AddDirectory("dir"));
        }

        [Fact]
        public void ReadsAFastZipWithPassword()
        {
            Write(@"src\file.txt", "hello");
            Write(@"src\sub\b.txt", "bee");
            // Taken before zipping so the stored entry date can be compared with it.
            DateTime written = File.GetLastWriteTime(@"src\sub\b.txt");
            new FastZip { Password = "pw" }.CreateZip("fast.zip", "src", true, null);
            ZipArchive zip = new ZipArchive("fast.zip", "pw");

            // With AllDirectories the names keep their folder with a forward slash; with
            // TopDirectoryOnly under sub they are relative ("b.txt"); folders come back with a
            // trailing backslash.
            Assert.Equal(new[] { "file.txt", "sub/b.txt" }, zip.GetFiles("", SearchOption.AllDirectories).OrderBy(n => n));
            Assert.Equal(new[] { "b.txt" }, zip.GetFiles(@"sub\", SearchOption.TopDirectoryOnly));
            Assert.Equal(new[] { @"sub\" }, zip.GetDirectories("", SearchOption.TopDirectoryOnly));
            Assert.Contains(@"sub\", zip.GetDirectories("", SearchOption.AllDirectories));
            Assert.True(zip.FileExists(@"sub\b.txt"));
            Assert.False(zip.FileExists("b.txt"));
            Assert.True(zip.DirectoryExists(@"sub\"));
            // A directory needs its trailing backslash, and "ub\" does not match "sub\", so a
            // suffix alone is not enough.
            Assert.False(zip.DirectoryExists("sub"));
            Assert.False(zip.DirectoryExists(@"ub\"));
            // The length is the uncompressed size: "bee" is 3 bytes.
            Assert.Equal(3, zip.FileLength(@"sub\b.txt"));
            Assert.Throws<Exception>(() => zip.FileLength("none.txt"));
            // Zip entries store times with two-second resolution, hence the tolerance of two
            // seconds either way.
            Assert.InRange((zip.GetDate(@"sub\b.txt") - written).TotalSeconds, -2, 2);
            Assert.Throws<Exception>(() => zip.GetDate("none.txt"));

            zip.Extract(@"sub\b.txt", @"out\b.txt", false);

            Assert.Equal("bee", File.ReadAllText(@"out\b.txt"));
            // out\b.txt now exists, so extracting again without overwrite throws.
            Assert.Throws<Exception>(() => zip.Extract(@"sub\b.txt", @"out\b.txt", false));
            Assert.Throws<Exception>(() => zip.Extract("none.txt", "none.txt", true));
            Assert.Throws<Exception>(() => zip.AddFile(@"src\sub\b.txt", @"sub\", false));
            // The failed calls above left the archive unchanged.
            Assert.Equal(new[] { "file.txt", "sub/b.txt" }, EntryNames("fast.zip"));
        }

        [Fact]
        public void ProgramWritesBothArchivesWithPasswordBob()
        {
            Write(@"testdir\file.txt", "hello");
            Write(@"testdir\sub\b.txt", "bee");

            // Invokes the program's Main with no arguments; reflection requires Main to take no
            // parameters for this call.
            typeof(ZipArchive).Assembly.EntryPoint.Invoke(null, null);

            Assert.Equal(new[] { "file.txt", "sub/b.txt" }, EntryNames("FastZip.zip"));
            ZipArchive archive = new ZipArchive("archive.zip", "bob");
            // The archive written with password "bob" holds only the top-level file, not
            // sub\b.txt.
            Assert.Equal(new[] { "file.txt" }, archive.GetFiles("", SearchOption.AllDirectories));
            archive.Extract("file.txt", "out.txt", false);
            Assert.Equal("hello", File.ReadAllText("out.txt"));
        }
    }
}
