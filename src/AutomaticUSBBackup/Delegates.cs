/*
 * Callback signatures for reporting log messages with an error flag, the file being copied, status
 * text and copy progress, and for triggering a copy action or signalling that a thread has
 * finished.
 */
using System;
using System.Windows.Forms;
using System.Timers;
using ZipEncrypt;




namespace AutomaticUSBBackup
{
    public delegate void Log(String msg, Boolean isError);
    public delegate void ActiveFile(String currentFileBeingCopied);

    public delegate void SetStatusAdvancedLabel(String advanced);

    public delegate void UpdateProgressBar(long progressBytes, int progressFiles, int filesCopied, string currentFileBeingCopied);

    public delegate void SetPromptWhenDeleteFilesDir(Boolean prompt);

    public delegate void SetSafetyPrecaution(String fileName);

    public delegate void CopyAction();

    public delegate void ThreadDone();
}
