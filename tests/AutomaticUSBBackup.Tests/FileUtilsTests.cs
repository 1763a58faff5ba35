/*
 * Checks FileUtils helpers for network items, tree paths, password encryption and size estimates
 * without opening a window. Only the estimates test touches files, and it writes them into the
 * TempFolder's own C: folder.
 */
using System.ComponentModel;
using Xunit;

namespace AutomaticUSBBackup.Tests
{
    public class FileUtilsTests : TempFolder
    {
        [Fact]
        public void NetworkItemsSplitIntoWorkgroupAndUncPath()
        {
            // Workgroup, then '\', then a UNC path starting with \\, which gives three backslashes
            // after the workgroup.
            string item = @"WORKGROUP\\\server\share\Docs\";

            Assert.Equal("WORKGROUP", FileUtils.GetWorkgroup(item));
            Assert.Equal(@"\\server\share\Docs\", FileUtils.ConvertNetworkItemToFileSystem(item));
            Assert.Equal("", FileUtils.GetWorkgroup(@"C:\Docs\"));
            Assert.Equal(@"C:\Docs\", FileUtils.ConvertNetworkItemToFileSystem(@"C:\Docs\"));
            // A share root with no folder below it counts as invalid, while a folder in the share
            // does not.
            Assert.True(FileUtils.InvalidNetworkPath(@"\\server\share\"));
            Assert.False(FileUtils.InvalidNetworkPath(@"\\server\share\Docs\"));
            Assert.False(FileUtils.ConvertArchiveItemToNetworkFileSystem(@"\\"));
            Assert.True(FileUtils.ConvertArchiveItemToNetworkFileSystem(@"C:\Docs\"));
        }

        [Fact]
        public void PathsKeepOrLoseTheirTrailingBackslash()
        {
            // Paths are built from Name, not Text. The drive node's name C: is joined with '\'.
            ThreeStateTreeNode drive = new ThreeStateTreeNode(@"C:\") { Name = "C:" };
            ThreeStateTreeNode file = new ThreeStateTreeNode("a.txt") { Name = "a.txt" };
            // This node has no Name, so it adds nothing: the file node's path is C:\a.txt\, and
            // every node below the drive ends with '\', a file node too.
            ThreeStateTreeNode group = new ThreeStateTreeNode("Network");
            drive.Nodes.Add(group);
            group.Nodes.Add(file);

            Assert.Equal(@"C:\", FileUtils.FullPathUsingName(drive));
            Assert.Equal(@"C:\a.txt\", FileUtils.FullPathUsingName(file));
            Assert.Equal(@"C:\Docs", FileUtils.StripLastSlash(@"C:\Docs\\"));
            Assert.True(FileUtils.IsValidPath(@"C:\Docs\a.txt"));
            Assert.False(FileUtils.IsValidPath(""));
            // A path longer than _MAX_PATH_CHARS is rejected.
            Assert.False(FileUtils.IsValidPath(@"C:\" + new string('a', Settings._MAX_PATH_CHARS)));
        }

        [Fact]
        public void PasswordIsStoredEncrypted()
        {
            string stored = FileUtils.Encrypt("secret");

            Assert.NotEqual("secret", stored);
            Assert.Equal("secret", FileUtils.Decrypt(stored));
            // Empty text stays empty both ways, and text that Encrypt did not produce, such as
            // "pw", decrypts to itself.
            Assert.Equal("", FileUtils.Encrypt(""));
            Assert.Equal("", FileUtils.Decrypt(""));
            Assert.Equal("pw", FileUtils.Decrypt("pw"));
        }

        [Fact]
        public void EstimatesCountTheFilesOfAFolderOrAFile()
        {
            Write(@"C:\Docs\a.txt", "aaa");
            Write(@"C:\Docs\Sub\b.txt", "bb");
            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };

            BackupInfo folder = FileUtils.GetEstimates(@"C:\Docs\", worker);
            // The + operator adds counts and sizes. a.txt is counted again, and a missing folder
            // adds nothing: 2+1+0 = 3 files and 5+3+0 = 8 bytes.
            BackupInfo sum = folder + FileUtils.GetEstimates(@"C:\Docs\a.txt", worker) + FileUtils.GetEstimates(@"C:\None\", worker);

            Assert.Equal(2, folder.NumberOfFiles);
            Assert.Equal(5, folder.TotalSizeBytes);
            Assert.Equal(3, sum.NumberOfFiles);
            Assert.Equal(8, sum.TotalSizeBytes);
        }
    }
}
