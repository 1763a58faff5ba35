using System;
using System.Windows.Forms;

namespace AutomaticUSBBackup
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Start(args);
            Application.EnableVisualStyles();
            if (!Settings.current.wizardDone)
            {
                using (WizardForm wizard = new WizardForm())
                    wizard.ShowDialog();
            }
            Application.Run(new FormMain());
        }

        /// <summary>
        /// Loads the settings. The first argument, when given, is the USB drive, such as "E:\";
        /// otherwise the drive is taken from the startup path.
        /// </summary>
        internal static void Start(string[] args)
        {
            if (args.Length > 0)
                Settings._appDrive = args[0];
            Settings.LoadDefaultConfig();
            Settings.current.currentUSBDrivePath = Settings.AppDrive();
            Settings.current.DirRecycle = Settings.DataPath() + Settings._RECYCLE_SUBDIR;
            Settings.SaveDefaultConfig();
        }
    }
}
