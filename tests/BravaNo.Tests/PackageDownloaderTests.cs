/*
 * Tests PackageDownloader against the S3 endpoint that Stand writes to, under a fresh key prefix
 * and temp folder for each test. The tests cover resuming from the state an interrupted run
 * leaves, refusing a resume whose ETag no longer matches, and pausing and then resuming in a new
 * downloader. They also cover finding the latest launcher key and the patch keys, and the progress
 * texts. Interrupted writes that state as a partial file plus a JSON DownloadPackage at path +
 * ".pkg". Tests pass that path to the PackageDownloader constructor before calling DownloadFile.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LauncherCommon.LauncherFileDownloader;

namespace BravaNo.Tests;

/// <summary>
/// PackageDownloader against the S3 stand-in, each test under a prefix of its own.
/// </summary>
public class PackageDownloaderTests
{
    /// <summary>
    /// A new Guid per call keeps one test's listings from seeing keys put by another.
    /// </summary>
    private static string NewPrefix() => $"tests/{Guid.NewGuid()}/";

    /// <summary>
    /// Puts one-byte objects with the given names under a new prefix; returns the prefix.
    /// </summary>
    private static async Task<string> PutUnderNewPrefix(params string[] names)
    {
        string prefix = NewPrefix();
        // Many at a time: one at a time, each request takes about 40 ms here.
        await Parallel.ForEachAsync(names, new ParallelOptions { MaxDegreeOfParallelism = 50 }, async (name, _) => await Stand.Put(prefix + name, new byte[1]));
        return prefix;
    }

    /// <summary>
    /// Each call gets its own temp folder, and tests delete it through GetDirectoryName when done.
    /// </summary>
    private static string NewDownloadPath() =>
        Path.Combine(Directory.CreateTempSubdirectory("bravano-download-").FullName, "launcherUpdate");

    /// <summary>
    /// What a run that stopped mid-transfer leaves: the bytes so far and a .pkg saved as Downloading.
    /// </summary>
    private static async Task<(string key, byte[] remote, byte[] local, string path)> Interrupted(string? etag = null)
    {
        string key = NewPrefix() + "BranoroLauncher-linux_1.0.0.zip";
        // The 64 KiB object is random, so any misplaced byte shows in the comparison.
        byte[] remote = RandomNumberGenerator.GetBytes(64 * 1024);
        // Unless the caller passes an etag, the ETag returned here is the one recorded in the
        // .pkg.
        string remoteETag = await Stand.Put(key, remote);
        string path = NewDownloadPath();
        // Zeros, unlike the object's first half, so a resume that fetched them again would show.
        byte[] local = new byte[remote.Length / 2];
        File.WriteAllBytes(path, local);
        // The record claims the full 65536-byte size while the file on disk holds only its first
        // 32768 bytes.
        var package = new DownloadPackage
        {
            PackageName = key,
            PackageFilePath = path,
            State = PackageState.Downloading,
            ETag = etag ?? remoteETag,
            PackageSize = remote.Length,
        };
        File.WriteAllText(path + ".pkg", JsonSerializer.Serialize(package));
        return (key, remote, local, path);
    }

    [Fact]
    public async Task InterruptedDownloadFetchesOnlyTheRest()
    {
        var (key, remote, local, path) = await Interrupted();

        bool downloaded = await new PackageDownloader(path).DownloadFile(key, path, Stand.Bucket, Stand.Region);

        Assert.True(downloaded);
        // Expected content: the 32768 local zeros kept as they were, then the object from offset
        // 32768 on. A resume that fetched everything again would not match.
        Assert.Equal(local.Concat(remote.Skip(local.Length)), File.ReadAllBytes(path));
        // A finished download removes its .pkg record.
        Assert.False(File.Exists(path + ".pkg"));

        // A .pkg cut short by an interrupted write: the download starts anew.
        File.WriteAllBytes(path, local);
        // Truncated JSON; the expected result below is the whole object, replacing the zeros.
        File.WriteAllText(path + ".pkg", "{\"PackageName\":");
        Assert.True(await new PackageDownloader(path).DownloadFile(key, path, Stand.Bucket, Stand.Region));
        Assert.Equal(remote, File.ReadAllBytes(path));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public async Task ResumeOfAChangedObjectIsRefused()
    {
        // The recorded ETag differs from the object's real one, as it would if the object had
        // changed since the pause.
        var (key, remote, local, path) = await Interrupted(etag: "\"0123456789abcdef0123456789abcdef\"");
        var downloader = new PackageDownloader(path);

        Assert.False(await downloader.DownloadFile(key, path, Stand.Bucket, Stand.Region));

        // The package state and the downloader's downloadState both report the refusal, and the
        // partial file is left untouched.
        Assert.Equal(PackageState.WrongHashCode, downloader.Package!.State);
        Assert.Equal(DownloadStates.OtherFailure, downloader.downloadState);
        Assert.Equal(local, File.ReadAllBytes(path));
        // Its .pkg is gone, so the next download starts anew.
        Assert.True(await new PackageDownloader(path).DownloadFile(key, path, Stand.Bucket, Stand.Region));
        Assert.Equal(remote, File.ReadAllBytes(path));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public async Task LatestVersionSkipsFoldersAndPatchesAndComparesByNumber()
    {
        // The choice is between 1.9.0 and 1.10.0. The 9.0.0 key under Patches/ must not win.
        string prefix = await PutUnderNewPrefix("BranoroLauncher-linux_1.9.0.zip", "BranoroLauncher-linux_1.10.0.zip", "Patches/BranoroLauncher-linux_9.0.0.zip");
        string onlyFolder = NewPrefix();
        // A zero-byte key ending in "/" acts as a folder marker. Its 9.0.0 name must not be taken
        // as a package.
        await Stand.Put(onlyFolder + "BranoroLauncher-linux_9.0.0/", Array.Empty<byte>());

        var latest = await PackageDownloader.GetLatestVersion(Stand.Bucket, Stand.Region, prefix);

        Assert.Equal(prefix + "BranoroLauncher-linux_1.10.0.zip", latest?.Key);
        // More keys than one listing holds (1000): the highest is on the second page.
        string many = await PutUnderNewPrefix(Enumerable.Range(0, 1000).Select(i => $"BranoroLauncher-linux_1.0.{i}.zip").Append("BranoroLauncher-linux_2.0.0.zip").ToArray());
        Assert.Equal(many + "BranoroLauncher-linux_2.0.0.zip", (await PackageDownloader.GetLatestVersion(Stand.Bucket, Stand.Region, many))?.Key);
        Assert.Null(await PackageDownloader.GetLatestVersion(Stand.Bucket, Stand.Region, onlyFolder));
        // Both a prefix holding only a folder marker and an empty prefix give null.
        Assert.Null(await PackageDownloader.GetLatestVersion(Stand.Bucket, Stand.Region, NewPrefix()));
    }

    [Fact]
    public async Task PausedDownloadResumesInANewDownloaderAndCanBeDeleted()
    {
        string key = NewPrefix() + "BranoroLauncher-linux_1.0.0.zip";
        // 128 << 20 is 134,217,728 bytes. That is large enough that the transfer is still running
        // at its first progress report.
        byte[] remote = RandomNumberGenerator.GetBytes(128 << 20);
        await Stand.Put(key, remote);
        string path = NewDownloadPath();
        var downloader = new PackageDownloader();
        var pause = new TaskCompletionSource<bool>();
        // Package is set while DownloadFile runs, so the handler subscribes to that package's own
        // changes once it exists.
        downloader.PropertyChanged += (_, _) =>
        {
            var package = downloader.Package;
            if (package != null)
            {
                // Paused at the first progress report, while the transfer runs. The SDK reports
                // progress on other threads.
                package.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(DownloadPackage.PercentDownloaded) && package.PercentDownloaded < 100)
                    {
                        // Reports arrive on several threads. The lock and the IsCompleted check
                        // let only the first report pause, since a second SetResult would throw.
                        lock (pause)
                        {
                            if (!pause.Task.IsCompleted)
                            {
                                pause.SetResult(downloader.PauseDownload());
                            }
                        }
                    }
                };
            }
        };

        // A paused download returns false. The awaited task's true comes from PauseDownload
        // itself.
        Assert.False(await downloader.DownloadFile(key, path, Stand.Bucket, Stand.Region));
        Assert.True(await pause.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(PackageState.DownloadPaused, JsonSerializer.Deserialize<DownloadPackage>(File.ReadAllText(path + ".pkg"))!.State);
        // The partial file holds between 1 byte and one byte short of the full size.
        Assert.InRange(new FileInfo(path).Length, 1, remote.Length - 1);

        Assert.True(await new PackageDownloader(path).DownloadFile(key, path, Stand.Bucket, Stand.Region));
        Assert.True(remote.AsSpan().SequenceEqual(File.ReadAllBytes(path)));

        // The first downloader, still holding its package, deletes the completed file.
        downloader.DeleteDownloadPackage();
        Assert.False(File.Exists(path));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public async Task PatchFilesAreThePatchKeysUnderThePrefix()
    {
        // Two patch keys sit beside a launcher key that must be left out.
        string prefix = await PutUnderNewPrefix("patch_1.0.0_1.1.0.zip", "BranoroLauncher-linux_1.2.0.zip", "patch_1.1.0_1.2.0.zip");

        var patches = await new PackageDownloader().GetPatchFilesInfoFromAws(prefix, Stand.Bucket, Stand.Region);

        Assert.Equal(new[] { prefix + "patch_1.0.0_1.1.0.zip", prefix + "patch_1.1.0_1.2.0.zip" }, patches!.Select(p => p.Key));
    }

    [Fact]
    public void ProgressTextsShowReadableBytes()
    {
        // 2048 − 512 = 1536 bytes, which is 1.50 KB at 1024 bytes per KB, so the bytes already
        // downloaded are subtracted.
        Assert.Equal("1.50 KB remaining", new DownloadPackage { PackageSize = 2048, BytesDownloadedLastSession = 512 }.RemainingDownload);
        // 3 << 19 = 1,572,864 bytes, which is 1.5 × 1,048,576, shown as "1.50 MB".
        Assert.Equal("1.50 MB remaining", new DownloadPackage { PackageSize = 3 << 19 }.RemainingDownload);
        // Below 1024 the size shows as whole bytes, and a fresh package shows "0 B/s".
        Assert.Equal("512 B remaining", new DownloadPackage { PackageSize = 512 }.RemainingDownload);
        Assert.Equal("0 B/s", new DownloadPackage().DownloadSpeed);
    }
}
