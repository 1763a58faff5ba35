using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace AutomaticUSBBackup.Tests
{
    /// <summary>
    /// Starts the program's settings as Program does, in a working folder that holds the drive
    /// folders C: (with Docs\a.txt and Docs\Sub\b.txt) and E:, the USB drive.
    /// </summary>
    public abstract class AppTest : TempFolder
    {
        private readonly List<Form> _forms = new List<Form>();

        protected AppTest()
        {
            Write(@"C:\Docs\a.txt", "aaa");
            Write(@"C:\Docs\Sub\b.txt", "bb");
            Directory.CreateDirectory("E:");
            Settings.listBoxReport = null;
            Program.Start(new[] { @"E:\" });
        }

        /// <summary>
        /// Shows a new main window and waits for its first estimates.
        /// </summary>
        protected FormMain Open()
        {
            FormMain form = Show(new FormMain());
            WaitForEstimates(form.backupSet);
            return form;
        }

        /// <summary>
        /// Gives the test thread the Windows Forms synchronization context in place of xunit's, so
        /// that a BackgroundWorker reports back on this thread, as in the program.
        /// </summary>
        protected static void UseFormsContext()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        protected T Show<T>(T form) where T : Form
        {
            UseFormsContext();
            _forms.Add(form);
            form.Show();
            return form;
        }

        /// <summary>
        /// Lets a BeginInvoke that starts the estimates run, then waits for them.
        /// </summary>
        protected static void WaitForEstimates(BackupSet set)
        {
            Stopwatch watch = Stopwatch.StartNew();
            PumpUntil(() => watch.ElapsedMilliseconds > 100);
            PumpUntil(() => !set.backgroundWorkerAddFiles.IsBusy);
        }

        protected static void PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > 30)
                    throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        protected static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control control in root.Controls)
            {
                if (control is T)
                    yield return (T)control;
                foreach (T child in All<T>(control))
                    yield return child;
            }
        }

        /// <summary>
        /// Clicks a button of the window and waits until its action has ended (ThreadDone).
        /// </summary>
        protected static void Click(Form form, string button)
        {
            Button target = All<Button>(form).First(b => b.Text == button);
            target.PerformClick();
            PumpUntil(() => target.Enabled);
        }

        protected static string[] Names(TreeNodeCollection nodes)
        {
            return nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        }

        /// <summary>
        /// A user's click on a node's check box: AfterCheck with ByMouse, after the box changed.
        /// </summary>
        protected static void UserCheck(TreeNode node, bool check)
        {
            node.Checked = check;
            typeof(TreeView).GetMethod("OnAfterCheck", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(node.TreeView, new object[] { new TreeViewEventArgs(node, TreeViewAction.ByMouse) });
        }

        public override void Dispose()
        {
            foreach (Form form in _forms)
                form.Dispose();
            // Mono's drawing library is not thread-safe: finalizing the window's drawing objects
            // now keeps the finalizer thread from freeing them while a later test draws.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Settings.listBoxReport = null;
            base.Dispose();
        }
    }
}
