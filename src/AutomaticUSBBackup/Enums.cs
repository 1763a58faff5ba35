/*
 * Option sets for a run: what to do (backup, restore, sync or ask), what to do afterwards, which
 * way a backup goes between local storage and the USB drive, and which kind of backup to make. The
 * last three enums carry explicit integer values for network resource scope, type and usage.
 */
using System.Management;
using System.Windows.Forms;
using System.Media;
using ZipEncrypt;
using System.Security.Principal;
using Microsoft.Win32;

namespace AutomaticUSBBackup
{
    public enum ActionType
    {
        Backup, Restore, Sync, Prompt
    }

    public enum AfterActionType
    {
        Close, Prompt, Nothing, Realtime
    }


    public enum BackupLocationType { BackupLocalToUSBDrive, BackupUSBDriveToLocal}

    public enum BackupType { Incremental, Complete, TimeStamped, OnlyNew, FromScratch, Mirror }


    public enum ResourceScope
    {

        RESOURCE_CONNECTED = 0x00000001,

        RESOURCE_GLOBALNET = 0x00000002,

        RESOURCE_REMEMBERED = 0x00000003,

        RESOURCE_RECENT = 0x00000004,

        RESOURCE_CONTEXT = 0x00000005
    };

    public enum ResourceType
    {

        RESOURCETYPE_ANY = 0x00000000,

        RESOURCETYPE_DISK = 0x00000001,

        RESOURCETYPE_PRINT = 0x00000002,

        RESOURCETYPE_RESERVED = 0x00000008
    };

    public enum ResourceUsage
    {

        RESOURCEUSAGE_CONNECTABLE = 0x00000001,

        RESOURCEUSAGE_CONTAINER = 0x00000002,

        RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,

        RESOURCEUSAGE_SIBLING = 0x00000008,

        RESOURCEUSAGE_ATTACHED = 0x00000010,

        /// <summary>
        /// Combines 0x01, 0x02 and 0x10 into 0x13; the no-local-device and sibling flags are left
        /// out.
        /// </summary>
        RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED)

    }
      }
