using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace BravaNo.Tests;

/// <summary>
/// Test helpers: objects in the S3 stand-in (stubs/, reached through AWS_ENDPOINT_URL_S3), launcher
/// packages, and the built updater run from a copy of its build output as a user runs it.
/// </summary>
internal static class Stand
{
    public const string Bucket = "branoro-assets";
    public const string LauncherPrefix = "branoro-launcher/production/BranoroLauncher-";
    public static readonly RegionEndpoint Region = RegionEndpoint.USEast1;
    private static readonly HttpClient Http = new();

    static Stand()
    {
        // Never the real S3: without a setting the tests use the stand-in on this machine.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3")))
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:4568");
        }
    }

    private static string ObjectUrl(string key) =>
        $"{Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3")}/{Bucket}/{key}";

    /// <summary>
    /// Puts an object with a plain anonymous HTTP PUT; returns its ETag.
    /// </summary>
    public static async Task<string> Put(string key, byte[] data)
    {
        using var response = await Http.PutAsync(ObjectUrl(key), new ByteArrayContent(data));
        response.EnsureSuccessStatusCode();
        return response.Headers.ETag!.Tag;
    }

    /// <summary>
    /// Leaves exactly the given launcher packages under the prefix that the updater lists.
    /// </summary>
    public static async Task SetLauncherPackages(params (string version, byte[] zip)[] packages)
    {
        using var client = new AmazonS3Client(new AnonymousAWSCredentials(), Region);
        var list = await client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = Bucket, Prefix = LauncherPrefix });
        foreach (var obj in list.S3Objects)
        {
            using var response = await Http.DeleteAsync(ObjectUrl(obj.Key));
            response.EnsureSuccessStatusCode();
        }
        foreach (var (version, zip) in packages)
        {
            await Put($"{LauncherPrefix}linux_{version}.zip", zip);
        }
    }

    public static byte[] Zip(params (string name, byte[] data)[] entries)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, data) in entries)
            {
                var entry = archive.CreateEntry(name);
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using var stream = entry.Open();
                stream.Write(data);
            }
        }
        return memory.ToArray();
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "BravaNo.slnx")))
            {
                dir = dir.Parent!;
            }
            return dir.FullName;
        }
    }

    /// <summary>
    /// A launcher package holding the stand-in launcher, which records its start in
    /// launcher-started.txt beside itself.
    /// </summary>
    public static byte[] LauncherZip() =>
        Zip(("BranoroLauncher.exe", File.ReadAllBytes(Path.Combine(RepoRoot, "stubs", "BranoroLauncher.exe"))));

    /// <summary>
    /// Copies the updater's build output (the same configuration as the tests') to a new folder.
    /// </summary>
    public static string CopyUpdater()
    {
        string configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!;
        string build = Path.Combine(RepoRoot, "src", "BravaNo", "bin", configuration, "net10.0");
        string target = Directory.CreateTempSubdirectory("bravano-").FullName;
        foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(target, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        return target;
    }

    /// <summary>
    /// Starts the app host in a window (DISPLAY) and waits for it to close by itself.
    /// Returns UpdaterLog.txt.
    /// </summary>
    public static string RunUpdater(string folder, int timeoutSeconds = 60)
    {
        var output = new StringBuilder();
        var start = new ProcessStartInfo(Path.Combine(folder, "BravaNo"))
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!process.WaitForExit(timeoutSeconds * 1000))
        {
            process.Kill(true);
            Assert.Fail($"The updater did not close by itself within {timeoutSeconds} s:\n{output}");
        }
        string log = Path.Combine(folder, "UpdaterLog.txt");
        Assert.True(File.Exists(log), $"No UpdaterLog.txt; output:\n{output}");
        return File.ReadAllText(log);
    }

    /// <summary>
    /// A running program that .NET names "BranoroLauncher", as a running launcher is named.
    /// </summary>
    public static Process StartRunningLauncher(string folder)
    {
        string file = Path.Combine(folder, "BranoroLauncher");
        File.Copy("/bin/sleep", file);
        return Process.Start(file, "120");
    }
}
