namespace LauncherCommon.LauncherFileDownloader;

/// <summary>
/// Failure state held by a PatchResult.
/// </summary>
public enum PatchingFailureState
{
}
