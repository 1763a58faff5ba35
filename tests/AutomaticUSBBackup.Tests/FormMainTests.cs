/*
 * Checks the main window's start-up, its file browser tree with three-state check boxes, and the
 * archive tree built from a folder or a password-protected zip. AppTest has already started the
 * settings with E:\ as the USB drive, and most tests read the window's trees after Open has waited
 * for the estimates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace AutomaticUSBBackup.Tests
{
    public class FormMainTests : AppTest
    {
        [Fact]
        public void StartWritesANewConfigAndOpensTheWizardThenTheTrialWindow()
        {
            // Without the config folder, the entry point has to create a new configuration and
            // show the wizard.
            Directory.Delete(@"E:\BackupUSBConfig", true);
            List<string> shown = new List<string>();
            // Every 200 ms the timer records and closes each open form, so the wizard and then the
            // main window return and the entry point ends.
            Timer close = new Timer { Interval = 200 };
            close.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    shown.Add(form.GetType().Name + ": " + form.Text);
                    form.Close();
                }
            };
            close.Start();
            UseFormsContext();

            // Runs as a program start on the USB drive E:\.
            typeof(FormMain).Assembly.EntryPoint.Invoke(null, new object[] { new[] { @"E:\" } });

            close.Stop();
            // The wizard comes first, then the main window with the trial title.
            Assert.Equal(new[] { "WizardForm: Automatic USB Backup & Synchronize - Wizard", "FormMain: Automatic USB Backup - Free Trial 4.0" }, shown);
            Assert.True(File.Exists(@"E:\BackupUSBConfig\config-" + Environment.MachineName + ".xml"));
            Assert.Contains("Created a new configuration.", File.ReadAllText(@"E:\BackupUSBConfig\logfile.txt"));
            // The defaults of a new configuration are derived from the USB drive E:\.
            Assert.Equal(@"E:\BackupUSBArchive\", Settings.current.DirToBackupTo);
            Assert.Equal(@"E:\BackupUSBConfig\Deleted Files\", Settings.current.DirRecycle);
            Assert.Equal(256, Settings.current.RecycleSizeMB);
        }

        [Fact]
        public void FileTreeListsDrivesAndLoadsAFolderWithItsState()
        {
            FormMain form = Open();
            TreeNodeCollection drives = form.GetTreeViewFileBrowser().Nodes;

            // The drives are the C: and E: folders of the working folder.
            Assert.Equal(new[] { @"C:\", @"E:\" }, Names(drives));
            drives[0].Expand();
            TreeNode docs = drives[0].Nodes[0];
            Assert.Equal(new[] { "Docs" }, Names(drives[0].Nodes));
            // Docs is checked before it is expanded, and the children loaded on Expand take its
            // checked state.
            UserCheck(docs, true);
            docs.Expand();

            Assert.Equal(new[] { "Sub", "a.txt" }, Names(docs.Nodes));
            Assert.All(docs.Nodes.Cast<ThreeStateTreeNode>(), n => Assert.Equal(CheckBoxState.Checked, n.State));
            WaitForEstimates(form.backupSet);
            // Docs is C:'s only child, so the checked items collapse to the drive itself.
            Assert.Equal(new[] { @"C:\" }, Settings.current.ItemsToBackup);
            Assert.Equal(2, form.backupSet.NumberOfFilesEstimate);
        }

        [Fact]
        public void SavedItemsAreShownCheckedAndRebuiltWithTheirEstimates()
        {
            Write(@"C:\Other.txt", "o");
            // Two items in different branches leave both C and Docs partly checked.
            Settings.current.ItemsToBackup = new System.Collections.Generic.List<string> { @"C:\Docs\Sub\", @"C:\Other.txt" };

            FormMain form = Open();

            ThreeStateTreeNode c = (ThreeStateTreeNode)form.GetTreeViewFileBrowser().Nodes[0];
            ThreeStateTreeNode docs = (ThreeStateTreeNode)c.Nodes["Docs"];
            Assert.Equal(CheckBoxState.Indeterminate, c.State);
            Assert.Equal(CheckBoxState.Indeterminate, docs.State);
            Assert.Equal(CheckBoxState.Checked, ((ThreeStateTreeNode)docs.Nodes["Sub"]).State);
            Assert.Equal(new[] { @"C:\Docs\Sub\", @"C:\Other.txt" }, form.backupSet.ItemsToBackup);
            // b.txt and Other.txt give 2 files and 2+1 = 3 bytes.
            Assert.Equal(2, form.backupSet.NumberOfFilesEstimate);
            Assert.Equal(3, form.backupSet.SizeEstimate);
        }

        [Fact]
        public void TriStateRules()
        {
            FormMain form = Open();
            ThreeStateTreeNode c = (ThreeStateTreeNode)form.GetTreeViewFileBrowser().Nodes[0];
            // Before C is expanded, its single child is a placeholder.
            ThreeStateTreeNode placeholder = (ThreeStateTreeNode)c.Nodes[0];

            // A check on the placeholder is undone.
            UserCheck(placeholder, true);

            Assert.False(placeholder.Checked);
            c.Expand();
            ThreeStateTreeNode docs = (ThreeStateTreeNode)c.Nodes[0];
            docs.Expand();
            UserCheck(docs, true);
            // Nodes[1] is a.txt, since Sub is listed first.
            Assert.Equal(CheckBoxState.Checked, ((ThreeStateTreeNode)docs.Nodes[1]).State);
            // Docs is C's only child, so checking it checks C too.
            Assert.Equal(CheckBoxState.Checked, c.State);
            UserCheck(docs.Nodes[1], false);
            // One unchecked child makes both parents indeterminate, and an indeterminate node's
            // Checked is false.
            Assert.Equal(CheckBoxState.Indeterminate, docs.State);
            Assert.Equal(CheckBoxState.Indeterminate, c.State);
            Assert.False(docs.Checked);
            WaitForEstimates(form.backupSet);
            Assert.Equal(new[] { @"C:\Docs\Sub\" }, form.backupSet.ItemsToBackup);
        }

        [Fact]
        public void ArchiveTreeShowsAFolderArchive()
        {
            // A file in the default archive folder is enough to build the archive tree.
            Write(@"E:\BackupUSBArchive\C\Docs\a.txt", "aaa");

            AssertArchiveTree(Open());
        }

        [Fact]
        public void ArchiveTreeShowsAZipArchiveWithPassword()
        {
            Write(@"zip\C\Docs\a.txt", "aaa");
            Directory.CreateDirectory(@"E:\BackupUSBArchive");
            // The zip is made from the "zip" folder, so its entries start at C/, and it is
            // encrypted with "pw", the password saved in the settings below.
            new FastZip { Password = "pw" }.CreateZip(@"E:\BackupUSBArchive\archive.zip", "zip", true, null);
            Settings.current.compressArchive = true;
            Settings.current.password = FileUtils.Encrypt("pw");

            AssertArchiveTree(Open());
        }

        private static void AssertArchiveTree(FormMain form)
        {
            TreeView archive = All<ThreeStateTreeView>(form).Single(t => t != form.GetTreeViewFileBrowser());
            TreeNode root = archive.Nodes[0];
            // The archive tree's single root is the whole-archive node.
            Assert.Equal(Settings._SELECT_WHOLE_ARCHIVE, root.Text);
            TreeNode file = root.Nodes["C"].Nodes["Docs"].Nodes["a.txt"];
            // Paths from names end in '\', even for a file, and both archive forms give the same
            // path.
            Assert.Equal(@"E:\BackupUSBArchive\C\Docs\a.txt\", FileUtils.FullPathUsingName((ThreeStateTreeNode)file));
        }
    }
}
