/*
 * Fixed-layout struct of a size field and two 64-bit counters; Pack = 1 leaves no padding, so it
 * spans 4 + 8 + 8 = 20 bytes.
 */
using System.Management;
using System.Windows.Forms;
using System.Media;
using ZipEncrypt;
using System.Security.Principal;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace AutomaticUSBBackup
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SHQUERYRBINFO
    {
        public uint cbSize;
        public ulong i64Size;
        public ulong i64NumItems;
    }

}
