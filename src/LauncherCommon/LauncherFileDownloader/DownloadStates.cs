namespace LauncherCommon.LauncherFileDownloader;

/// <summary>
/// Outcome of the last PackageDownloader.DownloadFile call.
/// </summary>
public enum DownloadStates
{
    Ok,
    NoDiscSpace,
    FileCorrupt,
    OtherFailure
}
