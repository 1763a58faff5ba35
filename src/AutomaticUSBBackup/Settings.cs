using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Xml.Serialization;
using AutomaticUSBBackup.Properties;

namespace AutomaticUSBBackup {
	/// <summary>
	/// XmlSerializer stores only public instance fields and properties, so static members such as
	/// current and listBoxReport never go into the config file.
	/// </summary>
	[Serializable]
    public class Settings
	{

		public const string _VERSION="4.0";

		#region constants
		
		public const bool _IS_PORTABLE = true;
		public const string _PROGRAM_NAME = "Automatic USB Backup & Synchronize";
		/// <summary>
		/// Windows Forms treats a single &amp; as a mnemonic prefix, so text shown in controls
		/// needs it doubled.
		/// </summary>
		public const string _PROGRAM_NAME_ESCAPED = "Automatic USB Backup && Synchronize";
		public const string _BACKUPLIST_FILE_NAME = "archive.xml";
		/// <summary>
		/// Computed once at type initialization. The machine name gives each computer using the
		/// same drive its own config file, for example "config-OFFICE.xml".
		/// </summary>
		public static string _CONFIG_FILE_NAME = string.Format("config-{0}.xml", Environment.MachineName );
		public static string _PORTABLE_CONFIG_FILE_NAME = string.Format("config-{0}.xml", Environment.MachineName );
		public const string _LOG_FILE_NAME = "logfile.txt";
		public const string _COMPRESSED_ARCHIVE_FILE_NAME = "archive.zip";
		public const string _BACKUPARCHIVE_SUBDIR = @"BackupUSBArchive\";
		public const string _SYNCBACKUPARCHIVE_SUBDIR = @"SyncUSBArchive\";
		public const string _PROGRAM_SUBDIR = @"BackupUSBConfig\";
		/// <summary>
		/// Static rather than const because resource strings depend on the UI culture and are read
		/// at type initialization.
		/// </summary>
		public static string _SELECT_WHOLE_LOCAL_USB_DRIVE_STRING = Resources.USBDriveClick;
		public static string _SELECT_WHOLE_ARCHIVE = Resources.ArchiveClick;
		public const string _EXE_NAME = "AutomaticUSBBackup";
		public const string _RECYCLE_SUBDIR = @"Deleted Files\";
		public const string _CRYPTO_KEY = "YOUR_KEY";

		public const int _DEFAULT_RECYCLE_SIZE_MB = 256;
		public const int _DEFAULT_SECONDS_BEFORE_START = 4;
		public const int _MAX_DIR_PATH_CHARS = 32000;
		public const int _MAX_PATH_CHARS = 32000;
		public const int _TIME_TWO_ITEMS_CONSIDERED_DIFFERENT_IN_SYNC_MIN = 20;
		public const int _TIME_TWO_ITEMS_CONSIDERED_IDENTICAL_SO_SKIP_COPY_SEC = 2;

		/// <summary>
		/// Empty means the drive is taken from the startup path; see AppDrive.
		/// </summary>
		public static string _appDrive = "";

		#endregion

		#region Members

		public List<String> ItemsToBackup;
		public static ListBox listBoxReport;
		public string currentUSBDrivePath;
		public string currentProgramPath;
		public String BackgroundFilename;
		private string _DirToBackupTo;
		public string DirToDeleteTo;
		public string DirRecycle;
		public string installedProgramPath;
		public int RecycleSizeMB;
		public int secondsBeforeStart;
		public int insertLatency;
		public BackupType backupType;
		public ActionType actionType;
		public BackupLocationType backupLocationType;
		public AfterActionType afterActionType;
		public bool logEverything;
		public bool logErrors;
		public bool disableRestore; //restore (copy from usb drive) is not supported
		public bool firstRun;
		public bool doAutoRunThisSession;
		public bool doStartupWarning;
		public bool doStartupWarningThisSession;
		public bool currentlyShowingAdvancedOptions;
		public bool wizardDone;
		public bool SyncFileTimeWarning;
		public bool allowDeletes;
		public bool warnRestore;
		public bool hiddenMode;
		public bool hiddenThisSession;
		public bool checkIfItemToBackupDoesNotExist;
		public bool compressArchive;
		public bool disableAutoplayThisDrive;
		public bool allowUserToEnter_ADVANCED_MODE;
		public bool displaySystemFiles;
		public bool promptWhenDeleteFilesDirTooSmall;
		public bool displayNetwork;
		public bool disableRunOnInsert;
		public bool disableDeletedFileProtection;
		public bool  useCustomColors;
		public bool useBorder;
		public string textColor;
		public string backgroundColor;
		public string lastSyncMachineName;
		public static Settings current;


		public string DirToBackupTo
		{
			get
			{
				return this._DirToBackupTo;
			}
			set
			{
				this._DirToBackupTo = value;
			}
		}

		public string password = "";
		#endregion


		/// <summary>
		/// returns the data path on the USB drive, or the application data path when running from drive C
		/// </summary>
		/// <returns>the data path on the USB drive, or the application data path when running from drive C</returns>
		public static string DataPath()
		{
            string AppDataPath;
            // This is a case-sensitive comparison against AppDrive(), so only the exact "C:\" form
            // selects the local application data folder.
            if (AppDrive().Equals("C:\\"))
            {
                //not running from USB, running from C:
                DirectoryInfo di = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\AutomaticUSBBackup");
                AppDataPath = di.FullName;
            }
            else
                AppDataPath = AppDrive()+_PROGRAM_SUBDIR;

            // Callers append file names directly, so the result always ends in a backslash.
            if (!AppDataPath.EndsWith(@"\")) AppDataPath += @"\";

			// Every call creates the folder if it is missing, so even a read-only lookup can touch
			// the disk.
			if (!Directory.Exists(AppDataPath))
				Directory.CreateDirectory(AppDataPath);

			return AppDataPath;
		}

		/// <summary>
		/// The list box always receives the message. The file receives it only when the flags of
		/// current allow it, so current must be set before any call.
		/// </summary>
		public static void Log (string msg, bool isError) 
		{
			if (listBoxReport != null) 
				listBoxReport.Items.Add(DateTime.Now+" - "+msg);


			if ( (current.logErrors && isError) || current.logEverything) 
			{
				try 
				{
					string path = DataPath();

					// Appends, and creates the log file if it does not exist.
					using (StreamWriter myWriter = new StreamWriter(path+_LOG_FILE_NAME, true))
					{
						myWriter.WriteLine(DateTime.Now+" - "+msg);
					}

				}
				catch (System.Exception e) 
				{
					// After the message the exception is rethrown, so a failed log write also
					// stops the caller.
					MessageBox.Show(Resources.UnrecoverableError+e.Message,Resources.Error,MessageBoxButtons.OK);
					throw e;
				}
			}
		}

		public static string configName ()
		{	
			return _PORTABLE_CONFIG_FILE_NAME;
		}

		/// <summary>
		/// currentProgramPath is set to DataPath() by LoadConfig, so after a successful load this
		/// saves next to the file that was read.
		/// </summary>
		public static void SaveDefaultConfig() 
		{
			//this opens the config file in the same directory as the program
			SaveConfig(current.currentProgramPath + configName(),current);
		}

		public static void LoadDefaultConfig() 
		{
			//this opens the config file it the Data path which is usually the same as the program path
			//but on some OS, because we lack permissions, it may not be. It is the same in the case
			//this is a USB install, like it always is.
			LoadConfig(DataPath() + configName(),true);
		}

		/// <summary>
		/// Creates a default configuration and makes it the current one.
		/// </summary>
		public static void MakeConfig() 
		{
			Settings config = new Settings();
			// current is assigned before the fields are filled because Log, called right after
			// this method, reads current's flags.
			current = config;
			config.DirToBackupTo = @"c:\BackupUSBArchive\";
			config.installedProgramPath = Settings.DataPath();
			config.currentProgramPath = config.installedProgramPath;
			config.RecycleSizeMB = _DEFAULT_RECYCLE_SIZE_MB;

			config.ItemsToBackup = new List<String>();
			config.backupType = BackupType.Incremental;
			config.actionType = ActionType.Prompt;
			config.backupLocationType = BackupLocationType.BackupLocalToUSBDrive;
			config.secondsBeforeStart = 3;
			config.insertLatency = 10;
			config.firstRun = true;
			config.wizardDone = false;
			config.doAutoRunThisSession =true;
			config.currentlyShowingAdvancedOptions = false;
			config.allowDeletes = true;
			config.logErrors = true;
			config.warnRestore = true;
			config.checkIfItemToBackupDoesNotExist = true;
			config.compressArchive = false;
			config.displaySystemFiles = false;
			config.backgroundColor = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.White);
			config.textColor = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.Black);
			config.logEverything = true;

		}

		/// <summary>
		/// An unreadable or invalid file is handled like a missing one. With the flag set it is
		/// replaced by defaults. Without it, current keeps its previous value and the error is
		/// swallowed.
		/// </summary>
		public static void LoadConfig (string filename,  bool doMakeConfigIfDoesntExists) 
		{

			XmlSerializer serializer = new XmlSerializer(typeof(Settings));

			if (File.Exists(filename) ) 
			{
				try 
				{
					using (FileStream fs = new FileStream(filename,FileMode.Open))
					{
						current = (Settings)serializer.Deserialize(fs);
					}
					// current has already been replaced here, so Log uses the freshly loaded
					// flags.
					Settings.Log(Resources.LoadedConfigFile+filename,false);

					// always make the program path that which is discovered here. That means if we run the 
					// file off a USB drive, this is always used.

					current.currentProgramPath = Settings.DataPath();
				}
				catch (Exception e)
				{
					if (doMakeConfigIfDoesntExists)
					{
                        Settings.MakeConfig();
                        Settings.Log(Resources.CreatedNewConfigurationFile, false);
					}
				}
			} 
			else
			{
				if (doMakeConfigIfDoesntExists)
				{
					Settings.MakeConfig();
					Settings.Log(Resources.CreatedNewConfigurationFile, false);
				}
			} 

		}


		/// <summary>
		/// If the target folder cannot be created, this returns without saving and without
		/// reporting. FileMode.Create truncates any existing file.
		/// </summary>
		public static void SaveConfig(string fullFileName, Settings settingsToSave) 
		{
			FileInfo fi = new FileInfo(fullFileName);

			if ( !Directory.Exists(fi.Directory.FullName)) 
			{
				try
				{
					Directory.CreateDirectory(fi.Directory.FullName);
				}
				catch (Exception e)
				{
					return;
				}

			}

			XmlSerializer serializer = new XmlSerializer(typeof(Settings));
			using (FileStream fs = new FileStream(fullFileName,FileMode.Create))
			using (TextWriter writer = new StreamWriter(fs))
			{
				serializer.Serialize(writer, settingsToSave);
				Settings.Log(Resources.SavedConfig+fullFileName,false);
			}
		}

		/// <summary>
		/// This search all the config files in the user directory and updates the lastSyncMachineName to the current machine name.
		/// This is useful if someone copies the entire config directory because they changed their machine name, and it
		/// would make synchronization between the various PC's think the PC's were not that same (because they have different
		/// machine netbios names).
		/// </summary>
		public static void UpdateAllConfigFile()
		{
			// Rewrites every config-*.xml in the data folder, this machine's included. Each save
			// logs, so current must be set.
			string path = Settings.DataPath();

			// TopDirectoryOnly: config files in subfolders are not touched.
			string [] subsidiaryConfigFiles = Directory.GetFiles(path,"config-*.xml",SearchOption.TopDirectoryOnly);
			XmlSerializer serializer = new XmlSerializer(typeof(Settings));

			foreach (string filename in subsidiaryConfigFiles)
			{
				Settings config;
				using (FileStream fs = new FileStream(filename,FileMode.Open))
				{
					config = (Settings)serializer.Deserialize(fs);
				}
				config.lastSyncMachineName = Environment.MachineName;

				Settings.SaveConfig(filename,config);
			}
		}

		/// <summary>
		/// Returns the first three characters of the startup path, for example "K:\Tools\App" gives
		/// "K:\". An explicit _appDrive overrides this.
		/// </summary>
		public static string AppDrive() 
		{
            if (_appDrive == "")
            {
                return Application.StartupPath.Substring(0, 3);

            }
            else
            {
                return _appDrive;
            }
		}


		public static string CreateMyTitle()
		{
			string MyTitle;

			MyTitle = "Automatic USB Backup";

			Register.main.versiontype v = Register.main.Version(true,Application.ProductVersion.ToString());

			// Expired shows the same text as Trial. Sync replaces the edition suffix with "& USB
			// Synchronize". Any other value adds nothing. Example: "Automatic USB Backup -
			// Standard Edition 4.0".
			switch (v)
			{
				case Register.main.versiontype.Trial:

					MyTitle += " - Free Trial ";
					break;

				case Register.main.versiontype.Standard:
					MyTitle += " - Standard Edition ";
					break;

				case Register.main.versiontype.Professional:
					MyTitle += " - Professional Edition ";
					break;

				case Register.main.versiontype.Realtime:

					MyTitle += " - Real-time Edition ";
					break;

				case Register.main.versiontype.Sync:
					MyTitle += " & USB Synchronize ";
					break;


				case Register.main.versiontype.Expired:
					MyTitle += " - Free Trial ";
					break;

			}


			MyTitle += _VERSION;

			return MyTitle;
		}

	}

}
