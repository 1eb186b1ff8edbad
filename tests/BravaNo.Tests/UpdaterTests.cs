namespace BravaNo.Tests;

/// <summary>
/// The updater run as a user runs it: its app host, from a copy of the build output, in a window
/// under Xvfb, against the S3 stand-in. One collection, as every run lists the same prefix.
/// </summary>
[Collection("Updater")]
public class UpdaterTests
{
    [Fact]
    public async Task NewerLauncherIsDownloadedInstalledAndStarted()
    {
        await Stand.SetLauncherPackages(("1.1.0", Stand.Zip(("old.txt", new byte[1]))), ("1.2.0", Stand.LauncherZip()));
        string folder = Stand.CopyUpdater();

        string log = Stand.RunUpdater(folder);

        Assert.Contains("Parse: 1.2.0", log);
        Assert.Contains("Starting Launcher...", log);
        Assert.True(File.Exists(Path.Combine(folder, "Launcher", "launcher-started.txt")), log);
        Assert.False(File.Exists(Path.Combine(folder, "Launcher", "old.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "launcherUpdate")));
        Assert.False(File.Exists(Path.Combine(folder, "launcherUpdate.pkg")));
        Directory.Delete(folder, true);
    }
}
