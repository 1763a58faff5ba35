/*
 * Declares what a form must offer: access to its three-state file browser tree and a way to
 * refresh archive statistics.
 */
using System.Management;
using System.Windows.Forms;
using System.Media;
using ZipEncrypt;
using System.Security.Cryptography;
using System.Security.Principal;

using Microsoft.Win32; //for the registry

namespace AutomaticUSBBackup
{
    public interface AutomaticUSBBackupForm
    {
        ThreeStateTreeView GetTreeViewFileBrowser();

        void UpdateArchiveStats();
    }
}
