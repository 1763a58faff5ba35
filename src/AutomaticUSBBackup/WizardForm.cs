/*
 * Runs the two-page setup wizard on its own BackupSet and FileBrowser, so its checks and estimates
 * use a set apart from the main window's. The constructor fills the tree and the controls from
 * Settings.current, OnLoad starts the first estimate, and Back and Next move between the
 * WizardControl pages through ShowPage. Finish reads the controls back, rebuilds the item list
 * from the tree and saves the settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AutomaticUSBBackup
{
    /// <summary>
    /// The setup wizard: what to back up on the first page, how on the second. Finish writes the
    /// choices into the settings and saves them. Cancel writes nothing.
    /// </summary>
    public class WizardForm : Form, AutomaticUSBBackupForm
    {
        private BackupSet backupSet;
        private FileBrowser fileBrowser;
        private WizardControl wizardControl = new WizardControl { Dock = DockStyle.Fill };
        private ThreeStateTreeView treeViewFileBrowser = new ThreeStateTreeView { Dock = DockStyle.Fill };
        private Label labelEstimates = new Label { Dock = DockStyle.Bottom };
        /// <summary>
        /// Besides the three actions the list holds Prompt, the value that makes FormMain skip the
        /// automatic run.
        /// </summary>
        private ComboBox comboBoxAction = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private ComboBox comboBoxBackupType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private CheckBox checkBoxCompress = new CheckBox { Text = "Compress the archive into one zip", AutoSize = true };
        private TextBox textBoxPassword = new TextBox { PasswordChar = '*' };
        /// <summary>
        /// RightToLeft places the first button added at the right, so Cancel ends up rightmost and
        /// Back leftmost.
        /// </summary>
        private FlowLayoutPanel panelButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        private Button buttonBack;
        private Button buttonNext;

        public WizardForm()
        {
            Text = Settings._PROGRAM_NAME + " - Wizard";
            Size = new Size(600, 450);
            backupSet = new BackupSet(this);
            fileBrowser = new FileBrowser(treeViewFileBrowser, backupSet);

            WizardPage what = new WizardPage();
            what.Controls.AddRange(new Control[] { treeViewFileBrowser, labelEstimates, new Label { Text = "What to back up:", Dock = DockStyle.Top } });
            comboBoxAction.Items.AddRange(new object[] { ActionType.Backup, ActionType.Sync, ActionType.Restore, ActionType.Prompt });
            comboBoxAction.SelectedItem = Settings.current.actionType;
            foreach (BackupType type in Enum.GetValues(typeof(BackupType)))
                comboBoxBackupType.Items.Add(type);
            comboBoxBackupType.SelectedItem = Settings.current.backupType;
            checkBoxCompress.Checked = Settings.current.compressArchive;
            // The stored password is decrypted for editing and masked by PasswordChar.
            textBoxPassword.Text = FileUtils.Decrypt(Settings.current.password);
            FlowLayoutPanel how = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            how.Controls.AddRange(new Control[] {
                new Label { Text = "When the drive is inserted:", AutoSize = true }, comboBoxAction,
                new Label { Text = "Backup type:", AutoSize = true }, comboBoxBackupType,
                checkBoxCompress, new Label { Text = "Password of the zip:", AutoSize = true }, textBoxPassword });
            WizardPage howPage = new WizardPage();
            howPage.Controls.Add(how);
            wizardControl.AddTab(what);
            wizardControl.AddTab(howPage);

            FormMain.AddButton(panelButtons, "Cancel", (sender, e) => Close());
            FormMain.AddButton(panelButtons, "Finish", (sender, e) => Finish());
            buttonNext = FormMain.AddButton(panelButtons, "Next", (sender, e) => ShowPage(wizardControl.SelectedIndex + 1));
            buttonBack = FormMain.AddButton(panelButtons, "Back", (sender, e) => ShowPage(wizardControl.SelectedIndex - 1));
            Controls.AddRange(new Control[] { wizardControl, panelButtons });
            // Fill runs before the first page is shown, so it opens with the saved items checked
            // and their parents indeterminate.
            fileBrowser.Fill(Settings.current.ItemsToBackup);
            ShowPage(0);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Estimates the saved items once the form loads; later estimates follow the user's
            // checks.
            fileBrowser.RunEstimates();
        }

        private void ShowPage(int index)
        {
            wizardControl.SelectedIndex = index;
            // With two pages, index 0 disables Back and enables Next, and index 1 does the
            // reverse, so the buttons never ask for a page outside the range.
            buttonBack.Enabled = index > 0;
            buttonNext.Enabled = index < wizardControl.TabCount - 1;
        }

        private void Finish()
        {
            // Rebuilds the set from the tree's current checks, so the saved items do not wait on a
            // finished estimate.
            backupSet.AddItemsToBackupFromTreeView(treeViewFileBrowser);
            // A new list, so the settings do not share the set's list.
            Settings.current.ItemsToBackup = new List<string>(backupSet.ItemsToBackup);
            // Both combo boxes need a selection here, since unboxing a null SelectedItem throws.
            Settings.current.actionType = (ActionType)comboBoxAction.SelectedItem;
            Settings.current.backupType = (BackupType)comboBoxBackupType.SelectedItem;
            Settings.current.compressArchive = checkBoxCompress.Checked;
            Settings.current.password = FileUtils.Encrypt(textBoxPassword.Text);
            // wizardDone stops Program.Main from showing the wizard at the next start.
            Settings.current.wizardDone = true;
            Settings.current.firstRun = false;
            Settings.SaveDefaultConfig();
            DialogResult = DialogResult.OK;
            Close();
        }

        public ThreeStateTreeView GetTreeViewFileBrowser()
        {
            return treeViewFileBrowser;
        }

        public void UpdateArchiveStats()
        {
            // The returned flag is ignored, and the items are not saved here; only Finish writes
            // them to the settings.
            fileBrowser.ShowEstimates(labelEstimates);
        }
    }
}
