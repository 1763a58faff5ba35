/*
 * Keeps the set of paths chosen for backup and the set chosen for restore, both gathered from
 * three-state tree views, and runs backup, two-way sync, full restore and selective restore
 * between those paths and an archive folder. With compression on, a run extracts archive.zip into
 * a usb_bak folder under the temp path and turns Settings.current.compressArchive off so the
 * Archive object works on plain files. At the end it zips that folder back (backup, sync) or
 * deletes it (restore). Replaced or removed files are first copied to a dated recycle folder that
 * ResizeRecycleDir trims. Runs report to the main form through Invoke and call ThreadDone before
 * returning.
 */
using Microsoft.Experimental.IO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace AutomaticUSBBackup
{
    /// <summary>
    /// Instances are built from either form. The tree walk and the estimates go through
    /// _formToUpdate, while the runs and the recycle moves report through _MainForm, which only the
    /// FormMain constructor sets.
    /// </summary>
    public class BackupSet
    {
        /// <summary>
        /// Worker that rebuilds the backup set from the form's tree view off the UI thread. Its
        /// CancellationPending flag is polled by the tree walks and by CalcTotalBackupInfo, and the
        /// worker itself is handed on to FileUtils.GetEstimates.
        /// </summary>
        public BackgroundWorker backgroundWorkerAddFiles;

        #region method definitions
        public UpdateProgressBar _pbarUpdate;
        public ThreadDone _tDone;
        #endregion
        /// <summary>
        /// Stop flag set by RequestStop and read by each run between files; being volatile, a write
        /// from another thread is seen by the running thread. Every run sets it back to false
        /// before its loops, so only a request made after that point stops the run.
        /// </summary>
        public volatile bool _shouldStop;
        /// <summary>
        /// Paths chosen for backup, as stored by AddItem: a bare drive such as C: is stored as C:\,
        /// a path that exists as a file loses its trailing slash, and an exact duplicate is not
        /// added again. Network items keep their tree form and are converted with
        /// ConvertNetworkItemToFileSystem whenever a run or estimate uses them.
        /// </summary>
        private List<string> _itemsToBackup;
        /// <summary>
        /// Archive paths chosen for restore, filled by AddItemRestore. RestoreSelected strips
        /// archiveLocation.Length characters from the front of each entry, so every entry has to
        /// begin with the archive location.
        /// </summary>
        public List<string> _selectedItemsToRestore;
        /// <summary>
        /// File count and byte total of the set. ClearSet zeroes this object in place and
        /// CalcTotalBackupInfo replaces it with a fresh sum, so the estimate properties read
        /// whichever of the two happened last.
        /// </summary>
        private BackupInfo _backupInfoEstimates;
        private FormMain _MainForm;
        /// <summary>
        /// Form whose tree view DoWork walks and whose UpdateArchiveStats is called when the worker
        /// completes; it is the same object as _MainForm when built from FormMain.
        /// </summary>
        private AutomaticUSBBackupForm _formToUpdate;
        private string _currentFileCopying;
        /// <summary>
        /// Files handled in the current run, counting each file whose target path passed
        /// IsValidPath whether or not it was actually copied. Zeroed when a run starts and passed
        /// to UpdateProgressBar.
        /// </summary>
        private int _progressFiles;
        /// <summary>
        /// Bytes handled in the current run. Backup adds the local file length and the two restores
        /// add the archive file length after each file; Sync never adds to it, so it stays 0 during
        /// a sync.
        /// </summary>
        private long _progressBytes;
        public ActionType _doActionType;
        /// <summary>
        /// When true, DoWork drops its thread to the lowest priority; otherwise it runs at normal
        /// priority.
        /// </summary>
        public bool _isRealtime;

        public int ProgressFiles
        {
            get
            {
                return _progressFiles;
            }
            set
            {
                _progressFiles = value;
            }
        }
        public string CurrentFileCopying
        {
            get
            {
                return _currentFileCopying;
            }
            set
            {
                _currentFileCopying = value;
            }
        }
        public long ProgressBytes
        {
            get
            {
                return _progressBytes;
            }
            set
            {
                _progressBytes = value;
            }
        }

        /// <summary>
        /// Wizard constructor. _MainForm stays null here, and Sync, Backup, Restore,
        /// RestoreSelected and both recycle helpers call members of _MainForm, so those need an
        /// instance built by the FormMain constructor. The tree walks, estimates and item lists
        /// work with either.
        /// </summary>
        public BackupSet(AutomaticUSBBackupForm wizardForm)
        {

            this._itemsToBackup = new List<string>();
            this._selectedItemsToRestore = new List<string>();
            this._backupInfoEstimates = new BackupInfo();
            this._formToUpdate = wizardForm;
            InitializeBackgoundWorker();
        }

        /// <summary>
        /// Main-form constructor: the same form both reports run progress and supplies the tree
        /// view that the worker walks.
        /// </summary>
        public BackupSet(FormMain theForm)
        {
            this._itemsToBackup = new List<string>();
            this._backupInfoEstimates = new BackupInfo();
            this._selectedItemsToRestore = new List<string>();
            this._MainForm = theForm;
            this._formToUpdate = _MainForm;
            InitializeBackgoundWorker();
        }

        /// <summary>
        /// Wires the worker's handlers. Cancellation is enabled so CancelAsync raises
        /// CancellationPending; progress reporting is left off, so progress goes through the form
        /// directly instead.
        /// </summary>
        private void InitializeBackgoundWorker()
        {
            backgroundWorkerAddFiles = new BackgroundWorker();
            this.backgroundWorkerAddFiles.WorkerSupportsCancellation = true;
            this.backgroundWorkerAddFiles.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
            this.backgroundWorkerAddFiles.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);

        }

        /// <summary>
        /// Rebuilds the whole backup set from the form's tree view on the worker thread, then
        /// totals file count and size. A cancellation seen between top-level nodes returns before
        /// CalcTotalBackupInfo, leaving the partial list together with the zeroed estimate that
        /// ClearSet set.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // The priority is set on every start, in both branches, because BackgroundWorker runs
            // on pooled threads, so a thread lowered for a real-time scan could otherwise carry
            // that priority into a later scan.
            if (_isRealtime == true)
            {
                System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;
            }
            else
            {
                System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Normal;
            }
            // Cleared first so items unchecked since the previous scan drop out of the set.
            this.ClearSet();
            // Each top-level node is cast to ThreeStateTreeNode; a node of another type becomes
            // null, which AddDirectoriesToArchive ignores.
            foreach (TreeNode N in _formToUpdate.GetTreeViewFileBrowser().Nodes)
            {
                if (backgroundWorkerAddFiles.CancellationPending == true)
                {
                    return;
                }
                AddDirectoriesToArchive(this, N as ThreeStateTreeNode);
            }
            CalcTotalBackupInfo();
        }

        /// <summary>
        /// Runs after DoWork returns, including after a cancelled scan, so the form's archive
        /// statistics show the latest estimate even when it is partial.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _formToUpdate.UpdateArchiveStats();
        }

        /// <summary>
        /// Fills the restore selection rather than the backup set: it empties
        /// _selectedItemsToRestore and walks the archive browser tree from each of its top-level
        /// nodes.
        /// </summary>
        internal void AddItemsToBackupFromTreeViewRestore(ThreeStateTreeView threeStateTreeViewArchiveBrowser)
        {
            _selectedItemsToRestore.Clear();
            foreach (TreeNode N in threeStateTreeViewArchiveBrowser.Nodes)
            {
                AddDirectoriesToArchiveRestore(this, N as ThreeStateTreeNode);
            }
        }

        /// <summary>
        /// A checked node adds its full path and stops, because RestoreSelected later copies a
        /// selected folder's whole subtree; an indeterminate node recurses into its children;
        /// unchecked and null nodes add nothing. Unlike AddDirectoriesToArchive there is no
        /// separate case for nameless grouping nodes.
        /// </summary>
        public void AddDirectoriesToArchiveRestore(BackupSet B, ThreeStateTreeNode T)
        {
            if (T != null)
            {
                if (T.State == CheckBoxState.Checked)
                {
                    AddItemRestore(FileUtils.FullPathUsingName(T));
                    return;
                }
                else if (T.State == CheckBoxState.Indeterminate)
                {
                    foreach (TreeNode N in T.Nodes)
                    {
                        ThreeStateTreeNode t = N as ThreeStateTreeNode;
                        AddDirectoriesToArchiveRestore(B, t);
                    }
                }
            }
        }

        public void AddItemRestore(string restoreItem)
        {
            // The item needs at least two characters. A bare drive such as D: becomes D:\ so it
            // matches the form stored for drive roots.
            char ch = restoreItem[1];
            if (ch.Equals(':') && restoreItem.Length == 2)
            {
                restoreItem += "\\";
            }
            // The duplicate check uses the string before any trailing slash is stripped below, so
            // it compares against the entry as it would have been added.
            if (_selectedItemsToRestore.Contains(restoreItem))
            {
                return;
            }
            // A new Archive is opened from the current settings on every call just to ask whether
            // the item is a file in the archive. If it is, its trailing slash is removed, so file
            // entries are stored without one and folder entries as given.
            Archive arch = new Archive(Settings.current.DirToBackupTo, Settings.current.compressArchive, FileUtils.Decrypt(Settings.current.password));            
            if (arch.FileExists(FileUtils.StripLastSlash(restoreItem)))
            {
                restoreItem = FileUtils.StripLastSlash(restoreItem);
            }
            _selectedItemsToRestore.Add(restoreItem);
        }

        /// <summary>
        /// Synchronous form of DoWork: rebuilds the set from the given tree without changing thread
        /// priority or recomputing the estimate. It still polls the worker's CancellationPending,
        /// so a pending cancel of the worker also cuts this walk short.
        /// </summary>
        public void AddItemsToBackupFromTreeView(ThreeStateTreeView treeView)
        {
            this.ClearSet();
            foreach (TreeNode N in treeView.Nodes)
            {
                if (backgroundWorkerAddFiles.CancellationPending == true)
                {
                    return;
                }
                AddDirectoriesToArchive(this, N as ThreeStateTreeNode);
            }
        }


        /// <summary>
        /// Depth-first walk that turns checked tree nodes into backup items; B receives the items
        /// and is passed down unchanged through the recursion.
        /// </summary>
        public void AddDirectoriesToArchive(BackupSet B, ThreeStateTreeNode T)
        {
            if (T != null)
            {
                if (T.State == CheckBoxState.Checked)
                {
                  // A node with a Name stands for a real path and is added whole. A checked node
                  // with an empty Name only groups other nodes, so its children are walked one by
                  // one and each adds its own path.
                  if (T.Name.Length > 0)
                    {
                        B.AddItem(FileUtils.FullPathUsingName(T));
                        return; // items already include all files in tree (recursive), no more to add
                    }
                    else//virtual
                    {
                        foreach (TreeNode N in T.Nodes)
                        {
                            ThreeStateTreeNode t = N as ThreeStateTreeNode;
                            AddDirectoriesToArchive(B, t);
                        }
                        return;
                    }
                }
                else if (T.State == CheckBoxState.Indeterminate)
                {
                    Console.WriteLine(Properties.Resources.FoundAIndeterminateItem + FileUtils.FullPathUsingName(T));
                    foreach (TreeNode N in T.Nodes)
                    {
                        ThreeStateTreeNode t = N as ThreeStateTreeNode;
                        AddDirectoriesToArchive(B, t);
                    }
                }
            }
        }

        #region queue management
        /// <summary>
        /// Asks a running Sync, Backup, Restore or RestoreSelected to stop after the file it is on.
        /// It does not touch the tree-scanning worker, which is cancelled through its own
        /// CancellationPending.
        /// </summary>
        public void RequestStop()
        {
            this._shouldStop = true;
        }
        #endregion

        #region variable propery wrappers
        /// <summary>
        /// Reads and writes the count inside the current estimate object; CalcTotalBackupInfo
        /// replaces that object, so a value set here is lost on the next recalculation.
        /// SizeEstimate below behaves the same for bytes.
        /// </summary>
        public long NumberOfFilesEstimate
        {
            get
            {
                return _backupInfoEstimates.NumberOfFiles;
            }
            set
            {
                _backupInfoEstimates.NumberOfFiles = value;
            }
        }
        /// <summary>
        /// The setter swaps in another list object. A foreach that has already started keeps
        /// enumerating the list it began with, since foreach reads the field once.
        /// </summary>
        public List<string> ItemsToBackup
        {
            get
            {
                return _itemsToBackup;
            }
            set
            {
                this._itemsToBackup = value;
            }
        }
        public long SizeEstimate
        {
            get
            {
                return _backupInfoEstimates.TotalSizeBytes;
            }
            set
            {
                _backupInfoEstimates.TotalSizeBytes = value;
            }
        }
        public long SizeEstimateMB
        {
            get
            {
                return _backupInfoEstimates.TotalSizeMegaBytes;
            }
        }

        #endregion

        /// <summary>
        /// Empties the set and zeroes the estimate in place, keeping the same list and BackupInfo
        /// objects, so anyone holding the list from ItemsToBackup sees it cleared.
        /// </summary>
        public void ClearSet()
        {
            this._itemsToBackup.Clear();
            _backupInfoEstimates.NumberOfFiles = 0;
            _backupInfoEstimates.TotalSizeBytes = 0;
        }

        /// <summary>
        /// Two-way sync between the backup set and the archive. After optional pruning of archive
        /// entries unrelated to the set, it pushes local files newer than their archive copy, then
        /// pulls archive files newer than the local copy. Archive files and folders missing locally
        /// count as deleted when the previous completed sync ran on this machine, and as new
        /// otherwise, so a second computer receives them. Only a run that reaches the end records
        /// the machine name.
        /// </summary>
        public void Sync()
        {
            // compressArchive is switched off while the run works on the extracted folder. The
            // real setting is kept here to decide on re-zipping, and is written back however the
            // run ends.
            bool doZip = Settings.current.compressArchive; //cache
            try
            {
                // TimeStamped mode makes formArchivePath name a fresh dated folder on every call,
                // so there is no standing archive to compare against; the run stops here after a
                // message and ThreadDone.
                if (Settings.current.backupType == BackupType.TimeStamped)
                {
                    MessageBox.Show(Properties.Resources.CannotPerformASyncInTimeStampMode, Properties.Resources.InvalidUse, MessageBoxButtons.OK);
                    _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
                    return;
                }

                // Later code appends archive.zip with no separator, so DirToBackupTo has to end in
                // a backslash for the zip to sit inside that folder.
                string ArchivePath = formArchivePath();
                //working with backup drive locatoin? and local path
                string localPath = formLocalPath();
                // Computed once per run, so every file recycled during this run lands under the
                // same dated folder.
                string recycleDir = formRecycleDir();
                //check {archivePath}
                if (LongPathDirectory.Exists(ArchivePath) == false)
                {
                    LongPathDirectory.CreateDirectory(ArchivePath);
                }
                //compress considerations
                string tempPath = Path.GetTempPath();
                // Makes sure exactly one backslash precedes usb_bak so the work folder is a child
                // of the temp path. Every run uses this same folder name.
                if (!tempPath.EndsWith("\\"))
                {
                    tempPath += "\\";
                }
                tempPath += @"usb_bak\";

                //consolidate in temp path before moving to zip (last storage)
                string compressCopyTo = ArchivePath;

                // compressCopyTo keeps the real archive folder, because ArchivePath is pointed at
                // the temp folder below while the zip must still be written back to the original
                // place.
                if (Settings.current.compressArchive == true)
                {
                    // A leftover usb_bak from an earlier run is removed whole, so its files cannot
                    // mix with the freshly extracted ones.
                    if (LongPathDirectory.Exists(tempPath) == true)
                    {
                        // clear contents first (make sure none are read only)
                        FileUtils.SetDirectoryAllFileAttribute(tempPath, FileAttributes.Normal);
                        LongPathDirectory.Delete(tempPath, true);
                    }
                    LongPathDirectory.CreateDirectory(tempPath);

                    //Extract zip to temp directory

                    if (LongPathFile.Exists(ArchivePath + "archive.zip") == true)
                    {
                        FastZip zipper = new FastZip();
                        zipper.CreateEmptyDirectories = true;
                        zipper.Password = FileUtils.Decrypt(Settings.current.password);
                        // Extraction overwrites without asking, uses empty file and folder filters
                        // and restores each entry's stored date and time. The restored times
                        // matter because the sync compares last-write times against these files.
                        // Without an archive.zip yet, the temp folder simply starts empty.
                        zipper.ExtractZip(ArchivePath + "archive.zip", tempPath, FastZip.Overwrite.Always, null, "", "", true);

                    }

                    // From here on every archive path is built under the temp folder, and
                    // formLocalFile and formLocalDir strip this new prefix when mapping back.
                    ArchivePath = tempPath;
                    Settings.current.compressArchive = false; //prevent archive from being zipped prematurely
                }
                //end compress considerations

                #region this is the same as backup except some things

                this._shouldStop = false; //make sure it doesn't start getting set true
                // _progressBytes is reset here but never increased during Sync, so the byte figure
                // on the progress bar stays 0.
                _progressBytes = 0;
                _progressFiles = 0;
                // count is the number of successful copies in either direction; it gates the first
                // progress update and is passed along with each one.
                int count = 0;
                //if the item exists in backup archive and doesn't point to a directory and date doesn't match, then backup

                //open archive
                Archive backupArchive = new Archive(ArchivePath, Settings.current.compressArchive, FileUtils.Decrypt(Settings.current.password));
                //delete files and directories in archive that are no longer in backup set
                if (Settings.current.allowDeletes == true)
                {
                    //what's deleted? (nothing with that path exists in filesToBackup)
                    foreach (string archiveF in backupArchive.GetFiles(ArchivePath, System.IO.SearchOption.AllDirectories))
                    {
                        //full path of local copy
                        string localF = formLocalFile(ArchivePath, archiveF);

                        // An archive file is kept when its local path and some item's path contain
                        // one another as substrings. Example: item C:\Docs\ and mapped local file
                        // C:\Docs\a.txt; the local path contains the item path, so the file stays.
                        // Every item is checked even after a match.
                        bool found = false;
                        foreach (string backupTargetF in _itemsToBackup)
                        {
                            string path = FileUtils.ConvertNetworkItemToFileSystem(backupTargetF);
                            //if the local path has to do with this item, then don't delete it
                            if (path.Contains(localF) || localF.Contains(path))
                            {
                                found = true;
                            }
                        }
                        // Unmatched files leave the archive: they are copied to the recycle folder
                        // first when deleted-file protection is on, and simply deleted when it is
                        // off.
                        if (!found)
                        {
                            //possibly to the recycle bin
                            MoveToRecycleFromArchive(backupArchive, archiveF, recycleDir);
                            _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.DeletingArchiveFile + archiveF, false);
                        }
                    }
                    //delete directories in archive, but not local
                    foreach (string archiveD in backupArchive.GetDirectories(ArchivePath, System.IO.SearchOption.AllDirectories))
                    {
                        // Listed folders that no longer exist in the archive are skipped.
                        if (backupArchive.DirectoryExists(archiveD))
                        {
                            // StripLastSlash plus one backslash gives exactly one trailing
                            // backslash, the form that formLocalDir, GetFiles and DeleteDirectory
                            // receive here.
                            string actualArchiveD = FileUtils.StripLastSlash(archiveD) + "\\";
                            string localD = formLocalDir(ArchivePath, actualArchiveD);

                            bool found = false;
                            foreach (string backupTargetF in _itemsToBackup)
                            {
                                string path = FileUtils.ConvertNetworkItemToFileSystem(backupTargetF);
                                //if the local path has to do with this item, then don't delete it
                                if (path.Contains(localD) || localD.Contains(path))
                                {
                                    found = true;
                                }
                            }
                            // A folder is removed only when it is unrelated to every item and
                            // holds no files at any depth.
                            if (!found && backupArchive.GetFiles(actualArchiveD, System.IO.SearchOption.AllDirectories).Count == 0)
                            {
                                backupArchive.DeleteDirectory(actualArchiveD);
                                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.DeletingArchiveDirectory + actualArchiveD, false);
                            }
                        }
                    }
                }

                //copy new files/folders in backup set to archive
                foreach (string localFsource in _itemsToBackup)
                {


                    // The workgroup, read from the item as stored, is inserted as a folder level
                    // by formArchiveDir and formArchiveFile; localItem is the converted
                    // file-system path actually read from disk.
                    string workgroup = FileUtils.GetWorkgroup(localFsource);

                    string localItem = FileUtils.ConvertNetworkItemToFileSystem(localFsource);

                    List<string> dirSrc = new List<string>();
                    List<string> fileSrc = new List<string>();

                    // For a USB-to-local backup each item is re-rooted onto the current USB drive:
                    // Substring(3) drops a drive prefix such as E:\, so E:\Docs\a.txt with
                    // localPath F:\ becomes F:\Docs\a.txt.
                    if (Settings.current.backupLocationType == BackupLocationType.BackupUSBDriveToLocal)
                    {
                        localItem = localPath + localItem.Substring(3);
                    }

                    // A folder contributes itself, all subfolders and all files at any depth; a
                    // file contributes itself and its parent folder, so that folder exists in the
                    // archive before the file is copied into it.
                    if (LongPathDirectory.Exists(localItem))//file is directory
                    {
                        dirSrc.Add(localItem);
                        dirSrc.AddRange(LongPathDirectory.GetDirectories(localItem, "*", System.IO.SearchOption.AllDirectories));
                        fileSrc.AddRange(LongPathDirectory.GetFiles(localItem, "*", System.IO.SearchOption.AllDirectories));
                    }
                    else if (LongPathFile.Exists(localItem))
                    {
                        fileSrc.Add(localItem);
                        dirSrc.Add(LongPathDirectory.GetDirectoryName(localItem) + "\\");
                    }
                    else //not a file? not a directory?
                    {
                        _MainForm.errorMessage = string.Format(Properties.Resources.ItemIsNotExist, localItem);
                        Settings.current.compressArchive = doZip;
                        _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
                        _MainForm._firstTimeCalculateSize = true;
                        return;
                    }
                    // copy folders in backup set (fileName) to archive
                    foreach (string localD in dirSrc)
                    {
                        // Archive folders that are missing are created and logged one by one;
                        // existing folders are left alone.
                        string archiveD = formArchiveDir(ArchivePath, workgroup, localD);
                        if (backupArchive.DirectoryExists(archiveD) == false)
                        {
                            //create destination directory as it doesn't exist in archive

                            backupArchive.CreateDirectory(archiveD);
                            _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.CreatingArchiveDirectory + archiveD, false);
                        }
                    }
                    //copy individual files in backup set (fileName) to archive
                    foreach (string localF in fileSrc)
                    {
                        // A file whose archive path fails FileUtils.IsValidPath is skipped
                        // entirely and does not count toward _progressFiles.
                        string archiveF = formArchiveFile(ArchivePath, workgroup, localF);
                        //overwrite (sync) a file if date modified does not match
                        if (FileUtils.IsValidPath(archiveF) == true)
                        {
                            // No progress update is sent until at least one copy has succeeded.
                            if (count > 0)
                            {
                                _MainForm.Invoke(new UpdateProgressBar(_MainForm.UpdateProgressBar), _progressBytes, _progressFiles, count, LongPathFile.GetFullName(localF));
                            }
                            // differentModifiedTimes is local time minus archive time, so it is
                            // positive only when the local file is the newer one.
                            if (backupArchive.FileExists(archiveF))
                            {
                                //compare modified dates (last write time) and replace with the newer file
                                DateTime dateLocal = LongPathFile.GetLastWriteTime(localF);
                                TimeSpan differentModifiedTimes = dateLocal.Subtract(backupArchive.GetDateOfFile(archiveF));
                                // With the warning setting off, a local file newer by more than
                                // the identical-time threshold is pushed after the old archive
                                // copy is recycled. An older local file gives a negative span and
                                // is left for the pull pass below.
                                if (!Settings.current.SyncFileTimeWarning)
                                {
                                    //if the times are not identical
                                    if (differentModifiedTimes.TotalSeconds > Settings._TIME_TWO_ITEMS_CONSIDERED_IDENTICAL_SO_SKIP_COPY_SEC)
                                    {
                                        _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);
                                        MoveToRecycleFromArchive(backupArchive, archiveF, recycleDir);
                                        // count rises only when CopyFileInto reports success, but
                                        // the copy is logged either way.
                                        if (backupArchive.CopyFileInto(localF, archiveF, true))
                                        {
                                            count++;
                                        }
                                        _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.CopiedNewerLocaFile + localF, false);

                                    }
                                }
                                else
                                {
                                    // With the warning setting on, a gap above the identical-time
                                    // threshold but no more than the different-in-sync threshold
                                    // in minutes asks the user first: OK recycles and copies,
                                    // Cancel skips. A larger gap copies without asking, so only
                                    // small gaps prompt.
                                    if ((differentModifiedTimes.TotalMinutes <= Settings._TIME_TWO_ITEMS_CONSIDERED_DIFFERENT_IN_SYNC_MIN) && (differentModifiedTimes.TotalSeconds > Settings._TIME_TWO_ITEMS_CONSIDERED_IDENTICAL_SO_SKIP_COPY_SEC))
                                    {
                                        DateTime dateFile = LongPathFile.GetLastWriteTime(localF);
                                        long lengthFile = LongPathFile.GetFileLength(localF);
                                        string message = Properties.Resources.SynchronizeLocalFileWarning;
                                        DialogResult askSync = MessageBox.Show(
                                            string.Format(message, localF, dateFile.ToLongDateString(), dateFile.ToLongTimeString(), lengthFile, backupArchive.GetDateOfFile(archiveF).ToLongDateString(), backupArchive.GetDateOfFile(archiveF).ToLongTimeString(), backupArchive.FileLength(archiveF)),
                                            Properties.Resources.SynchronizationQuestion, MessageBoxButtons.OKCancel);
                                        switch (askSync)
                                        {
                                            case DialogResult.OK:
                                                MoveToRecycleFromArchive(backupArchive, archiveF, recycleDir);
                                                _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);
                                                if (backupArchive.CopyFileInto(localF, archiveF, true))
                                                {
                                                    count++;
                                                }
                                                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.CopiedNewerLocaFile + localF, false);
                                                break;
                                        }
                                    }
                                    else
                                    if (differentModifiedTimes.TotalMinutes > Settings._TIME_TWO_ITEMS_CONSIDERED_DIFFERENT_IN_SYNC_MIN)
                                    {
                                        MoveToRecycleFromArchive(backupArchive, archiveF, recycleDir);
                                        _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);
                                        if (backupArchive.CopyFileInto(localF, archiveF, true))
                                        {
                                            count++;
                                        }
                                        _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.CopiedNewerLocaFile + localF, false);
                                    }
                                }
                            }
                            else //doesn't exist already
                            {
                                _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);

                                if (backupArchive.CopyFileInto(localF, archiveF, true))
                                {
                                    count++;
                                }
                                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.CopiedNewerLocaFile + localF, false);
                            }
                            // A stop request is honoured after each file. This exit trims the
                            // recycle folder and restores the compression setting but does not
                            // re-zip, so with compression on the files pushed so far sit only in
                            // the temp folder.
                            if (_shouldStop == true)
                            {
                                ResizeRecycleDir();
                                Settings.current.compressArchive = doZip;
                                _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
                                return;
                            }
                            // Counted for every file that reached this point, whether it was
                            // copied, skipped or declined at the prompt.
                            _progressFiles += 1;
                        }
                    }
                }
                //add files to backup set to archive (above)

                // copying items from archive to local (below)
                foreach (string archiveF in backupArchive.GetFiles(ArchivePath, System.IO.SearchOption.AllDirectories))
                {
                    string workgroup = FileUtils.GetWorkgroup(archiveF);
                    // formLocalFile maps the archive path back to the original location by
                    // stripping the archive prefix; see formLocalFile for the drive and network
                    // forms.
                    string localF = formLocalFile(ArchivePath, archiveF);
                    if (FileUtils.IsValidPath(localF) == true)
                    {
                        if (count != 0)
                        {
                            _MainForm.Invoke(new UpdateProgressBar(_MainForm.UpdateProgressBar), _progressBytes, _progressFiles, count, archiveF);
                        }
                        if (LongPathFile.Exists(localF))
                        {
                            DateTime dateArchive = backupArchive.GetDateOfFile(archiveF);
                            // Here the span is archive time minus local time, so it is positive
                            // only when the archive copy is newer; the same thresholds and prompt
                            // rules as the push pass apply.
                            TimeSpan differentModifiedTimes = dateArchive.Subtract(LongPathFile.GetLastWriteTime(localF));
                            if (!Settings.current.SyncFileTimeWarning)
                            {
                                if (differentModifiedTimes.TotalSeconds > Settings._TIME_TWO_ITEMS_CONSIDERED_IDENTICAL_SO_SKIP_COPY_SEC)
                                {
                                    //compare modified dates and replace with the newer file
                                    _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);
                                    _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);
                                    // The local file is moved to the recycle folder before the
                                    // archive copy overwrites it.
                                    MoveToRecycle(localF, recycleDir, workgroup);
                                    if (backupArchive.CopyFileOutOf(archiveF, localF, true))
                                    {
                                        count++;
                                    }
                                    _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.CopiedANewerArchiveFile + localF, false);


                                }
                            } else if ((differentModifiedTimes.TotalMinutes <= Settings._TIME_TWO_ITEMS_CONSIDERED_DIFFERENT_IN_SYNC_MIN) && (differentModifiedTimes.TotalSeconds > Settings._TIME_TWO_ITEMS_CONSIDERED_IDENTICAL_SO_SKIP_COPY_SEC))
                            {
                                DateTime dateFile = LongPathFile.GetLastWriteTime(localF);
                                long lengthFile = LongPathFile.GetFileLength(localF);
                                string message = Properties.Resources.SynchronizeArchiveFileWarning;
                                DialogResult askSync = MessageBox.Show(
                                    string.Format(message, localF, backupArchive.GetDateOfFile(archiveF).ToLongDateString(), backupArchive.GetDateOfFile(archiveF).ToLongTimeString(), backupArchive.FileLength(archiveF), dateFile.ToLongDateString(), dateFile.ToLongTimeString(), lengthFile),
                                    Properties.Resources.SynchronizationQuestion, MessageBoxButtons.OKCancel);
                                switch (askSync)
                                {
                                    case DialogResult.OK:

                                        _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);
                                        MoveToRecycle(localF, recycleDir, workgroup);
                                        if (backupArchive.CopyFileOutOf(archiveF, localF, true))
                                        {
                                            count++;
                                        }
                                        _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.CopiedANewerArchiveFile + localF, false);
                                        break;
                                }
                            } else if (differentModifiedTimes.TotalMinutes > Settings._TIME_TWO_ITEMS_CONSIDERED_DIFFERENT_IN_SYNC_MIN)
                            {
                                _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);
                                MoveToRecycle(localF, recycleDir, workgroup);
                                if (backupArchive.CopyFileOutOf(archiveF, localF, true))
                                {
                                    count++;
                                }
                                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.CopiedANewerArchiveFile + localF, false);
                            }
                        }
                        else
                        {
                            // The local file is missing. If the last completed sync ran on this
                            // machine, the file existed then, so it is taken as deleted locally
                            // and recycled out of the archive; otherwise the archive copy is
                            // treated as new to this computer and copied out.
                            if (Settings.current.lastSyncMachineName == System.Environment.MachineName)
                            {
                                MoveToRecycleFromArchive(backupArchive, archiveF, recycleDir);
                                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.AssumingUserDeleted, archiveF), false);
                            }
                            else
                            {
                                _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);
                                if (backupArchive.CopyFileOutOf(archiveF, localF, true))
                                {
                                    count++;
                                }
                                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.ThisIsANewComputer + localF, false);

                            }
                        }
                        if (_shouldStop == true)
                        {
                            ResizeRecycleDir();
                            Settings.current.compressArchive = doZip;
                            _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
                            return;
                        }
                        _progressFiles += 1;
                    }
                }
                //loop through the archive directories and see if they exist locally
                foreach (string archiveD in backupArchive.GetDirectories(ArchivePath, System.IO.SearchOption.AllDirectories))
                {
                    string actualArchiveD = FileUtils.StripLastSlash(archiveD) + "\\";
                    string localD = formLocalDir(ArchivePath, actualArchiveD);
                    if (!FileUtils.InvalidNetworkPath(localD) && !LongPathDirectory.Exists(localD) &&
                        localD.Length > 0)
                    {
                        if (Settings.current.lastSyncMachineName == System.Environment.MachineName)
                        {
                            backupArchive.DeleteDirectory(actualArchiveD);
                            _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.AssumingUserDeletedArchiveDir + actualArchiveD, false);
                        }
                        else
                        {
                            LongPathDirectory.CreateDirectory(localD);
                            _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.AssumingUserCreatedThisDirectory + localD, false);
                        }
                    }
                }
                #endregion
                #region compressConsiderations
                //recompress directory
                if (doZip == true)
                {


                    // The re-zip only happens on a run that got this far; the progress bar shows
                    // the compressing text as its current item meanwhile.
                    _MainForm.Invoke(new UpdateProgressBar(_MainForm.UpdateProgressBar), _progressBytes, _progressFiles, count, Properties.Resources.Compressing);

                    FastZip MakeZipFile = new FastZip();
                    // CreateZip recurses through the whole temp folder with an empty filter, and
                    // with CreateEmptyDirectories set, empty folders are kept in the new zip as
                    // well.
                    MakeZipFile.CreateEmptyDirectories = true;
                    MakeZipFile.Password = FileUtils.Decrypt(Settings.current.password);
                    //delete existing archive zip file first

                    if (LongPathFile.Exists(compressCopyTo + "archive.zip") == true)
                    {
                        // The old zip is made writable and deleted first, so a read-only attribute
                        // cannot block replacing it.
                        LongPathFile.SetAttributes(compressCopyTo + "archive.zip", FileAttributes.Normal);
                        LongPathFile.Delete(compressCopyTo + "archive.zip");
                    }

                    //copy
                    MakeZipFile.CreateZip(compressCopyTo + "archive.zip", tempPath, true, "");

                    // Set back to true here; the same value is written again from doZip after the
                    // try block.
                    Settings.current.compressArchive = true;
                }
                #endregion

                // A last trim after all recycling and zipping of the run.
                ResizeRecycleDir();
                
                // Recorded only by a sync that finishes without an exception or a stop; the
                // missing-file and missing-folder rules above compare against it on the next sync.
                Settings.current.lastSyncMachineName = System.Environment.MachineName;
            }
            catch (DirectoryNotFoundException ex3)
            {
                // A missing folder or an over-long path is reported as a warning with a hint
                // naming the operation; the full exception text goes to the log as an error entry.
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex3.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex3.Message + string.Format(Properties.Resources.PleaseRemoveFiles, Properties.Resources.Sync);
            }
            catch (PathTooLongException ex2)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex2.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex2.Message + string.Format(Properties.Resources.PleaseModifyFileName, Properties.Resources.Sync);
            }
            catch (WarningException ex1)
            {
                // WarningException comes from ResizeRecycleDir, when the user stops at the
                // recycle-overflow prompt or an old recycle folder cannot be deleted; its message
                // is shown as it is.
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex1.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex1.Message;
            }
            catch (Exception ex)
            {
                // Any other failure is reported as an error. None of these handlers re-zip or
                // remove the temp folder.
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex.ToString(), true);
                _MainForm.hasError = ErrorType.Error;
                _MainForm.errorMessage = ex.Message;
            }
            // Runs after both normal completion and a caught exception, restoring the cached
            // compression setting and telling the form the thread is done.
            Settings.current.compressArchive = doZip;
            _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));

        }

        /// <summary>
        /// One-way copy from the backup set into the archive. Depending on backupType it wipes the
        /// archive first, overwrites every copy, or copies only files newer than their archive
        /// copy. With allowDeletes it prunes archive entries unrelated to the set before copying
        /// and, for every type except the enum's zero value, entries with no local counterpart
        /// afterwards. Compression and recycling work as in Sync, but the machine name is not
        /// recorded.
        /// </summary>
        public void Backup()
        {
            // Cached so the real compression choice survives the temporary switch-off below and
            // can be written back on the stop exits and after the try block.
            bool doZip = Settings.current.compressArchive; //cache
            try
            {
                string ArchivePath = formArchivePath();
                string localPath = formLocalPath();
                string recycleDir = formRecycleDir();
                //check {archivePath}
                if (LongPathDirectory.Exists(ArchivePath) == false)
                {
                    LongPathDirectory.CreateDirectory(ArchivePath);
                }


                //compress considerations
                // original: doZip determines if to compress and transform archivePath to a temporary directory
                // to store files then if doZip is true, compress tempDir to archivePath


                string tempPath = Path.GetTempPath();
                if (!tempPath.EndsWith("\\"))
                {
                    tempPath += "\\";
                }
                tempPath += @"usb_bak\";

                //consolidate in temp path before moving to zip (last storage)
                string compressCopyTo = ArchivePath;

                if (Settings.current.compressArchive == true)
                {
                    if (LongPathDirectory.Exists(tempPath) == true)
                    {
                        // clear contents first (make sure none are read only)
                        FileUtils.SetDirectoryAllFileAttribute(tempPath, FileAttributes.Normal);
                        LongPathDirectory.Delete(tempPath, true);
                    }

                    LongPathDirectory.CreateDirectory(tempPath);

                    //Extract zip to temp directory
                    if (LongPathFile.Exists(ArchivePath + "archive.zip") == true)
                    {
                        FastZip zipper = new FastZip();
                        zipper.CreateEmptyDirectories = true;
                        zipper.Password = FileUtils.Decrypt(Settings.current.password);
                        zipper.ExtractZip(ArchivePath + "archive.zip", tempPath, FastZip.Overwrite.Always, null, "", "", true);
                        
                    }
                    ArchivePath = tempPath;
                    Settings.current.compressArchive = false; //prevent archive from being zipped prematurely
                }

                //end compress considerations
                if (Settings.current.backupType == BackupType.FromScratch)
                {
                    //backup does what sync does and sync does what backup does, except sync copies based on date while backup overrides
                    if (LongPathDirectory.Exists(ArchivePath))
                    {
                        FileUtils.SetDirectoryAllFileAttribute(ArchivePath, FileAttributes.Normal);
                        LongPathDirectory.Delete(ArchivePath, true);
                    }
                }
                // Recreated here because the FromScratch branch may just have deleted it.
                if (!LongPathDirectory.Exists(ArchivePath))
                {
                    LongPathDirectory.CreateDirectory(ArchivePath);
                }
                // Opened after the compression switch, so in compressed mode it is told the
                // archive is not compressed and works on the temp folder.
                Archive backupArchive = new Archive(ArchivePath, Settings.current.compressArchive, FileUtils.Decrypt(Settings.current.password));
                
                //between work
                #region
                this._shouldStop = false; //make sure it doesn't start getting set true
                _progressBytes = 0;
                _progressFiles = 0;

                int count = 0;
                //if the item exists in backup archive and doesn't point to a directory and date doesn't match, then backup


                //delete files and directories in archive that are no longer in backup set
                if (Settings.current.allowDeletes == true)
                {
                    //what's deleted? (nothing with that path exists in filesToBackup)
                    foreach (string archiveF in backupArchive.GetFiles("", System.IO.SearchOption.AllDirectories))
                    {
                        //full path of local copy
                        string localF = formLocalFile(ArchivePath, archiveF);

                        // Same substring rule as in Sync: an archive file stays when its mapped
                        // local path and some item's path contain one another.
                        bool found = false;
                        foreach (string backupTargetF in _itemsToBackup)
                        {
                            string path = FileUtils.ConvertNetworkItemToFileSystem(backupTargetF);
                            //if the local path has to do with this item, then don't delete it
                            if (path.Contains(localF) || localF.Contains(path))
                            {
                                found = true;
                            }
                        }
                        if (!found)
                        {
                            //possibly to the recycle bin
                            MoveToRecycleFromArchive(backupArchive, archiveF, recycleDir);
                            _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.DeletingArchiveFileBecause, archiveF), false);
                        }
                    }

                    foreach (string archiveD in backupArchive.GetDirectories("", System.IO.SearchOption.AllDirectories))
                    {
                        string actualArchiveD = FileUtils.StripLastSlash(archiveD) + "\\";
                        string localD = formLocalDir(ArchivePath, actualArchiveD);
                        bool found = false;
                            foreach (string backupTargetF in _itemsToBackup)
                            {
                                string path = FileUtils.ConvertNetworkItemToFileSystem(backupTargetF);
                                //if the local path has to do with this item, then don't delete it
                                if (path.Contains(localD) || localD.Contains(path))
                                {
                                    found = true;
                                }
                            }
                            // Unrelated folders with no files at any depth are deleted straight on
                            // disk with LongPathDirectory after their attributes are cleared, and
                            // only if the folder exists there.
                            if (!found && backupArchive.GetFiles(actualArchiveD,SearchOption.AllDirectories).Count == 0)
                            {
                               if (LongPathDirectory.Exists(actualArchiveD))
                               {
                                   FileUtils.SetDirectoryAllFileAttribute(actualArchiveD, FileAttributes.Normal);
                                   LongPathDirectory.Delete(actualArchiveD, true);
                                   _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.DeletingArchiveDIRBecause, actualArchiveD), false);
                               }
                            }
                    }
                }

                //copy new files/folders in backup set to archive
                foreach (string localFsource in _itemsToBackup)
                {
                    string workgroup = FileUtils.GetWorkgroup(localFsource);

                    string localItem = FileUtils.ConvertNetworkItemToFileSystem(localFsource);

                    List<string> dirSrc = new List<string>();
                    List<string> fileSrc = new List<string>();

                    //maybe the item doesn't exist validly or something? then skip it  (likely cause found by user addition)
                    if (FileUtils.IsValidPath(localItem) == true)
                    {
                        if (Settings.current.backupLocationType == BackupLocationType.BackupUSBDriveToLocal)
                        {
                            localItem = localPath + localItem.Substring(3);
                        }

                        if (LongPathDirectory.Exists(localItem))//file is a directory
                        {
                            dirSrc.Add(localItem);
                            dirSrc.AddRange(LongPathDirectory.GetDirectories(localItem, "*", System.IO.SearchOption.AllDirectories));
                            fileSrc.AddRange(LongPathDirectory.GetFiles(localItem, "*", System.IO.SearchOption.AllDirectories));
                        }
                        else
                        {
                            fileSrc.Add(localItem);
                            dirSrc.Add(LongPathFile.GetFileDirectory(localItem));
                        }
                    }
                    // copy folders in backup set (fileName) to archive
                    foreach (string localD in dirSrc)
                    {
                        string archiveD = formArchiveDir(ArchivePath, workgroup, localD);
                        // Every source folder is passed to CreateDirectory, whether or not it
                        // already exists in the archive.
                        backupArchive.CreateDirectory(archiveD);
                    }
                    //copy individual files in backup set (fileName) to archive
                    foreach (string localF in fileSrc)
                    {
                        string archiveF = formArchiveFile(ArchivePath, workgroup, localF);
                        if (FileUtils.IsValidPath(archiveF) == true)
                        {
                            // Progress is reported before every file, including the first one.
                            _MainForm.Invoke(new UpdateProgressBar(_MainForm.UpdateProgressBar), _progressBytes, _progressFiles, count, localF);

                            if (backupArchive.FileExists(archiveF))
                            {
                                // Complete overwrites every existing archive copy, recycling the
                                // old one first. The zero value of BackupType and Mirror copy only
                                // when the local file is newer by more than the identical-time
                                // threshold and log a skip otherwise. Any other type leaves an
                                // existing archive copy untouched.
                                if (Settings.current.backupType == BackupType.Complete)
                                {
                                    _MainForm.Invoke(new CopyAction(_MainForm.CopyAction));
                                    _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);
                                    MoveToRecycleFromArchive(backupArchive, archiveF, recycleDir);
                                    if (backupArchive.CopyFileInto(localF, archiveF, true))
                                    {
                                        count++;
                                    }
                                    _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), String.Format(Properties.Resources.CopyLocalFileRecyclingArchiveFile, localF), false);
                                }
                                else if (Settings.current.backupType == default(BackupType) || Settings.current.backupType == BackupType.Mirror) //identify newer or identical files (real copy)
                                {
                                    DateTime dateStoredInArchive = backupArchive.GetDateOfFile(archiveF);
                                    TimeSpan differentModifiedTimes;

                                    DateTime dateLocal = LongPathFile.GetLastWriteTime(localF);
                                    // Positive only when the local file is newer; a local file
                                    // older than its archive copy is skipped, never copied over
                                    // it.
                                    differentModifiedTimes = dateLocal.Subtract(dateStoredInArchive);

                                    if (differentModifiedTimes.TotalSeconds > Settings._TIME_TWO_ITEMS_CONSIDERED_IDENTICAL_SO_SKIP_COPY_SEC)
                                    {
                                        _MainForm.Invoke(new CopyAction(_MainForm.CopyAction));
                                        _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);

                                        MoveToRecycleFromArchive(backupArchive, archiveF, recycleDir);
                                        
                                        if (backupArchive.CopyFileInto(localF, archiveF, true))
                                        {
                                            count++;
                                        }
                                        _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), String.Format(Properties.Resources.CopyLocalFileRecyclingOlderArchiveFile, localF), false);

                                    }
                                    else
                                    {
                                        _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), String.Format(Properties.Resources.SkippingBecauseIdenticalTimes, localF), false);

                                    }
                                }
                            }
                            else //doesn't exist already
                            {
                                _MainForm.Invoke(new CopyAction(_MainForm.CopyAction));
                                _MainForm.Invoke(new ActiveFile(_MainForm.ActiveFile), localF);

                                if (backupArchive.CopyFileInto(localF, archiveF, true))
                                {
                                    count++;
                                }
                                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), String.Format(Properties.Resources.CopyLocalFileLookLikeNewFile, localF), false);
                            }
                            // Checked after each file; this exit trims the recycle folder and
                            // restores the setting without re-zipping.
                            if (_shouldStop == true)
                            {
                                ResizeRecycleDir();
                                Settings.current.compressArchive = doZip;
                                _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
                                return;
                            }

                            // Bytes are added from the local file length whether the file was
                            // copied or skipped, so the figure measures files examined rather than
                            // bytes written.
                            _progressBytes += LongPathFile.GetFileLength(FileUtils.ConvertNetworkItemToFileSystem(localF));
                            _progressFiles += 1;
                        }
                    }
                }
                #endregion

                // Post-copy prune: any archive file whose mapped local path no longer exists is
                // recycled, and any archive folder missing locally is deleted if it holds no
                // files. It runs only with allowDeletes and a backupType other than the zero
                // value; a stop request is checked after each file.
                if (Settings.current.allowDeletes == true && Settings.current.backupType != default(BackupType))
                {
                    //loop for files
                    foreach (string archiveF in backupArchive.GetFiles("", System.IO.SearchOption.AllDirectories))
                    {
                        string localF = formLocalFile(ArchivePath, archiveF);
                        _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.PruningArchiveComparing, localF, archiveF), false);
                        if (!LongPathFile.Exists(localF))
                        {
                            MoveToRecycleFromArchive(backupArchive, archiveF, recycleDir);
                            _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.NoLocalCopySoRecyclingThisFile, localF), false);
                        }
                        if (_shouldStop == true)
                        {
                            ResizeRecycleDir();
                            Settings.current.compressArchive = doZip;
                            _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
                            return;
                        }
                    }
                    //loop for directories
                    foreach (string archiveD in backupArchive.GetDirectories("", System.IO.SearchOption.AllDirectories))
                    {
                        // Only archive folders that exist on disk are considered.
                        if (LongPathDirectory.Exists(archiveD))
                        {

                            string actualArchiveD = FileUtils.StripLastSlash(archiveD) + "\\";
                            string localD = formLocalDir(ArchivePath, actualArchiveD);
                            if (!LongPathDirectory.Exists(localD))
                            {
                                if (backupArchive.GetFiles(actualArchiveD, System.IO.SearchOption.AllDirectories).Count == 0)
                                {
                                    backupArchive.DeleteDirectory(actualArchiveD);

                                }
                                
                                // The log line is written even when the folder still holds files
                                // and was kept.
                                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.ArchiveDirectoryNotOnLocal, actualArchiveD), false);
                                
                            }
                        }
                    }
                }
                #region
                //recompress directory
                if (doZip == true)
                {
                    // Same re-zip as in Sync, shown with the compressing text as current item.
                    _MainForm.Invoke(new UpdateProgressBar(_MainForm.UpdateProgressBar), _progressBytes, _progressFiles, count, Properties.Resources.Compressing);

                    FastZip MakeZipFile = new FastZip();
                    MakeZipFile.CreateEmptyDirectories = true;
                    // Unlike Sync, CreateZip is given a null file filter here.
                    MakeZipFile.Password = FileUtils.Decrypt(Settings.current.password);
                    //delete existing archive zip file first

                    if (LongPathFile.Exists(compressCopyTo + "archive.zip") == true)
                    {
                        LongPathFile.SetAttributes(compressCopyTo + "archive.zip", FileAttributes.Normal);
                        LongPathFile.Delete(compressCopyTo + "archive.zip");
                    }

                    //copy
                    MakeZipFile.CreateZip(compressCopyTo + "archive.zip", tempPath, true, null);

                    Settings.current.compressArchive = true; //set it back to true in case we're in daemon mode and perform another realtime backup.
                }
                // Trimmed once more at the end; MoveToRecycle and MoveToRecycleFromArchive already
                // trim after each file they move.
                ResizeRecycleDir();
                #endregion
            }
            catch (DirectoryNotFoundException ex3)
            {
                // Same reporting as in Sync, with the Backup name in the hint text.
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex3.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex3.Message + string.Format(Properties.Resources.PleaseRemoveFiles, Properties.Resources.Backup);
            }
            catch (PathTooLongException ex2)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex2.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex2.Message + string.Format(Properties.Resources.PleaseModifyFileName, Properties.Resources.Backup);
            }
            catch (WarningException ex1)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex1.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex1.Message;
            }
            catch (Exception ex)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex.ToString(), true);
                _MainForm.hasError = ErrorType.Error;
                _MainForm.errorMessage = ex.Message;
            }
            // Runs after both normal completion and a caught exception.
            Settings.current.compressArchive = doZip;
            _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
        }

        /// <summary>
        /// Copies the whole archive back to the original locations: first every archive folder is
        /// created locally if missing, then every file is copied out, any existing local file being
        /// moved to the recycle folder first. There is no date comparison, so older archive copies
        /// replace newer local files. In compressed mode it works on an extracted copy.
        /// </summary>
        public void Restore()
        {
            // Holds the real compression choice while the setting is switched off below.
            bool wasZipped = Settings.current.compressArchive;
            try
            {
                // As in Sync, TimeStamped mode gives a fresh dated archive path on each call, so
                // the restore stops after a message.
                if (Settings.current.backupType == BackupType.TimeStamped)
                {
                    MessageBox.Show(Properties.Resources.CannotPerformRestoreInTimeStampModeAdvanced, Properties.Resources.InvalidUse, MessageBoxButtons.OK);
                    _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
                    return;
                }

                string ArchivePath = formArchivePath();
                string localPath = formLocalPath();

                string recycleDir = formRecycleDir();

                //compress considerations
                // original: doZip determines if to compress and transform archivePath to a temporary directory
                // to store files then if doZip is true, compress tempDir to archivePath
                // Restore only reads from the archive, so the extracted copy is deleted at the end
                // rather than zipped again.
                string tempPath = Path.GetTempPath();
                if (!tempPath.EndsWith("\\"))
                {
                    tempPath += "\\";
                }
                tempPath += @"usb_bak\";
                if (Settings.current.compressArchive == true)
                {
                    if (LongPathDirectory.Exists(tempPath) == true)
                    {
                        // clear contents first (make sure none are read only)
                        FileUtils.SetDirectoryAllFileAttribute(tempPath, FileAttributes.Normal);
                        LongPathDirectory.Delete(tempPath, true);
                    }

                    LongPathDirectory.CreateDirectory(tempPath);
                    // Decompressing is shown as the current item with zero progress while the zip
                    // is extracted.
                    _MainForm.Invoke(new UpdateProgressBar(_MainForm.UpdateProgressBar), 0, 0, 0, Properties.Resources.Decompressing);
                    //Extract zip to temp directory

                    if (LongPathFile.Exists(ArchivePath + "archive.zip") == true)
                    {
                        FastZip zipper = new FastZip();
                        zipper.CreateEmptyDirectories = true;
                        zipper.Password = FileUtils.Decrypt(Settings.current.password);
                        zipper.ExtractZip(ArchivePath + "archive.zip", tempPath, FastZip.Overwrite.Always, null, "", "", true);

                    }

                    ArchivePath = tempPath;
                    Settings.current.compressArchive = false; //prevent archive from being zipped prematurely
                }
                //end compress considerations

                Archive backupArchive = new Archive(ArchivePath, Settings.current.compressArchive, FileUtils.Decrypt(Settings.current.password));

                //first restore directories
                if (!LongPathDirectory.Exists(ArchivePath))
                {
                    MessageBox.Show(string.Format(Properties.Resources.ErrorRestoreDirectoryNotExist, ArchivePath), Properties.Resources.Error,
                        MessageBoxButtons.OK);
                    _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
                    return;
                }

                this._shouldStop = false; //make sure it doesn't start getting set true
                _progressBytes = 0;
                _progressFiles = 0;
                int count = 0;
                // Folders are created before files so every file's parent exists. Each folder is
                // mapped with formLocalFile and created only when it is missing locally and
                // FileUtils.ConvertArchiveItemToNetworkFileSystem returns true for the mapped
                // path.
                foreach (string archiveD in backupArchive.GetDirectories("", System.IO.SearchOption.AllDirectories))
                {
                    string localD = formLocalFile(ArchivePath, archiveD);
                    if (!LongPathDirectory.Exists(localD) && FileUtils.ConvertArchiveItemToNetworkFileSystem(localD))
                    {
                        LongPathDirectory.CreateDirectory(localD);

                        _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.CreatedLocalDirectorySinceItNotExist, localD), false);
                    }

                    // A stop during the folder pass restores the setting without trimming, since
                    // nothing has been recycled yet.
                    if (_shouldStop == true)
                    {
                        Settings.current.compressArchive = wasZipped;
                        _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
                        return;
                    }
                }
                foreach (string archiveF in backupArchive.GetFiles("", System.IO.SearchOption.AllDirectories))
                {
                    string workgroup = FileUtils.GetWorkgroup(archiveF);
                    string localF = formLocalFile(ArchivePath, archiveF);

                    if (FileUtils.IsValidPath(localF))
                    {
                        // Progress is reported before each file, with the archive path as current
                        // item.
                        _MainForm.Invoke(new UpdateProgressBar(_MainForm.UpdateProgressBar), _progressBytes, _progressFiles, count, archiveF);

                        // An existing local file is moved to the recycle folder first, which is
                        // why the copy below runs with overwrite off.
                        if (LongPathFile.Exists(localF))
                        {
                            MoveToRecycle(localF, recycleDir, workgroup);
                        }
                        else
                        {
                            // This message is logged before the copy is attempted.
                            _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.CopiedFileFromArchive, localF), false);
                        }
                        if (backupArchive.CopyFileOutOf(archiveF, localF, false))
                        {
                            count++;
                        }
                        if (_shouldStop == true)
                        {
                            ResizeRecycleDir();
                            Settings.current.compressArchive = wasZipped;
                            _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
                            return;
                        }

                        // Bytes come from the archive copy's length and are added whether or not
                        // the copy succeeded.
                        _progressBytes += backupArchive.FileLength(archiveF);
                        _progressFiles += 1;
                    }
                }

                if (wasZipped == true)
                {
                    _MainForm.Invoke(new UpdateProgressBar(_MainForm.UpdateProgressBar), _progressBytes, _progressFiles, count, "Cleaning Up...");



                    //cleanup: delete temporary files
                    if (LongPathDirectory.Exists(tempPath) == true)
                    {
                        // Only the folder's own attributes are reset before the recursive delete.
                        LongPathDirectory.SetAttributes(tempPath, FileAttributes.Normal);
                        LongPathDirectory.Delete(tempPath, true);
                    }

                    // Set true here and again from wasZipped after the try block.
                    Settings.current.compressArchive = true;
                }
                ResizeRecycleDir();
            }
            catch (DirectoryNotFoundException ex3)
            {
                // Same reporting as in Sync, with the Restore name in the hint text.
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex3.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex3.Message + string.Format(Properties.Resources.PleaseRemoveFiles, Properties.Resources.Restore);
            }
            catch (PathTooLongException ex2)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex2.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex2.Message + string.Format(Properties.Resources.PleaseModifyFileName, Properties.Resources.Restore);
            }
            catch (WarningException ex1)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex1.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex1.Message;
            }
            catch (Exception ex)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex.ToString(), true);
                _MainForm.hasError = ErrorType.Error;
                _MainForm.errorMessage = ex.Message;
            }
            Settings.current.compressArchive = wasZipped;
            _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
        }


        /// <summary>
        /// Restores only the entries in _selectedItemsToRestore to their original locations,
        /// folders first and then files for each entry, recycling existing local files as Restore
        /// does. It neither extracts archive.zip nor changes the compression setting: the Archive
        /// object is opened on the configured archive folder with the current compressArchive value
        /// and password. Files are copied out with overwrite on.
        /// </summary>
        public void RestoreSelected()
        {
            try
            {
                //note: this method is very similar to a full Restore with (hierchal) directory structs before, 
                //then files 

                string archiveLocation = formArchivePath();
                string restoreLocation = formLocalPath();
                string recycleDir = formRecycleDir();

                this._shouldStop = false; //make sure it doesn't start getting set true
                _progressBytes = 0;
                _progressFiles = 0;

                int count = 0;

                Archive backupArchive = new Archive(archiveLocation, Settings.current.compressArchive, FileUtils.Decrypt(Settings.current.password));


                foreach (string itemToRestore in _selectedItemsToRestore)
                {
                    //tree file system
                    string itemToRestoreRelative = itemToRestore;

                    // The workgroup is read from the part of the entry after the archive prefix,
                    // so each entry has to start with archiveLocation.
                    string workgroup = FileUtils.GetWorkgroupFromTreeview(itemToRestoreRelative.Substring(archiveLocation.Length));

                    // clone directory structure first
                    List<string> dirSrc = new List<string>();
                    List<string> fileSrc = new List<string>();

                    // A selected folder brings all its subfolders and files. The folder itself is
                    // added only when it lies below the archive root, so selecting the root brings
                    // just its contents.
                    if (backupArchive.DirectoryExists(itemToRestoreRelative))//if directory
                    {
                        if (archiveLocation.Length < itemToRestoreRelative.Length)
                        {
                            dirSrc.Add(itemToRestoreRelative);
                        }
                        dirSrc.AddRange(backupArchive.GetDirectories(itemToRestoreRelative, System.IO.SearchOption.AllDirectories));
                        fileSrc.AddRange(backupArchive.GetFiles(itemToRestoreRelative, System.IO.SearchOption.AllDirectories));
                    }
                    else //it's a file
                    {
                        fileSrc.Add(itemToRestoreRelative);
                        // A selected file brings its parent folder so that folder is created
                        // locally before the copy.
                        dirSrc.Add(LongPathDirectory.GetDirectoryName(itemToRestoreRelative) + "\\");
                    }

                    foreach (string archiveD in dirSrc)
                    {
                        string archiveDActual = FileUtils.StripLastSlash(archiveD) + "\\";
                        // Each folder is normalized to one trailing backslash and mapped back with
                        // formLocalDir, then created locally only if missing.
                        string localD = formLocalDir(archiveLocation, archiveDActual);
                        if (!LongPathDirectory.Exists(localD))
                        {
                            LongPathDirectory.CreateDirectory(localD);

                            _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.CreatedALocalDirectory, localD), false);
                        }
                    }

                    foreach (string archiveF in fileSrc)
                    {
                        string localF = formLocalFile(archiveLocation, archiveF);
                        if (FileUtils.IsValidPath(localF) == true)
                        {
                            _MainForm.Invoke(new UpdateProgressBar(_MainForm.UpdateProgressBar), _progressBytes, _progressFiles, count, localF);
                            if (LongPathFile.Exists(localF))
                            {
                                // The existing local file goes to the recycle folder before the
                                // archive copy replaces it.
                                MoveToRecycle(localF, recycleDir, workgroup);
                                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.CopiedFileFromArchiveRecycledLocal, localF), false);
                            }
                            else
                            {
                                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.CopiedFileFromArchive, localF), false);
                            }

                            if (backupArchive.CopyFileOutOf(archiveF, localF, true))
                            {
                                count++;
                            }
                            // A stop exits after trimming; this method never changed the
                            // compression setting, so there is nothing to restore.
                            if (_shouldStop == true)
                            {
                                ResizeRecycleDir();
                                _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
                                return;
                            }

                            // Bytes come from the archive copy's length, added whether or not the
                            // copy succeeded.
                            _progressBytes += backupArchive.FileLength(archiveF);
                            _progressFiles += 1;
                        }
                    }
                }
                ResizeRecycleDir();

            }
            catch (DirectoryNotFoundException ex3)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex3.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex3.Message + string.Format(Properties.Resources.PleaseRemoveFiles, Properties.Resources.Restore);
            }
            catch (PathTooLongException ex2)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex2.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex2.Message + string.Format(Properties.Resources.PleaseModifyFileName, Properties.Resources.Restore);
            }
            catch (WarningException ex1)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex1.ToString(), true);
                _MainForm.hasError = ErrorType.Warning;
                _MainForm.errorMessage = ex1.Message;
            }
            catch (Exception ex)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), ex.ToString(), true);
                _MainForm.hasError = ErrorType.Error;
                _MainForm.errorMessage = ex.Message;
            }
            // Reached after normal completion or a caught exception.
            _MainForm.Invoke(new ThreadDone(_MainForm.ThreadDone));
        }

        #region compress and move operations

        /// <summary>
        /// Trims the recycle area to RecycleSizeMB by deleting whole top-level subfolders, oldest
        /// last-write time first, until the measured total fits. The whole of DirRecycle is
        /// re-measured on every pass. Problems are raised as WarningException so the calling run
        /// reports them as warnings. Nothing happens when allowDeletes is off.
        /// </summary>
        private void ResizeRecycleDir()
        {
            //delete oldest files in recycle bin to fit recycle target dir size
            if (Settings.current.allowDeletes == true)
            {
                // A fresh BackgroundWorker is passed, so this measurement is never cancelled and
                // runs in full on every pass.
                while (FileUtils.GetEstimates(Settings.current.DirRecycle, new System.ComponentModel.BackgroundWorker()).TotalSizeMegaBytes > Settings.current.RecycleSizeMB)
                {
                    List<String> dirs = new List<string>();
                    dirs.AddRange(LongPathDirectory.EnumerateDirectories(Settings.current.DirRecycle));
                    // With only one subfolder left, the next deletion empties the recycle area. If
                    // prompting is on, the user is asked: Yes throws a WarningException that stops
                    // the run, No turns prompting off through the form and the folder is deleted.
                    if (dirs.Count == 1 && Settings.current.promptWhenDeleteFilesDirTooSmall == true)
                    {
                        DialogResult confirmDeleteRecycleBinOverflow =
                            MessageBox.Show(Properties.Resources.DeleteFileOverflow,
                            Properties.Resources.Question, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (confirmDeleteRecycleBinOverflow == DialogResult.Yes)
                        {
                            throw new WarningException(Properties.Resources.UserStopOperation);
                        }
                        else
                        {
                            _MainForm.Invoke(new SetPromptWhenDeleteFilesDir(_MainForm.SetPromptWhenDeleteFilesDir), false);
                        }
                    }

                    // Starting from the current time, the folder with the earliest last-write time
                    // wins; if none is older than now, the first listed folder is used.
                    DateTime oldestDirTime = DateTime.Now;
                    String oldestDir = dirs[0];
                    foreach (String dir in dirs)
                    {
                        DateTime modified = LongPathDirectory.GetLastWriteTime(dir);
                        if (modified < oldestDirTime)
                        {
                            oldestDirTime = modified;
                            oldestDir = dir;
                        }
                    }
                    try
                    {
                        FileUtils.SetDirectoryAllFileAttribute(oldestDir, FileAttributes.Normal);
                        LongPathDirectory.Delete(oldestDir, true);

                    }
                    catch (Exception ex)
                    {
                        // A failed delete becomes a WarningException carrying the original
                        // exception, which ends the loop and propagates to the run.
                        throw new WarningException(string.Format(Properties.Resources.CanntDelteFile, oldestDir), ex);
                    }

                    _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.TrimmingRecycleDirectory, oldestDir), false);
                }
            }
        }
        /// <summary>
        /// Writes a heading and then each backup item on its own line to the console.
        /// </summary>
        public void PrintBackupSet()
        {
            Console.WriteLine(Properties.Resources.BackupSetIs);
            foreach (String path in _itemsToBackup)
            {
                Console.WriteLine(path);
            }
        }

        /// <summary>
        /// Moves a local file into the run's recycle folder, mirroring its path there, and deletes
        /// the original only if the copy succeeded. The form's status label and safety-precaution
        /// text are set during the move and restored afterwards.
        /// </summary>
        private void MoveToRecycle(string fileToCopy, string destRecycleDir, string workgroup)
        {
            // The current label text is saved so it can be put back when the move ends.
            string oldStatus = _MainForm.labelStatusAdvanced.Text;
            _MainForm.Invoke(new SetStatusAdvancedLabel(_MainForm.SetStatusAdvancedLabel), Properties.Resources.SaveFile);
            string[] split = { "\\" };
            // Example: C:\Docs\a.txt splits into C:, Docs and a.txt; empty pieces from leading or
            // doubled backslashes are dropped.
            string[] splitSource = fileToCopy.Split(split, StringSplitOptions.RemoveEmptyEntries);

            int n;

            // A path containing a double backslash is a network path: the workgroup becomes the
            // first folder, followed by every segment but the last, so \\server\share\a.txt with
            // workgroup WG goes to recycleDir + WG\server\share\a.txt.
            if (fileToCopy.Contains("\\\\"))
            {
                destRecycleDir += workgroup + "\\";
                for (n = 0; n < splitSource.Length - 1; ++n)
                {
                    destRecycleDir += splitSource[n] + "\\";
                }
            }
            else
            {
                // For a drive path only the first character of the first segment is kept, so
                // C:\Docs\a.txt goes to recycleDir + C\Docs\a.txt.
                destRecycleDir = destRecycleDir + splitSource[0][0] + "\\";
                for (n = 1; n < splitSource.Length - 1; ++n)
                {
                    destRecycleDir += splitSource[n] + "\\";
                }
            }
            // After either loop n indexes the last segment, which is the file name.
            int targetLen = destRecycleDir.Length + splitSource[n].Length;
            // When folder plus name exceed _MAX_PATH_CHARS the event is logged and the folder
            // string is cut short.
            if (targetLen > Settings._MAX_PATH_CHARS)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.PathTooLongInRecycle, destRecycleDir), false);
                destRecycleDir = destRecycleDir.Substring(0, 31999 - splitSource[n].Length);
            }
            // Truncation can remove the trailing backslash, so it is put back before the name is
            // appended.
            if (destRecycleDir.EndsWith("\\") == false)
            {
                destRecycleDir = destRecycleDir + "\\";
            }
            string destRecycleFile = destRecycleDir + splitSource[n];

            if (LongPathDirectory.Exists(destRecycleDir) == false)
            {
                LongPathDirectory.CreateDirectory(destRecycleDir);
            }
            // The form shows the file being protected while it is copied; the text is cleared to
            // empty afterwards.
            _MainForm.Invoke(new SetSafetyPrecaution(_MainForm.SetSafetyPrecaution), fileToCopy);
            // Overwrite is false, so a file recycled twice under the same path in one run keeps
            // its first copy. FileCopy logs a failure instead of throwing, and the file is then
            // kept.
            bool saved = FileCopy(fileToCopy, destRecycleFile, false);

            // Trimming runs before the original is deleted and outside the try, so a
            // WarningException from it leaves the original file in place and ends the run.
            ResizeRecycleDir();
            try
            {
                if (saved)
                {
                    // The read-only attribute is cleared so the delete can succeed.
                    LongPathFile.SetAttributes(fileToCopy, FileAttributes.Normal);
                    LongPathFile.Delete(fileToCopy);
                }
            }
            catch (Exception e)
            {
                // A failed delete is logged as an error but does not stop the run; the recycle
                // copy remains.
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.ErrorMovingToDeletedFilesDirectory + e.Message, true);
            }
            _MainForm.Invoke(new SetSafetyPrecaution(_MainForm.SetSafetyPrecaution), string.Empty);
            _MainForm.Invoke(new SetStatusAdvancedLabel(_MainForm.SetStatusAdvancedLabel), oldStatus);
        }

        /// <summary>
        /// Moves an archive file into the run's recycle folder through the Archive object, then
        /// deletes it from the archive. Its path is mirrored from the full archive path and has no
        /// network-path branch: F:\Backup\C\Docs\a.txt goes to recycleDir + F\Backup\C\Docs\a.txt.
        /// </summary>
        private void MoveToRecycleFromArchive(Archive backupArchive, string fileToCopy, string destRecycleDir)
        {

            string oldStatus = _MainForm.labelStatusAdvanced.Text;
            // All status-label and safety-precaution changes here happen only while deleted-file
            // protection is on.
            if (Settings.current.disableDeletedFileProtection == false)
            {
                _MainForm.Invoke(new SetStatusAdvancedLabel(_MainForm.SetStatusAdvancedLabel), Properties.Resources.SaveFile);
            }
            string[] split = { "\\" };
            string[] splitSource = fileToCopy.Split(split, StringSplitOptions.RemoveEmptyEntries);

            destRecycleDir = destRecycleDir + splitSource[0][0] + "\\";
            int n;
            for (n = 1; n < splitSource.Length - 1; ++n)
            {
                destRecycleDir += splitSource[n] + "\\";
            }
            int targetLen = destRecycleDir.Length + splitSource[n].Length;
            // Same length handling as in MoveToRecycle, but without a log entry.
            if (targetLen > Settings._MAX_PATH_CHARS)
            {
                destRecycleDir = destRecycleDir.Substring(0, 31999 - splitSource[n].Length);
            }
            if (destRecycleDir.EndsWith("\\") == false)
            {
                destRecycleDir = destRecycleDir + "\\";
            }
            string destRecycleFile = destRecycleDir + splitSource[n];

            // The copy out of the archive, and the trim that follows it, happen only while
            // deleted-file protection is on. The delete below happens without it, or once the
            // copy is saved.
            bool saved = true;
            if (Settings.current.disableDeletedFileProtection == false)
            {

                // CreateDirectory is called even when the folder already exists.
                LongPathDirectory.CreateDirectory(destRecycleDir);
                _MainForm.Invoke(new SetSafetyPrecaution(_MainForm.SetSafetyPrecaution), fileToCopy);

                saved = backupArchive.CopyFileOutOf(fileToCopy, destRecycleFile, false);

                ResizeRecycleDir();
            }
            try
            {
                if (saved)
                {
                    backupArchive.Delete(fileToCopy);
                }
            }
            catch (Exception e)
            {
                // A failed archive delete is logged as an ordinary entry, not an error, and the
                // run goes on.
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), Properties.Resources.ErrorMovingToDeletedFilesDirectory + e.Message, false);
            }
            if (Settings.current.disableDeletedFileProtection == false)
            {
                _MainForm.Invoke(new SetSafetyPrecaution(_MainForm.SetSafetyPrecaution), string.Empty);
                _MainForm.Invoke(new SetStatusAdvancedLabel(_MainForm.SetStatusAdvancedLabel), oldStatus);
            }
        }


        #endregion compress and move

        /// <summary>
        /// Sums FileUtils.GetEstimates over every item into a new BackupInfo, stores it as the
        /// current estimate and returns it. A cancellation stops the sum early and the partial
        /// total is kept and returned.
        /// </summary>
        public BackupInfo CalcTotalBackupInfo()
        {
            _backupInfoEstimates = new BackupInfo();
            foreach (string fName in _itemsToBackup)
            {
                if (backgroundWorkerAddFiles.CancellationPending == true)
                {
                    break;
                }
                // Items are converted from tree form before measuring, and the worker is passed on
                // to GetEstimates.
                var fNameReformatted = FileUtils.ConvertNetworkItemToFileSystem(fName);
                _backupInfoEstimates += FileUtils.GetEstimates(fNameReformatted, backgroundWorkerAddFiles);
            }
            return _backupInfoEstimates;
        }



        /// <summary>
        /// Copies one file and reports success as a bool instead of throwing; MoveToRecycle uses
        /// the result to decide whether to delete the original. A source or destination longer than
        /// _MAX_PATH_CHARS is logged and refused without trying. With logEverything both paths are
        /// logged, and any copy exception is logged with the source and the exception type.
        /// </summary>
        private bool FileCopy(string source, string destination, bool overwrite)
        {

            bool result = false;
            if (source.Length > Settings._MAX_PATH_CHARS)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.FileNameOrPathTooLongForWindows, source), false);
                return result;
            }
            if (destination.Length > Settings._MAX_PATH_CHARS)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.FileNameOrPathTooLongForWindows, destination), false);
                return result;
            }
            try
            {
                LongPathFile.Copy(source, destination, overwrite);
                if (Settings.current.logEverything == true)
                {
                    _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.CopySrc, source), false);
                    _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), string.Format(Properties.Resources.CopyDst, destination), false);
                }
                result = true;
            }
            catch (Exception e)
            {
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), e.Message, false);
                _MainForm.Invoke(new Log(_MainForm.ThreadsafeLog), "   " + source + " " + e.GetType(), false);

            }
            return result;
        }


        #region route conversion



        /// <summary>
        /// Builds the per-run recycle folder from the RecycleDirTemplate resource with DirRecycle,
        /// today's long date and the current hour, minute and second. Two runs started within the
        /// same second get the same folder.
        /// </summary>
        static string formRecycleDir()
        {
            return string.Format(Properties.Resources.RecycleDirTemplate,
                Settings.current.DirRecycle,
                DateTime.Now.ToLongDateString(), DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
        }

        /// <summary>
        /// Turns an archive folder path back into the original folder by dropping the archivePath
        /// prefix and reading the rest, r. USB-to-local: the USB drive root plus r. Otherwise r of
        /// length 2 such as C\ gives C:\; r whose second character is a backslash, such as C\Docs\,
        /// gives C:\Docs\; anything else is a workgroup folder then a network path, so
        /// WG\server\share\ gives \\server\share\ and a bare WG\ gives an empty string.
        /// </summary>
        string formLocalDir(string archivePath, string archiveD)
        {
            //convert relative
            string localD;
            if (Settings.current.backupLocationType == BackupLocationType.BackupUSBDriveToLocal)
            {
                localD = FileUtils.StripLastSlash(Settings.current.currentUSBDrivePath) + "\\" + archiveD.Substring(archivePath.Length);
            }
            else //working with backup drive locatoin? or whatever else
            {
                if (archiveD.Substring(archivePath.Length).Length == 2)
                {
                    localD = archiveD.Substring(archivePath.Length, 1) + @":\"; //root
                }
                else
                {
                    if (archiveD.Substring(archivePath.Length + 1, 1) == "\\")
                    {
                        //if it's a drive letter
                        string preLocalD = archiveD.Substring(archivePath.Length, 1) + @":\";
                        if (archiveD.Length > (archivePath.Length + 2))
                        {
                            localD = preLocalD + archiveD.Substring(archivePath.Length + 2);
                        }
                        else
                        {
                            localD = preLocalD;
                        }

                    }
                    else
                    {
                        //network path
                        string unstrippedAInet = archiveD.Substring(archivePath.Length);
                        string strippedAInet = unstrippedAInet.Substring(unstrippedAInet.IndexOf(@"\") + 1);
                        if (strippedAInet.Length > 0)
                        {
                            localD = @"\\" + strippedAInet;
                        }
                        else
                        {
                            localD = "";
                        }
                    }
                }
            }
            return localD;
        }

        /// <summary>
        /// Same mapping for files: a single remaining character such as C gives C:\, C\Docs\a.txt
        /// gives C:\Docs\a.txt, and WG\server\share\a.txt gives \\server\share\a.txt. Restore also
        /// uses it for folders.
        /// </summary>
        string formLocalFile(string archivePath, string archiveF)
        {
            string localF;

            if (Settings.current.backupLocationType == BackupLocationType.BackupUSBDriveToLocal)
            {
                localF = FileUtils.StripLastSlash(Settings.current.currentUSBDrivePath) + "\\" + archiveF.Substring(archivePath.Length);
            }
            else //working with backup drive locatoin?
            {
                if (archiveF.Substring(archivePath.Length).Length == 1)
                {
                    localF = archiveF.Substring(archivePath.Length, 1) + ":\\"; //root
                }
                else
                {
                    if (archiveF.Substring(archivePath.Length + 1, 1) == "\\")
                    {
                        //if it's a drive letter
                        string preLocalF = archiveF.Substring(archivePath.Length, 1) + @":\";
                        localF = preLocalF + archiveF.Substring(archivePath.Length + 2);
                    }
                    else
                    {
                        //if it's a network path
                        string unstrippedAInet = archiveF.Substring(archivePath.Length);
                        string strippedAInet = unstrippedAInet.Substring(unstrippedAInet.IndexOf(@"\") + 1);
                        localF = @"\\" + strippedAInet;
                    }
                }

            }
            return localF;
        }

        /// <summary>
        /// Inverse of formLocalFile: the drive letter or workgroup becomes the first archive
        /// folder. C:\Docs\a.txt under F:\Backup\ gives F:\Backup\C\Docs\a.txt, Substring(2)
        /// skipping the colon; \\server\share\a.txt with workgroup WG gives
        /// F:\Backup\WG\server\share\a.txt.
        /// </summary>
        string formArchiveFile(string archivePath, string workgroup, string localF)
        {
            string archiveF;
            if (workgroup.Length > 0)
            {
                archiveF = archivePath + workgroup + localF[0] + localF.Substring(2);
            }
            else
            {
                archiveF = archivePath + localF[0] + localF.Substring(2);
            }

            // For USB-to-local the value above is discarded and the result is the archive path
            // plus localF after its first three characters, so F:\Docs\a.txt gives archivePath +
            // Docs\a.txt.
            if (Settings.current.backupLocationType == BackupLocationType.BackupUSBDriveToLocal)
            {
                archiveF = archivePath + localF.Substring(3);
            }

            return archiveF;
        }
        /// <summary>
        /// Same mapping for folders, with the result ending in exactly one backslash.
        /// </summary>
        string formArchiveDir(string archivePath, string workgroup, string localD)
        {
            string archiveD;
            if (workgroup.Length > 0)
            {
                archiveD = archivePath + workgroup + localD[0] + localD.Substring(2);
            }
            else
            {
                archiveD = archivePath + localD[0] + localD.Substring(2);
            }

            if (Settings.current.backupLocationType == BackupLocationType.BackupUSBDriveToLocal)
            {
                archiveD = archivePath + localD.Substring(3);
            }

            return FileUtils.StripLastSlash(archiveD) + "\\";
        }


        /// <summary>
        /// Empty except for USB-to-local, where it is the current USB drive root with one trailing
        /// backslash.
        /// </summary>
        string formLocalPath()
        {
            string localPath = "";
            if (Settings.current.backupLocationType == BackupLocationType.BackupUSBDriveToLocal)
            {
                localPath = FileUtils.StripLastSlash(Settings.current.currentUSBDrivePath) + "\\";
            }
            return localPath;
        }

        /// <summary>
        /// Returns DirToBackupTo, or in TimeStamped mode a dated path built from the same template
        /// as the recycle folder, so each time-stamped backup gets its own folder to the second.
        /// </summary>
        string formArchivePath()
        {
            string ArchivePath = Settings.current.DirToBackupTo;
            if (Settings.current.backupType == BackupType.TimeStamped)
            {
                ArchivePath = string.Format(Properties.Resources.RecycleDirTemplate,
                    Settings.current.DirToBackupTo,
                    DateTime.Now.ToLongDateString(), DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
            }
            return ArchivePath;
        }

        #endregion

        #region mgt archive filelist
        /// <summary>
        /// Removes every item that contains S anywhere in its text, so removing C:\ drops all items
        /// on drive C. S needs at least two characters, and a bare drive is normalized as in
        /// AddItem. Matches are gathered first because removing from a List while enumerating it
        /// with foreach throws.
        /// </summary>
        internal void RemoveItem(string S) //e.g: "C:\\"
        {
            char ch = S[1];
            if (ch.Equals(':') && S.Length == 2)
            {
                S += "\\";
            }

            List<string> dirsToBeRemoved = new List<string>();
            foreach (string dir in _itemsToBackup)
            {
                if (dir.Contains(S))
                    dirsToBeRemoved.Add(dir);
            }
            foreach (string dirToBeRemoved in dirsToBeRemoved)
            {
                _itemsToBackup.Remove(dirToBeRemoved);
            }
        }
        /// <summary>
        /// Normalizes and adds one path: a bare drive such as C: becomes C:\, an exact duplicate is
        /// ignored, and a path that exists as a file loses its trailing slash while folders keep
        /// theirs. The duplicate check runs before that strip. S needs at least two characters.
        /// </summary>
        public void AddItem(string S) //e.g "C:\\"
        {
            char ch = S[1];
            if (ch.Equals(':') && S.Length == 2)
            {
                S += "\\";
            }

            if (_itemsToBackup.Contains(S))
                return;

            string fileSystemPath = FileUtils.ConvertNetworkItemToFileSystem(S);
            if (LongPathFile.Exists(fileSystemPath))
            {
                //If it's a file, remove slashes after the name
                S = FileUtils.StripLastSlash(S);
            }

            _itemsToBackup.Add(S);
            Console.WriteLine(Properties.Resources.Added + S);
        }
        #endregion

        /// <summary>
        /// Maps an action to its localized display name; any action not listed gives an empty
        /// string.
        /// </summary>
        public static string GetActionName(ActionType action)
        {
            string name = string.Empty;
            switch (action)
            {
                case ActionType.Backup:
                    name = Properties.Resources.Backup;
                    break;
                case ActionType.Restore:
                    name = Properties.Resources.Restore;
                    break;
                case ActionType.Sync:
                    name = Properties.Resources.Sync;
                    break;
            }
            return name;
        }
    }

}
