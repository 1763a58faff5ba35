using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Tar;


namespace ICSharpCode.SharpZipLib.Zip.Compression
{
    public enum DeflateStrategy
    {
        Default = 0,
        Filtered = 1,
        HuffmanOnly = 2
    }

}

namespace ICSharpCode.SharpZipLib.Tar
{
    public delegate void ProgressMessageHandler(TarArchive archive, TarEntry entry, string message);
}



namespace ICSharpCode.SharpZipLib.Src.Core
{
    public interface IScanner
    {
        void Scan();

        event MatchHandler Match;
    }

    public delegate void MatchHandler(IScanner scanner, object instance);
}






namespace ICSharpCode.SharpZipLib.Zip
{
    /// <summary>
    /// These are the method codes used in zip entry headers, so they must not be renumbered.
    /// </summary>
    public enum CompressionMethod
    {
        Stored = 0,
        Deflated = 8,
        Deflate64 = 9,
        BZip2 = 11,
        WinZipAES = 99
    }

    /// <summary>
    /// Safe writes updates to temporary output and then swaps it in. Direct changes the archive
    /// stream in place.
    /// </summary>
    public enum FileUpdateMode
    {
        Safe = 0,
        Direct = 1
    }

    /// <summary>
    /// Supplies the streams an archive update writes through. UpdateMode picks the temporary-copy
    /// path or the direct path.
    /// </summary>
    public interface IArchiveStorage
    {
        FileUpdateMode UpdateMode { get; }

        Stream GetTemporaryOutput();

        Stream ConvertTemporaryToFinal();

        Stream MakeTemporaryCopy(Stream stream);

        Stream OpenForDirectUpdate(Stream stream);

        void Dispose();
    }

    public interface IDynamicDataSource
    {
        Stream GetSource(ZipEntry entry, string name);
    }

    public interface IEntryFactory
    {
        ZipEntry MakeFileEntry(string fileName);

        ZipEntry MakeDirectoryEntry(string directoryName);

        INameTransform NameTransform { get; set; }
    }

    public interface IStaticDataSource
    {
        Stream GetSource();
    }

    public enum TestOperation
    {
        Initialising = 0,
        EntryHeader = 1,
        EntryData = 2,
        EntryComplete = 3,
        MiscellaneousTests = 4,
        Complete = 5
    }

    /// <summary>
    /// FindFirstError stops testing at the first problem. FindAllErrors keeps going and reports
    /// every problem.
    /// </summary>
    public enum TestStrategy
    {
        FindFirstError = 0,
        FindAllErrors = 1
    }

    /// <summary>
    /// Off and On fix Zip64 use for every entry. Dynamic leaves the choice to each entry.
    /// </summary>
    public enum UseZip64
    {
        Off = 0,
        On = 1,
        Dynamic = 2
    }

    public delegate void ZipTestResultHandler(TestStatus status, string message);
}
