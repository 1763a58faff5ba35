namespace AutomaticUSBBackup
{
    /// <summary>
    /// The number and size of the files of a backup item or a whole set. Sums add up with +.
    /// </summary>
    public class BackupInfo
    {
        public long NumberOfFiles;
        public long TotalSizeBytes;

        public long TotalSizeMegaBytes
        {
            get
            {
                return TotalSizeBytes / 1048576; //1024*1024
            }
        }

        public static BackupInfo operator +(BackupInfo a, BackupInfo b)
        {
            return new BackupInfo { NumberOfFiles = a.NumberOfFiles + b.NumberOfFiles, TotalSizeBytes = a.TotalSizeBytes + b.TotalSizeBytes };
        }
    }
}
