using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Experimental.IO;

namespace AutomaticUSBBackup
{
    /// <summary>
    /// The file tree of the main window and of the wizard: a node per drive, or in the USB-to-local
    /// mode the USB drive alone, with folders and files loaded when a node is expanded. A user's
    /// check rebuilds the BackupSet from the tree and estimates it on the set's worker.
    /// </summary>
    public class FileBrowser
    {
        private readonly ThreeStateTreeView _tree;
        private readonly BackupSet _set;
        private bool _estimateAgain;

        public FileBrowser(ThreeStateTreeView tree, BackupSet set)
        {
            _tree = tree;
            _set = set;
            tree.CheckBoxes = true;
            tree.BeforeExpand += (sender, e) => Load((ThreeStateTreeNode)e.Node);
            // AfterCheck comes before the node's Toggle, so the set is rebuilt once that has run.
            tree.AfterCheck += (sender, e) =>
            {
                if (e.Action != TreeViewAction.Unknown)
                    tree.BeginInvoke(new MethodInvoker(RunEstimates));
            };
        }

        /// <summary>
        /// Fills the tree and shows each item checked, its parents loaded and indeterminate.
        /// </summary>
        public void Fill(List<string> items)
        {
            _tree.Nodes.Clear();
            if (Settings.current.backupLocationType == BackupLocationType.BackupUSBDriveToLocal)
                Add(null, FileUtils.StripLastSlash(Settings.AppDrive()), Settings._SELECT_WHOLE_LOCAL_USB_DRIVE_STRING, true);
            else
            {
                for (char drive = 'A'; drive <= 'Z'; drive++)
                {
                    if (LongPathDirectory.Exists(drive + @":\"))
                        Add(null, drive + ":", drive + @":\", true);
                }
            }

            foreach (string item in items)
            {
                ThreeStateTreeNode node = null;
                foreach (string name in FileUtils.StripLastSlash(item).Split('\\'))
                {
                    if (node != null)
                        Load(node);
                    node = (node == null ? _tree.Nodes : node.Nodes)[name] as ThreeStateTreeNode;
                    if (node == null)
                        break;
                }
                if (node != null)
                {
                    node.Checked = true;
                    node.Toggle();
                }
            }
        }

        /// <summary>
        /// A new node takes its parent's state when that is checked or unchecked. A folder gets a
        /// placeholder child, replaced by its contents when it is first expanded.
        /// </summary>
        private void Add(ThreeStateTreeNode parent, string name, string text, bool isFolder)
        {
            ThreeStateTreeNode node = new ThreeStateTreeNode(text) { Name = name };
            if (parent != null && parent.State == CheckBoxState.Checked)
                node.State = CheckBoxState.Checked;
            if (isFolder)
                node.Nodes.Add(new ThreeStateTreeNode("...") { CanCheck = false });
            (parent == null ? _tree.Nodes : parent.Nodes).Add(node);
        }

        private void Load(ThreeStateTreeNode node)
        {
            if (node.Nodes.Count != 1 || ((ThreeStateTreeNode)node.Nodes[0]).CanCheck)
                return;
            node.Nodes.Clear();
            string path = FileUtils.FullPathUsingName(node);
            foreach (string directory in LongPathDirectory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly))
                Add(node, LastPart(directory), LastPart(directory), true);
            foreach (string file in LongPathDirectory.GetFiles(path, "*", SearchOption.TopDirectoryOnly))
                Add(node, LastPart(file), LastPart(file), false);
        }

        private static string LastPart(string path)
        {
            return path.Substring(path.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// Rebuilds the set from the tree and estimates it on the set's worker. A busy worker is
        /// cancelled, and ShowEstimates starts it again once it ends.
        /// </summary>
        public void RunEstimates()
        {
            if (_set.backgroundWorkerAddFiles.IsBusy)
            {
                _estimateAgain = true;
                _set.backgroundWorkerAddFiles.CancelAsync();
            }
            else
                _set.backgroundWorkerAddFiles.RunWorkerAsync();
        }

        /// <summary>
        /// For the form's UpdateArchiveStats: shows the set's estimates on the label and returns
        /// true, or, when the run that ended was cancelled for a newer one, starts that and
        /// returns false.
        /// </summary>
        public bool ShowEstimates(Label label)
        {
            if (_estimateAgain)
            {
                _estimateAgain = false;
                _set.backgroundWorkerAddFiles.RunWorkerAsync();
                return false;
            }
            label.Text = string.Format("{0} files, {1} MB", _set.NumberOfFilesEstimate, _set.SizeEstimateMB);
            return true;
        }
    }
}
