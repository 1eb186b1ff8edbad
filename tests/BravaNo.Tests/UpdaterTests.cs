/*
 * Runs the built updater end to end. Each test sets the launcher packages in the bucket with
 * Stand, copies the build output into a fresh folder, and runs it until it closes by itself. It
 * then checks UpdaterLog.txt and the files left behind. The tests share one xUnit collection, so
 * they run one after another, because each run replaces the same key prefix.
 */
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
        // Two packages: 1.2.0 must be chosen, so old.txt from 1.1.0 must never be installed.
        await Stand.SetLauncherPackages(("1.1.0", Stand.Zip(("old.txt", new byte[1]))), ("1.2.0", Stand.LauncherZip()));
        string folder = Stand.CopyUpdater();
        // An installed native launcher, which reads as 0.0.0 and which the package overwrites.
        Directory.CreateDirectory(Path.Combine(folder, "Launcher"));
        File.Copy("/bin/true", Path.Combine(folder, "Launcher", "BranoroLauncher.exe"));

        // RunUpdater fails the test if the updater does not exit on its own within 60 s.
        string log = Stand.RunUpdater(folder);

        Assert.Contains("Parse: 1.2.0", log);
        Assert.Contains("Starting Launcher...", log);
        // The file is written by the launcher from the package, so it proves the new launcher, not
        // /bin/true, was started.
        Assert.True(File.Exists(Path.Combine(folder, "Launcher", "launcher-started.txt")), log);
        Assert.False(File.Exists(Path.Combine(folder, "Launcher", "old.txt")));
        // After installing, the downloaded package and its .pkg record are removed.
        Assert.False(File.Exists(Path.Combine(folder, "launcherUpdate")));
        Assert.False(File.Exists(Path.Combine(folder, "launcherUpdate.pkg")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task PackageWithoutLauncherReportsItAndCloses()
    {
        // The package holds no BranoroLauncher.exe, so extraction succeeds but starting fails.
        await Stand.SetLauncherPackages(("1.2.0", Stand.Zip(("readme.txt", new byte[1]))));
        string folder = Stand.CopyUpdater();

        string log = Stand.RunUpdater(folder);

        Assert.True(File.Exists(Path.Combine(folder, "Launcher", "readme.txt")));
        Assert.Contains("Could not execute Launcher: Path To Launcher does not Exist!", log);
        // This failure ends the updater with exit code 1.
        Assert.Contains("Shuting Down - ExitCode: 1", log);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task RunningLauncherIsClosedBeforeInstall()
    {
        await Stand.SetLauncherPackages(("1.2.0", Stand.LauncherZip()));
        string folder = Stand.CopyUpdater();
        // A process named BranoroLauncher is running from the folder when the updater starts.
        using var running = Stand.StartRunningLauncher(folder);

        string log = Stand.RunUpdater(folder);

        // The updater ended that process, then installed and started the new launcher.
        Assert.True(running.HasExited);
        Assert.True(File.Exists(Path.Combine(folder, "Launcher", "launcher-started.txt")), log);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task UpToDateLauncherDownloadsNothingAndIsNotStartedTwice()
    {
        await Stand.SetLauncherPackages(("1.0.0", Stand.LauncherZip()));
        string folder = Stand.CopyUpdater();
        // A managed assembly reads as file version 1.0.0.0, not below 1.0.0.
        Directory.CreateDirectory(Path.Combine(folder, "Launcher"));
        File.Copy(Path.Combine(folder, "LauncherCommon.dll"), Path.Combine(folder, "Launcher", "BranoroLauncher.exe"));
        // Here the running launcher must survive, because nothing is installed.
        using var running = Stand.StartRunningLauncher(folder);

        string log = Stand.RunUpdater(folder);

        Assert.Contains("Latest Version Installed!", log);
        Assert.DoesNotContain("Start Downloading", log);
        Assert.DoesNotContain("Starting Launcher...", log);
        Assert.False(File.Exists(Path.Combine(folder, "launcherUpdate")));
        // Not starting it twice also means the running copy is left alone.
        Assert.False(running.HasExited);
        running.Kill();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task NoPackageRetriesThreeTimesThenShutsDown()
    {
        // No packages under the prefix at all.
        await Stand.SetLauncherPackages();
        string folder = Stand.CopyUpdater();
        var clock = System.Diagnostics.Stopwatch.StartNew();

        string log = Stand.RunUpdater(folder);

        // Three tries after "Retrying in 5..." each, then "Shutting down in 5...".
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(20), $"closed after {clock.Elapsed}");
        Assert.Contains("Could not find ANY version of the launcher!", log);
        Assert.Contains("Download Failed!", log);
        // Nothing was extracted, so the Launcher folder was never created.
        Assert.False(Directory.Exists(Path.Combine(folder, "Launcher")));
        Directory.Delete(folder, true);
    }
}
