/*
 * Hosts the backup window and drives its actions. The Backup, Sync, Restore and Restore selected
 * buttons go through Run or RestoreSelected to RunAction. RunAction records the action, clears the
 * error state, disables the buttons and starts a BackupSet method on a background thread.
 * BackupSet reports back through the members in the region at the end, and ThreadDone closes each
 * run: it restores the buttons, shows any error, saves the settings and reloads the archive tree.
 * An automatic run is counted down by a one-second timer started in OnLoad, and it begins only
 * after the running estimate has ended.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using AutomaticUSBBackup.Properties;

namespace AutomaticUSBBackup
{
    /// <summary>
    /// The main window: the file tree of what to back up, the archive tree, the report and the
    /// actions. BackupSet runs an action on a background thread and reports through Invoke.
    /// </summary>
    public class FormMain : Form, AutomaticUSBBackupForm
    {
        public BackupSet backupSet;
        public string errorMessage = "";
        /// <summary>
        /// Filled in together with errorMessage while an action runs. RunAction resets both, and
        /// ThreadDone reads this to pick the status prefix and to decide whether the message is
        /// logged as an error.
        /// </summary>
        public ErrorType hasError;
        /// <summary>
        /// Cleared by the first call of CalculateSizeFirstTime, after which that method does
        /// nothing unless this is set to true again.
        /// </summary>
        public bool _firstTimeCalculateSize = true;
        public Label labelStatusAdvanced = new Label();
        private Label labelStatus = new Label();
        private Label labelSafetyPrecaution = new Label();
        private Label labelArchiveStats = new Label();
        private ThreeStateTreeView treeViewFileBrowser = new ThreeStateTreeView();
        private ThreeStateTreeView treeViewArchive = new ThreeStateTreeView();
        private ListBox listBoxReport = new ListBox();
        private ProgressBar progressBar = new ProgressBar();
        private FlowLayoutPanel panelButtons = new FlowLayoutPanel();
        private Button buttonStop;
        private FileBrowser fileBrowser;
        /// <summary>
        /// Each tick is one step of CountDown.
        /// </summary>
        private System.Windows.Forms.Timer timerAutoRun = new System.Windows.Forms.Timer { Interval = 1000 };
        private int secondsBeforeStart;
        /// <summary>
        /// Marks a run started by CountDown, so only that run makes ThreadDone apply
        /// afterActionType.
        /// </summary>
        private bool isAutoRun;

        public FormMain()
        {
            Text = Settings.CreateMyTitle();
            Size = new Size(800, 600);
            Settings.listBoxReport = listBoxReport;
            backupSet = new BackupSet(this);
            fileBrowser = new FileBrowser(treeViewFileBrowser, backupSet);

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill };
            treeViewFileBrowser.Dock = DockStyle.Fill;
            treeViewArchive.Dock = DockStyle.Fill;
            treeViewArchive.CheckBoxes = true;
            split.Panel1.Controls.Add(treeViewFileBrowser);
            split.Panel2.Controls.Add(treeViewArchive);
            AddButton(panelButtons, "Backup", (sender, e) => Run(ActionType.Backup));
            AddButton(panelButtons, "Sync", (sender, e) => Run(ActionType.Sync));
            AddButton(panelButtons, "Restore", (sender, e) => Run(ActionType.Restore));
            AddButton(panelButtons, "Restore selected", (sender, e) => RestoreSelected());
            // Kept so SetActionButtons can leave Stop enabled while an action runs.
            buttonStop = AddButton(panelButtons, "Stop", (sender, e) => Stop());
            AddButton(panelButtons, "Delete archive", (sender, e) =>
            {
                if (MessageBox.Show("Delete the whole archive " + Settings.current.DirToBackupTo + "?", Resources.Question, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    DeleteArchive();
            });
            AddButton(panelButtons, "Wizard", (sender, e) =>
            {
                // The trees are rebuilt from the settings after the modal wizard closes, and the
                // set is estimated again; this happens whether the wizard finished or was
                // cancelled.
                using (WizardForm wizard = new WizardForm())
                    wizard.ShowDialog(this);
                LoadTrees();
                fileBrowser.RunEstimates();
            });
            panelButtons.AutoSize = true;
            panelButtons.Dock = DockStyle.Bottom;
            foreach (Label label in new[] { labelArchiveStats, labelSafetyPrecaution, labelStatusAdvanced, labelStatus })
                label.Dock = DockStyle.Bottom;
            progressBar.Dock = DockStyle.Bottom;
            listBoxReport.Dock = DockStyle.Bottom;
            listBoxReport.Height = 120;
            // Docked controls are laid out from the end of the collection, so listBoxReport sits
            // lowest and the progress bar, labels and buttons stack above it, while split, added
            // first, fills the space that is left.
            Controls.AddRange(new Control[] { split, panelButtons, labelArchiveStats, labelSafetyPrecaution, labelStatusAdvanced, labelStatus, progressBar, listBoxReport });

            // Points a local-to-USB archive at the backup folder before LoadTrees reads
            // DirToBackupTo for the archive tree.
            SetArchivePath(ActionType.Backup);
            LoadTrees();
            FormClosing += (sender, e) => Settings.SaveDefaultConfig();
            timerAutoRun.Tick += (sender, e) => CountDown();
        }

        /// <summary>
        /// Estimates the set, and starts the count down to the automatic run of actionType.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            CalculateSizeFirstTime();
            // No countdown when the run on insert is off, is not wanted this session, or the
            // action is Prompt.
            if (Settings.current.doAutoRunThisSession && !Settings.current.disableRunOnInsert && Settings.current.actionType != ActionType.Prompt)
            {
                secondsBeforeStart = Settings.current.secondsBeforeStart;
                // Called once at once so the first second is shown before the timer's first tick.
                CountDown();
                timerAutoRun.Start();
            }
        }

        /// <summary>
        /// Runs once the seconds are over and the estimates have ended.
        /// </summary>
        private void CountDown()
        {
            // The count is shown and then decremented: with 3 seconds the label reads 3, then 2
            // and 1 on the next ticks, and the third tick reaches 0 and starts the action.
            if (secondsBeforeStart > 0)
                labelStatus.Text = string.Format("{0} in {1} s", BackupSet.GetActionName(Settings.current.actionType), secondsBeforeStart--);
            else if (!backupSet.backgroundWorkerAddFiles.IsBusy)
            {
                timerAutoRun.Stop();
                isAutoRun = true;
                Run(Settings.current.actionType);
            }
        }

        private void Stop()
        {
            // Stopping the timer also ends a countdown that has not yet started its action.
            timerAutoRun.Stop();
            labelStatus.Text = Resources.UserStopOperation;
            backupSet.RequestStop();
        }

        /// <summary>
        /// Shared with WizardForm, which builds its buttons the same way.
        /// </summary>
        internal static Button AddButton(Control panel, string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            panel.Controls.Add(button);
            return button;
        }

        private void CalculateSizeFirstTime()
        {
            if (_firstTimeCalculateSize)
            {
                _firstTimeCalculateSize = false;
                fileBrowser.RunEstimates();
            }
        }

        /// <summary>
        /// In the local-to-USB mode the archive is on the USB drive: the sync archive for Sync, the
        /// backup archive for the other actions.
        /// </summary>
        private void SetArchivePath(ActionType action)
        {
            // Run calls this before every action, so Sync and the other actions use different
            // archive folders on the same drive; other location types keep DirToBackupTo as it is.
            if (Settings.current.backupLocationType == BackupLocationType.BackupLocalToUSBDrive)
                Settings.current.DirToBackupTo = Settings.AppDrive() + (action == ActionType.Sync ? Settings._SYNCBACKUPARCHIVE_SUBDIR : Settings._BACKUPARCHIVE_SUBDIR);
        }

        private void LoadTrees()
        {
            fileBrowser.Fill(Settings.current.ItemsToBackup);
            FillArchiveTree();
        }

        /// <summary>
        /// The archive's folders and files under a root named after the archive folder, so that
        /// FileUtils.FullPathUsingName of a node is its archive path.
        /// </summary>
        private void FillArchiveTree()
        {
            string root = Settings.current.DirToBackupTo;
            // The root's Name is the archive folder without its last slash, so FullPathUsingName
            // of any node below it gives that node's full archive path.
            ThreeStateTreeNode rootNode = new ThreeStateTreeNode(Settings._SELECT_WHOLE_ARCHIVE) { Name = FileUtils.StripLastSlash(root) };
            Archive archive = new Archive(root, Settings.current.compressArchive, FileUtils.Decrypt(Settings.current.password));
            List<string> paths = archive.GetDirectories("", SearchOption.AllDirectories);
            paths.AddRange(archive.GetFiles("", SearchOption.AllDirectories));
            foreach (string path in paths)
            {
                TreeNode node = rootNode;
                // With root "E:\Arch\" and path "E:\Arch\C\Docs\a.txt", the remainder
                // "C\Docs\a.txt" gives the nodes C, Docs and a.txt; RemoveEmptyEntries drops the
                // empty part left when root has no last slash.
                foreach (string name in path.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Children are found by their Name key, so a folder reached through several
                    // directory or file paths is made only once.
                    TreeNode child = node.Nodes[name];
                    if (child == null)
                        node.Nodes.Add(child = new ThreeStateTreeNode(name) { Name = name });
                    node = child;
                }
            }
            // The new tree is built before it is shown and then swapped in whole, so the checks
            // made in the old tree are gone.
            treeViewArchive.Nodes.Clear();
            treeViewArchive.Nodes.Add(rootNode);
        }

        internal void DeleteArchive()
        {
            // The archive is opened with the decrypted password, and the tree is rebuilt right
            // after so it shows what is left.
            new Archive(Settings.current.DirToBackupTo, Settings.current.compressArchive, FileUtils.Decrypt(Settings.current.password)).DeleteArchive();
            FillArchiveTree();
        }

        private void Run(ActionType action)
        {
            SetArchivePath(action);
            // The ThreadStart cast gives the conditional expression a type, since its other
            // branches are method groups.
            RunAction(action, action == ActionType.Sync ? backupSet.Sync : action == ActionType.Restore ? (ThreadStart)backupSet.Restore : backupSet.Backup);
        }

        private void RestoreSelected()
        {
            SetArchivePath(ActionType.Restore);
            // Turns the checks in the archive tree into the items to restore before the restore
            // thread starts.
            backupSet.AddItemsToBackupFromTreeViewRestore(treeViewArchive);
            RunAction(ActionType.Restore, backupSet.RestoreSelected);
        }

        private void RunAction(ActionType action, ThreadStart run)
        {
            // CopyAction shows this action's name while the run goes on.
            backupSet._doActionType = action;
            hasError = ErrorType.None;
            errorMessage = "";
            SetActionButtons(false);
            // A background thread does not keep the process alive once the window has closed.
            new Thread(run) { IsBackground = true }.Start();
        }

        private void SetActionButtons(bool enabled)
        {
            foreach (Control button in panelButtons.Controls)
            {
                // Stop stays enabled so a run can be ended. ThreadDone enables the other buttons
                // again.
                if (button != buttonStop)
                    button.Enabled = enabled;
            }
        }

        #region called by BackupSet
        public ThreeStateTreeView GetTreeViewFileBrowser()
        {
            return treeViewFileBrowser;
        }

        public void UpdateArchiveStats()
        {
            // The items are saved only when the estimates were shown. When a newer estimate was
            // started instead, that estimate saves them when it ends.
            if (fileBrowser.ShowEstimates(labelArchiveStats))
                Settings.current.ItemsToBackup = new List<string>(backupSet.ItemsToBackup);
        }

        public void ThreadsafeLog(string msg, bool isError)
        {
            Settings.Log(msg, isError);
        }

        public void UpdateProgressBar(long progressBytes, int progressFiles, int filesCopied, string currentFileBeingCopied)
        {
            // Percent is computed in long before the cast: 50 MB copied of a 200 MB estimate gives
            // 25. It is capped at ProgressBar's default maximum of 100 when more is copied than
            // estimated, and it is 0 when there is no estimate.
            progressBar.Value = backupSet.SizeEstimate > 0 ? (int)Math.Min(100, progressBytes * 100 / backupSet.SizeEstimate) : 0;
            labelStatus.Text = string.Format("{0} of {1} files, {2} copied: {3}", progressFiles, backupSet.NumberOfFilesEstimate, filesCopied, currentFileBeingCopied);
        }

        public void ActiveFile(string currentFileBeingCopied)
        {
            labelStatus.Text = currentFileBeingCopied;
        }

        public void CopyAction()
        {
            labelStatusAdvanced.Text = BackupSet.GetActionName(backupSet._doActionType);
        }

        public void SetStatusAdvancedLabel(string advanced)
        {
            labelStatusAdvanced.Text = advanced;
        }

        public void SetSafetyPrecaution(string fileName)
        {
            labelSafetyPrecaution.Text = fileName;
        }

        public void SetPromptWhenDeleteFilesDir(bool prompt)
        {
            // Only changes Settings.current here; SaveDefaultConfig in ThreadDone or on closing
            // writes it to the config.
            Settings.current.promptWhenDeleteFilesDirTooSmall = prompt;
        }

        /// <summary>
        /// Ends an action: the buttons come back, an error message is shown in the status and the
        /// report, and the settings and the archive tree are brought up to date. After the
        /// automatic run, afterActionType says whether the window closes.
        /// </summary>
        public void ThreadDone()
        {
            SetActionButtons(true);
            if (errorMessage.Length > 0)
            {
                // Any type other than Error is shown as a warning and logged as a non-error.
                labelStatus.Text = (hasError == ErrorType.Error ? Resources.Error : "Warning") + ": " + errorMessage;
                Settings.Log(errorMessage, hasError == ErrorType.Error);
                errorMessage = "";
            }
            // Saves what the run changed in the settings. The archive tree is reloaded, and
            // CalculateSizeFirstTime estimates only if its flag is still set.
            Settings.SaveDefaultConfig();
            FillArchiveTree();
            CalculateSizeFirstTime();
            if (isAutoRun)
            {
                // Cleared first, so a later manual run never applies afterActionType.
                isAutoRun = false;
                switch (Settings.current.afterActionType)
                {
                    case AfterActionType.Close:
                        Close();
                        break;
                    case AfterActionType.Prompt:
                        if (MessageBox.Show("Close " + Text + "?", Resources.Question, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            Close();
                        break;
                    case AfterActionType.Realtime:
                        // Realtime leaves the window open and sets _isRealtime on the set.
                        backupSet._isRealtime = true;
                        break;
                }
            }
        }
        #endregion
    }
}
