/*
 * Drives the main window end to end and checks the files it leaves in the C: and E: folders that
 * AppTest creates. Each test picks the items with OpenWith and sets Settings.current for the
 * backup type, zipping, password or timing. It then clicks buttons through Click, which waits
 * until the clicked button is enabled again. The results are read from the archive, the recycle
 * folder and the report list. Settings.current and Settings.listBoxReport are shared static state,
 * so every test sets what it needs before opening the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZipEncrypt;

namespace AutomaticUSBBackup.Tests
{
    public class ActionTests : AppTest
    {
        /// <summary>
        /// Where C:\Docs\ lands in the default archive: the drive letter becomes a folder without
        /// its colon, as the formArchiveFile cases below show. The trailing '\' lets file names be
        /// appended directly.
        /// </summary>
        private const string Archive = @"E:\BackupUSBArchive\C\Docs\";

        /// <summary>
        /// The items are set before the window is built, so the estimates that Open waits for
        /// already cover them.
        /// </summary>
        private FormMain OpenWith(params string[] items)
        {
            Settings.current.ItemsToBackup = new List<string>(items);
            return Open();
        }

        private static string Report()
        {
            // One report entry per line, so Assert.Contains can look for a single entry's text
            // anywhere in the report.
            return string.Join("\n", Settings.listBoxReport.Items.Cast<string>());
        }

        /// <summary>
        /// minutes shifts the write time away from now, for example +1 gives a time one minute
        /// ahead. That puts the local file well past the two-second tolerance checked in the last
        /// test, so the file counts as changed.
        /// </summary>
        private static void Touch(string file, string text, int minutes)
        {
            File.WriteAllText(file, text);
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(minutes));
        }

        /// <summary>
        /// The single folder of one run in the recycle folder, named by RecycleDirTemplate.
        /// </summary>
        private static string RecycleRun()
        {
            // Single also asserts that one run made exactly one folder, and it throws if there is
            // none or more than one.
            string run = Directory.GetDirectories(Settings.current.DirRecycle).Single();
            // Only the date part of the name is checked, because the time that follows it varies
            // from run to run.
            Assert.StartsWith(DateTime.Now.ToLongDateString() + " ", Path.GetFileName(run));
            return run + @"\";
        }

        private static TreeView ArchiveTree(FormMain form)
        {
            // The archive tree is the window's only other ThreeStateTreeView, and Single fails if
            // another one appears.
            return All<ThreeStateTreeView>(form).Single(t => t != form.GetTreeViewFileBrowser());
        }

        [Fact]
        public void BackupCopiesThenRecyclesTheChangedFileAndSkipsTheUnchanged()
        {
            FormMain form = OpenWith(@"C:\Docs\");

            Click(form, "Backup");

            Assert.Equal("aaa", File.ReadAllText(Archive + "a.txt"));
            Assert.Equal("bb", File.ReadAllText(Archive + @"Sub\b.txt"));
            // a.txt gets new text and a newer time, while b.txt stays untouched, so the second run
            // must copy one file and skip the other.
            Touch(@"C:\Docs\a.txt", "new", 1);
            Click(form, "Backup");
            Assert.Equal("new", File.ReadAllText(Archive + "a.txt"));
            // The replaced archive copy is kept under its whole archive path with the colon
            // dropped, so E:\BackupUSBArchive\... becomes E\BackupUSBArchive\... inside the run
            // folder.
            Assert.Equal("aaa", File.ReadAllText(RecycleRun() + @"E\BackupUSBArchive\C\Docs\a.txt"));
            Assert.Contains(@"Skipped C:\Docs\Sub\b.txt", Report());
        }

        [Fact]
        public void CompleteReplacesEveryFileAndFromScratchEmptiesTheArchiveFirst()
        {
            FormMain form = OpenWith(@"C:\Docs\");
            Click(form, "Backup");
            // old.txt exists only in the archive, so the next run shows what each type does with
            // archive files that have no local file.
            File.WriteAllText(Archive + "old.txt", "old");
            Settings.current.backupType = BackupType.Complete;

            Click(form, "Backup");

            // Complete replaces even the unchanged b.txt and recycles its old copy, where a plain
            // backup would skip it.
            Assert.Equal("bb", File.ReadAllText(RecycleRun() + @"E\BackupUSBArchive\C\Docs\Sub\b.txt"));
            Assert.Contains(@"Copied C:\Docs\Sub\b.txt; the old archive copy", Report());
            // An archive-only file is also moved out under Complete.
            Assert.True(File.Exists(RecycleRun() + @"E\BackupUSBArchive\C\Docs\old.txt"));
            // The recycle folder is cleared so that the last assert can show that FromScratch puts
            // nothing in it.
            Directory.Delete(Settings.current.DirRecycle, true);
            File.WriteAllText(Archive + "old.txt", "old");
            Settings.current.backupType = BackupType.FromScratch;
            Click(form, "Backup");
            // FromScratch empties the archive before copying, so old.txt is gone and, by the last
            // assert, not recycled either.
            Assert.False(File.Exists(Archive + "old.txt"));
            Assert.True(File.Exists(Archive + "a.txt"));
            Assert.False(Directory.Exists(Settings.current.DirRecycle));
        }

        [Fact]
        public void OnlyNewCopiesWhatTheArchiveLacksAndMirrorPrunesWhatIsGone()
        {
            FormMain form = OpenWith(@"C:\Docs\");
            Click(form, "Backup");
            // a.txt is now newer than its archive copy, and c.txt does not exist in the archive
            // yet.
            Touch(@"C:\Docs\a.txt", "new", 1);
            Write(@"C:\Docs\c.txt", "c");
            Settings.current.backupType = BackupType.OnlyNew;

            Click(form, "Backup");

            // OnlyNew leaves the older archive copy of a.txt as it is and copies only c.txt, which
            // the archive lacked.
            Assert.Equal("aaa", File.ReadAllText(Archive + "a.txt"));
            Assert.Equal("c", File.ReadAllText(Archive + "c.txt"));
            File.Delete(@"C:\Docs\c.txt");
            Settings.current.backupType = BackupType.Mirror;
            // Mirror copies the changed a.txt and, since c.txt was deleted locally, removes it
            // from the archive and logs why.
            Click(form, "Backup");
            Assert.Equal("new", File.ReadAllText(Archive + "a.txt"));
            Assert.False(File.Exists(Archive + "c.txt"));
            Assert.Contains(@"C:\Docs\c.txt is not on this computer", Report());
        }

        [Fact]
        public void TimeStampedWritesIntoANewStampedFolder()
        {
            FormMain form = OpenWith(@"C:\Docs\");
            Settings.current.backupType = BackupType.TimeStamped;

            Click(form, "Backup");

            // TimeStamped puts each run in its own dated folder under the archive, with the drive
            // folders beneath it.
            string run = Directory.GetDirectories(@"E:\BackupUSBArchive").Single();
            Assert.StartsWith(DateTime.Now.ToLongDateString() + " ", Path.GetFileName(run));
            Assert.Equal("bb", File.ReadAllText(run + @"\C\Docs\Sub\b.txt"));
        }

        [Fact]
        public void AnItemNoLongerCheckedIsRecycledFromTheArchive()
        {
            FormMain form = OpenWith(@"C:\Docs\");
            Click(form, "Backup");
            // Nodes[0] is the C:\ drive node, and Docs must be expanded before its file nodes
            // exist.
            TreeNode docs = form.GetTreeViewFileBrowser().Nodes[0].Nodes["Docs"];
            docs.Expand();

            // Unchecking a.txt leaves Docs partly checked, so the item list is rebuilt from its
            // still-checked child Sub, as the next assert shows.
            UserCheck(docs.Nodes["a.txt"], false);
            // The check change starts the estimates again, and they have to finish before the next
            // click.
            WaitForEstimates(form.backupSet);
            Click(form, "Backup");

            Assert.Equal(new[] { @"C:\Docs\Sub\" }, form.backupSet.ItemsToBackup);
            // An item dropped from the list is taken out of the archive and goes to the recycle
            // folder.
            Assert.False(File.Exists(Archive + "a.txt"));
            Assert.True(File.Exists(Archive + @"Sub\b.txt"));
            Assert.Equal("aaa", File.ReadAllText(RecycleRun() + @"E\BackupUSBArchive\C\Docs\a.txt"));
        }

        [Fact]
        public void BackupIntoAZipWithPasswordUpdatesItOnTheNextRun()
        {
            Settings.current.compressArchive = true;
            // The password is kept encrypted in the settings, and the zip is opened below with the
            // plain "pw".
            Settings.current.password = FileUtils.Encrypt("pw");
            FormMain form = OpenWith(@"C:\Docs\");

            Click(form, "Backup");
            Touch(@"C:\Docs\a.txt", "new", 1);
            Click(form, "Backup");

            string zip = @"E:\BackupUSBArchive\archive.zip";
            // After both runs, the archive folder holds only the zip and no extracted tree.
            // Separators are normalised to '\' so the comparison holds whichever one the entry
            // uses.
            Assert.Equal(new[] { zip }, Directory.GetFileSystemEntries(@"E:\BackupUSBArchive").Select(p => p.Replace('/', '\\')));
            // Entry names inside the zip use '/' and drop the drive colon.
            Assert.Contains("C/Docs/Sub/b.txt", new ZipArchive(zip, "pw").GetFiles("", SearchOption.AllDirectories));
            new ZipArchive(zip, "pw").Extract("C/Docs/a.txt", "a.txt", false);
            // The second run updated a.txt inside the existing zip.
            Assert.Equal("new", File.ReadAllText("a.txt"));
            Assert.ThrowsAny<Exception>(() => new ZipArchive(zip, "wrong").Extract("C/Docs/a.txt", "b.txt", false));
            // The archive tree's root node stands for the archive folder, and its path from names
            // ends in '\', so archive.zip is appended to it.
            Assert.Equal(zip, FileUtils.FullPathUsingName((ThreeStateTreeNode)ArchiveTree(form).Nodes[0]) + "archive.zip");
        }

        [Fact]
        public void SyncCopiesBothWaysAndRecyclesTheOlderLocalFile()
        {
            FormMain form = OpenWith(@"C:\Docs\");

            // Sync uses its own archive folder, E:\SyncUSBArchive, and not the backup archive.
            Click(form, "Sync");
            string archive = @"E:\SyncUSBArchive\C\Docs\";
            Assert.Equal("aaa", File.ReadAllText(archive + "a.txt"));
            // The archive copy is now an hour newer than the local one, so the next sync must copy
            // it back to C:.
            Touch(archive + "a.txt", "archived", 60);
            Click(form, "Sync");

            Assert.Equal("archived", File.ReadAllText(@"C:\Docs\a.txt"));
            // The older local copy that was replaced is recycled under its local path with the
            // colon dropped.
            Assert.Equal("aaa", File.ReadAllText(RecycleRun() + @"C\Docs\a.txt"));
            // Each sync records this machine as the last one that synced.
            Assert.Equal(Environment.MachineName, Settings.current.lastSyncMachineName);
        }

        [Fact]
        public void SyncDecidesAFileOnOneSideByTheLastSyncMachine()
        {
            FormMain form = OpenWith(@"C:\Docs\");
            Click(form, "Sync");
            string archive = @"E:\SyncUSBArchive\C\Docs\";

            File.Delete(@"C:\Docs\Sub\b.txt");
            // This machine made the last sync, so a file missing locally counts as deleted, and
            // the archive copy is removed.
            Click(form, "Sync");
            Assert.False(File.Exists(archive + @"Sub\b.txt"));

            Write(archive + "c.txt", "c");
            // The last sync is now from another machine, so the archive-only c.txt counts as new
            // and is copied to C:.
            Settings.current.lastSyncMachineName = "OTHER";
            Click(form, "Sync");
            Assert.Equal("c", File.ReadAllText(@"C:\Docs\c.txt"));
        }

        [Fact]
        public void SyncEndsAtAMissingItemWithItsMessageAndKeepsTheZipSetting()
        {
            Write(@"C:\Other.txt", "o");
            Settings.current.compressArchive = true;
            FormMain form = OpenWith(@"C:\Docs\");
            // The listed item is deleted after the window has opened, so the sync meets a missing
            // folder.
            Directory.Delete(@"C:\Docs", true);

            Click(form, "Sync");

            Assert.Contains(All<Label>(form), l => l.Text.StartsWith(@"Warning: C:\Docs\ does not exist."));
            // The run ends before copying, so no drive folder is made in the sync archive.
            Assert.False(Directory.Exists(@"E:\SyncUSBArchive\C"));
            Assert.True(Settings.current.compressArchive);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RestoreCopiesEveryFileBackAndRecyclesTheReplacedOne(bool compressed)
        {
            // The same run is checked with a folder archive and with a password-protected zip.
            Settings.current.compressArchive = compressed;
            Settings.current.password = FileUtils.Encrypt("pw");
            FormMain form = OpenWith(@"C:\Docs\");
            Click(form, "Backup");
            File.WriteAllText(@"C:\Docs\a.txt", "changed");
            // a.txt is changed and Sub is deleted, so the restore must both replace a file and
            // recreate a folder.
            Directory.Delete(@"C:\Docs\Sub", true);

            Click(form, "Restore");

            Assert.Equal("aaa", File.ReadAllText(@"C:\Docs\a.txt"));
            Assert.Equal("bb", File.ReadAllText(@"C:\Docs\Sub\b.txt"));
            // The local a.txt that the restore replaced is recycled first.
            Assert.Equal("changed", File.ReadAllText(RecycleRun() + @"C\Docs\a.txt"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RestoreSelectedCopiesOnlyTheCheckedFolderAndFile(bool compressed)
        {
            // c.txt is backed up but never checked in the archive tree, so a selected restore must
            // leave it out.
            Write(@"C:\Docs\c.txt", "c");
            Settings.current.compressArchive = compressed;
            Settings.current.password = FileUtils.Encrypt("pw");
            FormMain form = OpenWith(@"C:\Docs\");
            Click(form, "Backup");
            // The whole local folder is removed, so only the restored items come back.
            Directory.Delete(@"C:\Docs", true);
            // The root is the whole-archive node, and C and Docs sit beneath it.
            TreeNode docs = ArchiveTree(form).Nodes[0].Nodes["C"].Nodes["Docs"];

            UserCheck(docs.Nodes["Sub"], true);
            UserCheck(docs.Nodes["a.txt"], true);
            Click(form, "Restore selected");

            Assert.Equal("aaa", File.ReadAllText(@"C:\Docs\a.txt"));
            Assert.Equal("bb", File.ReadAllText(@"C:\Docs\Sub\b.txt"));
            Assert.False(File.Exists(@"C:\Docs\c.txt"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StopEndsABackupAfterTheCurrentFile(bool compressed)
        {
            // A hundred files make the run last long enough to be stopped partway.
            for (int i = 0; i < 100; i++)
                Write(@"C:\Docs\Many\" + i + ".txt", "x");
            Settings.current.compressArchive = compressed;
            FormMain form = OpenWith(@"C:\Docs\");
            Button backup = All<Button>(form).First(b => b.Text == "Backup");
            // A zipped archive is worked on in the extracted temp folder until the re-zip.
            string many = (compressed ? Path.GetTempPath() + @"\usb_bak\C\Docs\" : Archive) + "Many";

            backup.PerformClick();
            // Stop is clicked only once at least one file has been copied.
            PumpUntil(() => Directory.Exists(many) && Directory.GetFiles(many).Length > 0);
            All<Button>(form).First(b => b.Text == "Stop").PerformClick();
            // The Backup button being enabled again marks the end of the run.
            PumpUntil(() => backup.Enabled);

            // Between 1 and 99 files means the run copied some files but ended before the last
            // one.
            Assert.InRange(Directory.GetFiles(many).Length, 1, 99);
            Assert.Equal(compressed, Settings.current.compressArchive);
        }

        [Fact]
        public void AFileWhoseCopyCannotBeSavedInTheDeletedFilesFolderIsKept()
        {
            FormMain form = OpenWith(@"C:\Docs\");
            Click(form, "Backup");
            // gone.txt exists only in the archive, so Mirror would delete it after saving a copy
            // in the recycle folder.
            Write(Archive + "gone.txt", "gone");
            Settings.current.backupType = BackupType.Mirror;

            // Held open by another program that shares it with no one: no copy can be made, while
            // Mono still lets it be deleted.
            using (new FileStream(Archive + "gone.txt", FileMode.Open, FileAccess.Read, FileShare.None))
                Click(form, "Backup");
            File.WriteAllText(@"C:\Docs\a.txt", "changed");
            // The local file is locked the same way, so the restore cannot save it before
            // replacing it.
            using (new FileStream(@"C:\Docs\a.txt", FileMode.Open, FileAccess.Read, FileShare.None))
                Click(form, "Restore");

            // Both asserts show the rule: when no recycle copy can be made, the file is neither
            // replaced nor deleted.
            Assert.Equal("changed", File.ReadAllText(@"C:\Docs\a.txt"));
            Assert.Equal("gone", File.ReadAllText(Archive + "gone.txt"));
        }

        [Fact]
        public void RecycleFolderIsTrimmedOldestRunFirst()
        {
            // Two earlier runs of roughly 1.5 and 0.6 megabytes together exceed the 1 MB limit set
            // below.
            Write(Settings.current.DirRecycle + @"old\f", new string('x', 1500000));
            Write(Settings.current.DirRecycle + @"newer\f", new string('x', 600000));
            // The dates make "old" the oldest run.
            Directory.SetLastWriteTime(Settings.current.DirRecycle + "old", DateTime.Now.AddDays(-2));
            Directory.SetLastWriteTime(Settings.current.DirRecycle + "newer", DateTime.Now.AddDays(-1));
            // Removing "old" brings the total down to about 0.6 MB, which fits under 1 MB, so
            // "newer" must stay.
            Settings.current.RecycleSizeMB = 1;
            FormMain form = OpenWith(@"C:\Docs\");

            Click(form, "Backup");

            Assert.False(Directory.Exists(Settings.current.DirRecycle + "old"));
            Assert.True(Directory.Exists(Settings.current.DirRecycle + "newer"));
        }

        /// <summary>
        /// Opens the window with a backup of C:\Docs\ due one second after the start.
        /// </summary>
        private FormMain OpenForAutomaticBackup(AfterActionType afterAction)
        {
            Settings.current.actionType = ActionType.Backup;
            Settings.current.afterActionType = afterAction;
            // One second keeps the countdown short enough for the test to wait through it.
            Settings.current.secondsBeforeStart = 1;
            return OpenWith(@"C:\Docs\");
        }

        [Fact]
        public void AutomaticRunCountsDownBacksUpAndCloses()
        {
            FormMain form = OpenForAutomaticBackup(AfterActionType.Close);

            // The countdown label is showing as soon as the window opens.
            Assert.Contains(All<Label>(form), l => l.Text == "Backup in 1 s");
            // With the Close after-action, the window disposes itself after the backup.
            PumpUntil(() => form.IsDisposed);
            Assert.Equal("bb", File.ReadAllText(Archive + @"Sub\b.txt"));
            // The settings file is written to the program path by the time the window closes.
            Assert.Contains(@"<string>C:\</string>", File.ReadAllText(Settings.current.currentProgramPath + Settings.configName()));
        }

        [Fact]
        public void StopCancelsTheCountDownAndRealtimeStaysOpen()
        {
            FormMain form = OpenForAutomaticBackup(AfterActionType.Realtime);

            All<Button>(form).First(b => b.Text == "Stop").PerformClick();
            // Events are pumped for two seconds, past the one-second countdown, so a backup that
            // was still due would have run.
            DateTime end = DateTime.Now.AddSeconds(2);
            PumpUntil(() => DateTime.Now > end);

            // Nothing was copied, so Stop cancelled the countdown.
            Assert.False(Directory.Exists(@"E:\BackupUSBArchive\C"));
            form = OpenForAutomaticBackup(AfterActionType.Realtime);
            // In Realtime mode the backup runs and the window stays open afterwards.
            PumpUntil(() => form.backupSet._isRealtime);
            Assert.False(form.IsDisposed);
            Assert.True(File.Exists(Archive + "a.txt"));
        }

        [Fact]
        public void DeleteArchiveEmptiesItAndTheArchiveTree()
        {
            FormMain form = OpenWith(@"C:\Docs\");
            Click(form, "Backup");
            // After one backup, the archive root has a single child, the C drive folder.
            Assert.Single(ArchiveTree(form).Nodes[0].Nodes);

            // Called directly, with no button involved.
            form.DeleteArchive();

            Assert.Empty(Directory.GetFileSystemEntries(@"E:\BackupUSBArchive"));
            Assert.Empty(ArchiveTree(form).Nodes[0].Nodes);
        }

        [Fact]
        public void ArchiveAndLocalPathsMapBothWays()
        {
            // No items are needed, only a BackupSet whose private mapping methods are reached by
            // reflection.
            BackupSet set = OpenWith().backupSet;
            Func<string, object[], string> call = (name, args) => (string)typeof(BackupSet)
                .GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(set, args);

            // Local to archive: the drive colon is dropped. With an empty workgroup, nothing is
            // put in front.
            Assert.Equal(@"E:\A\C\Docs\a.txt", call("formArchiveFile", new object[] { @"E:\A\", "", @"C:\Docs\a.txt" }));
            Assert.Equal(@"C:\Docs\a.txt", call("formLocalFile", new object[] { @"E:\A\", @"E:\A\C\Docs\a.txt" }));
            // A UNC path loses its leading \\ and is placed under a folder named after its
            // workgroup. The next line reverses the mapping.
            Assert.Equal(@"E:\A\WG\server\share\a.txt", call("formArchiveFile", new object[] { @"E:\A\", "WG", @"\\server\share\a.txt" }));
            Assert.Equal(@"\\server\share\a.txt", call("formLocalFile", new object[] { @"E:\A\", @"E:\A\WG\server\share\a.txt" }));
            // A folder gains a trailing '\' on the way into the archive.
            Assert.Equal(@"E:\A\C\Docs\", call("formArchiveDir", new object[] { @"E:\A\", "", @"C:\Docs" }));
            Assert.Equal(@"C:\", call("formLocalDir", new object[] { @"E:\A\", @"E:\A\C\" }));
            // In this mode the drive letter is not kept: F:\Docs\a.txt maps to E:\A\Docs\a.txt,
            // and the local path expected back is on E:.
            Settings.current.backupLocationType = BackupLocationType.BackupUSBDriveToLocal;
            Assert.Equal(@"E:\A\Docs\a.txt", call("formArchiveFile", new object[] { @"E:\A\", "", @"F:\Docs\a.txt" }));
            Assert.Equal(@"E:\Docs\a.txt", call("formLocalFile", new object[] { @"E:\A\", @"E:\A\Docs\a.txt" }));
        }

        [Fact]
        public void ALocalFileAtMostTwoSecondsNewerIsNotCopied()
        {
            FormMain form = OpenWith(@"C:\Docs\");
            Click(form, "Backup");
            // The archive copy's time is the base for both checks below.
            DateTime archived = File.GetLastWriteTime(Archive + "a.txt");

            File.WriteAllText(@"C:\Docs\a.txt", "two");
            // New content that is only 2 seconds newer is not copied. At 3 seconds it is, so a
            // file must be more than two seconds newer to count as changed.
            File.SetLastWriteTime(@"C:\Docs\a.txt", archived.AddSeconds(2));
            Click(form, "Backup");
            Assert.Equal("aaa", File.ReadAllText(Archive + "a.txt"));
            File.SetLastWriteTime(@"C:\Docs\a.txt", archived.AddSeconds(3));
            Click(form, "Backup");
            Assert.Equal("two", File.ReadAllText(Archive + "a.txt"));
        }
    }
}
