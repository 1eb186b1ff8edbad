using System.Security.Cryptography;
using System.Text.Json;
using LauncherCommon.LauncherFileDownloader;

namespace BravaNo.Tests;

/// <summary>
/// PackageDownloader against the S3 stand-in, each test under a prefix of its own.
/// </summary>
public class PackageDownloaderTests
{
    private static string NewPrefix() => $"tests/{Guid.NewGuid()}/";

    private static string NewDownloadPath() =>
        Path.Combine(Directory.CreateTempSubdirectory("bravano-download-").FullName, "launcherUpdate");

    /// <summary>
    /// What a run that stopped mid-transfer leaves: the bytes so far and a .pkg saved as Downloading.
    /// </summary>
    private static async Task<(string key, byte[] remote, byte[] local, string path)> Interrupted(string? etag = null)
    {
        string key = NewPrefix() + "BranoroLauncher-linux_1.0.0.zip";
        byte[] remote = RandomNumberGenerator.GetBytes(64 * 1024);
        await Stand.Put(key, remote);
        string path = NewDownloadPath();
        // Zeros, unlike the object's first half, so a resume that fetched them again would show.
        byte[] local = new byte[remote.Length / 2];
        File.WriteAllBytes(path, local);
        var package = new DownloadPackage
        {
            PackageName = key,
            PackageFilePath = path,
            State = PackageState.Downloading,
            ETag = etag ?? (await Stand.Head(key)).ETag,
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
        Assert.Equal(local.Concat(remote.Skip(local.Length)), File.ReadAllBytes(path));
        Assert.False(File.Exists(path + ".pkg"));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public async Task ResumeOfAChangedObjectIsRefused()
    {
        var (key, _, _, path) = await Interrupted(etag: "\"0123456789abcdef0123456789abcdef\"");
        var downloader = new PackageDownloader(path);

        // The first step of DownloadFile: read the .pkg and validate it against the object.
        await downloader.CanDownloadFileWithSize(key, path, Stand.Bucket, Stand.Region);

        Assert.Equal(PackageState.WrongHashCode, downloader.Package!.State);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
