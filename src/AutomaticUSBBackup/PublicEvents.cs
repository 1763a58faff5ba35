namespace AutomaticUSBBackup
{
    /// <summary>
    /// The values 0, 1 and 2 come from the declaration order, so reordering changes what stored or
    /// compared values mean.
    /// </summary>
    public enum ErrorType { None, Error, Warning} //do not reorder
}

namespace ICSharpCode.SharpZipLib.Core
{
    public delegate void FileFailureDelegate(object sender, ScanFailureEventArgs e);
    public delegate void DirectoryFailureDelegate(object sender, ScanFailureEventArgs e);

    public interface INameTransform
    {
        string TransformFile(string name);

        string TransformDirectory(string name);
    }

    public interface IScanFilter
    {
        bool IsMatch(string name);
    }


    public delegate void ProcessDirectoryDelegate(object sender, DirectoryEventArgs e);
    public delegate void ProcessFileDelegate(object sender, ScanEventArgs e);
}
