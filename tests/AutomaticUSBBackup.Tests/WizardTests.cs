/*
 * Drives the setup wizard by finding its controls by type and pressing buttons by their text, then
 * checks what Finish and Cancel leave in Settings.current and in the config file. Choose makes the
 * same selections on both pages for both tests, so only the closing button differs between them. A
 * third test uses WizardControl directly: only the selected page is a child control, an
 * out-of-range index clears the selection, and removing a page disposes it.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutomaticUSBBackup.Tests
{
    public class WizardTests : AppTest
    {
        private static void Press(Form form, string button)
        {
            // First throws if no button has this exact text, so a renamed button fails the test
            // here rather than later.
            All<Button>(form).First(b => b.Text == button).PerformClick();
        }

        /// <summary>
        /// Checks Docs on the first page and fills in the second.
        /// </summary>
        private WizardForm Choose()
        {
            WizardForm wizard = Show(new WizardForm());
            // Waits until a label text ends in " MB" before the tree view is used.
            PumpUntil(() => All<Label>(wizard).Any(l => l.Text.EndsWith(" MB")));
            // Single fails if the page holds more than one tree view; Nodes[0] is its first root.
            TreeNode c = All<ThreeStateTreeView>(wizard).Single().Nodes[0];
            c.Expand();
            // The Finish test expects ItemsToBackup to be just C:\ after this one check, not
            // C:\Docs.
            UserCheck(c.Nodes["Docs"], true);
            Press(wizard, "Next");
            // Relies on the action combo box coming before the backup type combo box in the order
            // All returns them.
            ComboBox[] comboBoxes = All<ComboBox>(wizard).ToArray();
            comboBoxes[0].SelectedItem = ActionType.Backup;
            comboBoxes[1].SelectedItem = BackupType.Complete;
            All<CheckBox>(wizard).Single().Checked = true;
            All<TextBox>(wizard).Single().Text = "pw";
            return wizard;
        }

        [Fact]
        public void FinishWritesTheChoicesWithThePasswordEncrypted()
        {
            Press(Choose(), "Finish");

            Assert.Equal(new[] { @"C:\" }, Settings.current.ItemsToBackup);
            Assert.Equal(ActionType.Backup, Settings.current.actionType);
            Assert.Equal(BackupType.Complete, Settings.current.backupType);
            Assert.True(Settings.current.compressArchive);
            Assert.NotEqual("pw", Settings.current.password);
            Assert.Equal("pw", FileUtils.Decrypt(Settings.current.password));
            Assert.True(Settings.current.wizardDone);
            Assert.False(Settings.current.firstRun);
            // The two parts are joined with no separator, so currentProgramPath must already end
            // in one.
            string config = File.ReadAllText(Settings.current.currentProgramPath + Settings.configName());
            Assert.Contains("<wizardDone>true</wizardDone>", config);
            // Checks the plain password never appears as element text in the file.
            Assert.DoesNotContain(">pw<", config);
        }

        [Fact]
        public void CancelWritesNothing()
        {
            string configFile = Settings.current.currentProgramPath + Settings.configName();
            // Read before the wizard opens so Cancel can be shown to leave the text exactly as it
            // was.
            string config = File.ReadAllText(configFile);

            Press(Choose(), "Cancel");

            // Cancel leaves the defaults: no items, Prompt, no compression, wizard not done.
            Assert.Empty(Settings.current.ItemsToBackup);
            Assert.Equal(ActionType.Prompt, Settings.current.actionType);
            Assert.False(Settings.current.compressArchive);
            Assert.False(Settings.current.wizardDone);
            Assert.Equal(config, File.ReadAllText(configFile));
        }

        [Fact]
        public void WizardControlShowsOnePageAtATime()
        {
            WizardControl control = new WizardControl();
            WizardPage first = new WizardPage();
            WizardPage second = new WizardPage();
            control.AddTab(first);
            control.AddTab(second);

            control.SelectedIndex = 1;
            Assert.Same(second, control.Controls.Cast<Control>().Single());
            Assert.Equal(1, control.SelectedIndex);
            // Index 2 is past the last of the two pages, so the selection becomes none.
            control.SelectedIndex = 2;
            Assert.Null(control.SelectedTab);
            Assert.Equal(-1, control.SelectedIndex);
            control.SelectedIndex = 0;
            // The selected page is removed, leaving no child control, while TabCount still counts
            // the remaining page.
            control.RemoveTabAt(0);
            Assert.Empty(control.Controls);
            Assert.True(first.IsDisposed);
            Assert.Equal(1, control.TabCount);
        }
    }
}
