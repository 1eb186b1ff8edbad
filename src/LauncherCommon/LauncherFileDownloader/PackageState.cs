namespace LauncherCommon.LauncherFileDownloader;

/// <summary>
/// State of a DownloadPackage, saved in its .pkg file.
/// </summary>
public enum PackageState
{
    NotDownloaded,
    Downloading,
    DownloadPaused,
    NotFound,
    WrongHashCode,
    FileCorrupt
}
