/*
 * Downloads a single object from a public S3 bucket to disk with pause and resume, and lists
 * bucket keys to find the newest version and the patch files. DownloadFile first calls
 * CanDownloadFileWithSize, which loads a saved .pkg state file beside the target or creates one,
 * then checks the key and its ETag on S3 and the free disk space. It then calls
 * StartDownloadFromAws, which requests the remaining byte range and appends it to the partial
 * file. The .pkg JSON is rewritten when a download is created, starts or pauses. It is deleted on
 * completion or when the remote file has changed. PauseDownload cancels the shared token, which
 * ends the running write through the cancellation handler.
 */
using LauncherCommon.LauncherLogger;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace LauncherCommon.LauncherFileDownloader;

/// <summary>
/// Pairs an optional S3 patch object with a PatchingFailureState value.
/// </summary>
public class PatchResult
{
    public S3Object? PatchFile;
    public PatchingFailureState PatchingFailureState;

    public PatchResult(S3Object? patchFile, PatchingFailureState patchingFailureState)
    {
        PatchFile = patchFile;
        PatchingFailureState = patchingFailureState;
    }
}

/// <summary>
/// Package file download manager.
/// </summary>
public class PackageDownloader : INotifyPropertyChanged
{
    /// <summary>
    /// Created for each download in StartDownloadFromAws to drive the speed sampling, and stopped
    /// and disposed in its finally block.
    /// </summary>
    private System.Timers.Timer? timer;
    /// <summary>
    /// Outcome of the last size check or download: OtherFailure, NoDiscSpace, FileCorrupt (also set
    /// on a pause) or Ok.
    /// </summary>
    public DownloadStates downloadState;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Set on validation and download failures, so callers can log or show the reason after a false
    /// result.
    /// </summary>
    public string ErrorMessage = string.Empty;

    /// <summary>
    /// With a path, restores any saved state from path plus ".pkg"; ReadPkgFile yields null when
    /// there is none.
    /// </summary>
    public PackageDownloader(string? pkgPath = null)
    {
        if (pkgPath != null)
        {
            Package = ReadPkgFile(pkgPath);
        }
    }

    private DownloadPackage? _package;
    /// <summary>
    /// The setter raises PropertyChanged, so bound views follow each swap, including the reset to
    /// null after a finished download.
    /// </summary>
    public DownloadPackage? Package
    {
        get => _package;
        set
        {
            _package = value;
            OnPropertyChanged(nameof(Package));
        }
    }

    /// <summary>
    /// Get Latest version of the client from S3 Bucket
    /// </summary>
    /// <param name="bucketName"></param>
    public static async Task<S3Object?> GetLatestVersion(String bucketName, RegionEndpoint endpoint, string prefix)
    {
        LauncherLog.Log("PackageDownloader -> Get latest version: " + bucketName);

        // List of objects from the bucket
#pragma warning disable CA1416
        var credentials = new AnonymousAWSCredentials();
#pragma warning restore CA1416
        using AmazonS3Client client = new(credentials, endpoint);
        // Anonymous credentials sign nothing, so listing only works on a bucket that allows public
        // reads; Prefix limits the results to the given folder.
        ListObjectsV2Request request = new()
        {
            BucketName = bucketName,
            // A response holds at most MaxKeys objects; the rest are read page by page with the
            // continuation token.
            // Related Code which needs to be considered: LauncherCleaner, GameData
            MaxKeys = 1000,
            Prefix = prefix
        };

        S3Object? latestVersion = null;
        try
        {
            LauncherLog.Log($"Connecting to AWS...", true);

            ListObjectsV2Response response;
            // The empty start makes the first eligible key win, because IsVersionHigher returns
            // true for an empty old version.
            string curvers = "";
            do
            {
                response = await client.ListObjectsV2Async(request);

                LauncherLog.Log($"Applications found:", true);

                // A page never holds more than MaxKeys objects, so this never fires; the loop reads
                // every page.
                if (response.S3Objects.Count > request.MaxKeys)
                {
                    LauncherLog.ErrorLog($"WARNING! The number of objects is within the MaxKeys limit of {request.MaxKeys} for the Response. Launcher stops here!");
                }

                // Search though each game config and find the versions in the config name
                foreach (S3Object obj in response.S3Objects)
                {
                    // Skips folder marker keys ending in '/' and any key under the patch folder,
                    // so only the other objects are compared.
                    if (!(obj.Key.EndsWith("/") || obj.Key.Contains(LauncherGlobals.LAUNCHER_PATCH_FOLDERNAME)))
                    {
                        LauncherLog.Log(obj.Key, true);
                        // Test if object is higher than downloaded version
                        if (LauncherUtils.IsVersionHigher(curvers, obj.Key))
                        {
                            // Keeps the running maximum; e.g. keys ending _1.2.0.zip and then
                            // _1.10.0.zip end on the second, because Version compares its
                            // components as numbers.
                            curvers = obj.Key;
                            latestVersion = obj;
                        }
                    }
                }
                // Passes the token to the next request, so the loop moves on page by page until
                // IsTruncated is false.
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated);
        }
        catch (AmazonS3Exception amazonS3Exception)
        {
            LauncherLog.ErrorLog(amazonS3Exception.Message);
            // Any failure, even after some pages were read, yields null rather than a partial
            // result.
            return null;
        }
        catch (Exception exception)
        {
            LauncherLog.ErrorLog(exception.Message);
            return null;
        }

        if (latestVersion != null)
        {
            LauncherLog.Log("Latest Version: " + latestVersion.Key);
        }
        else
        {
            LauncherLog.Log("Latest Version: Null");
        }
        return latestVersion;
    }

    /// <summary>
    /// Downloads the file with a given name to to path from bucketName
    /// </summary>
    /// <param name="keyName"></param>
    /// <param name="path"></param>
    /// <param name="bucketName"></param>
    /// <returns></returns>
    public async Task<bool> DownloadFile(
        string keyName, string path, string bucketName, RegionEndpoint regionEndpoint)
    {
        // Returns 0 when the validation fails or disk space is short; downloadState tells which.
        long packageSize = await CanDownloadFileWithSize(keyName, path, bucketName, regionEndpoint);

        // A zero-byte object also returns 0 here and is treated as a failure.
        if (packageSize == 0) //GetPackageSize failed e.g. because of Errors or NoDiskspace
        {
            return false;
        }
        // Downloads from Package.ByteRange, which validation set; ErrorMessage holds the reason
        // for a false result.
        if (!await StartDownloadFromAws())
        {
            LauncherLog.ErrorLog(ErrorMessage);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Get the size of the file to download from the S3 bucket
    /// </summary>
    /// <param name="keyName"></param>
    /// <param name="path"></param>
    /// <param name="bucketName"></param>
    /// <returns></returns>
    public async Task<long> CanDownloadFileWithSize(
        string keyName, string path, string bucketName, RegionEndpoint regionEndpoint)
    {
        // Any .pkg beside path replaces the current Package; when there is none, a new state is
        // created and written at once so a later session can resume.
        Package = ReadPkgFile(path);

        if (Package == null)
        {
            Package = new DownloadPackage
            {
                PackageName = keyName,
                PackageFilePath = path
            };
            WritePkgFile();
        }

        // Bucket and region are fields, which System.Text.Json skips by default, so they are not
        // in the .pkg and must be set again on every call.
        Package.BucketName = bucketName;
        Package.RegionEndpoint = regionEndpoint;

        // On success this has set PackageSize, ETag and ByteRange.
        if (!await ValidateFileAtAws())
        {
            LauncherLog.ErrorLog(ErrorMessage);
            downloadState = DownloadStates.OtherFailure;
            return 0;
        }
        LauncherLog.Log(" Package Size on AWS " + Tools.GetReadableBytes(Package.PackageSize));

        // The check uses the full package size, even when part of it is already on disk.
        if (!HasEnoughDiskSpace(Package.PackageSize, Package.PackageFilePath))
        {
            downloadState = DownloadStates.NoDiscSpace;
            return 0;
        }

        return Package.PackageSize;
    }

    /// <summary>
    /// Check if have enough diskspaces for the package
    /// </summary>
    /// <param name="requiredSpace"></param>
    /// <param name="path">The file that the package is written to.</param>
    /// <returns></returns>
    private bool HasEnoughDiskSpace(long requiredSpace, string path)
    {
        // Only the drive that holds the package's folder must have the required free space.
        var drive = new DriveInfo(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (drive.AvailableFreeSpace < requiredSpace)
        {
            LauncherLog.Log("Not enough diskspace! At least " +
                Tools.GetReadableBytes(requiredSpace) + " is required!");
            return false;
        }
        return true;
    }

    public async Task<List<S3Object>?> GetPatchFilesInfoFromAws(String keyName, String bucketName, RegionEndpoint regionEndpoint)
    {
        try
        {
#pragma warning disable CA1416
            var credentials = new AnonymousAWSCredentials();
#pragma warning restore CA1416
            using AmazonS3Client client = new(credentials, regionEndpoint);
            ListObjectsV2Request request = new()
            {
                BucketName = bucketName,
                Prefix = keyName
            };

            // A single call, so only the first page of keys is searched (an S3 response holds at
            // most 1,000).
            var result = await client.ListObjectsV2Async(request);

            // Matches the identifier anywhere in the key.
            return result.S3Objects.Where(x => x.Key.Contains(LauncherGlobals.PATCHFILENAME_IDENTIFIER)).ToList();
        }
        catch (Exception e)
        {
            // Recorded for the caller before rethrowing, so the exception still propagates.
            ErrorMessage = e.Message;
            throw;
        }
    }

    /// <summary>
    /// Validate if the file to download is on AWS
    /// </summary>
    /// <returns>true if valid, false otherwise</returns>
    public async Task<bool> ValidateFileAtAws()
    {
        LauncherLog.Log("Validating file at CloudService...");

        try
        {
            if (Package == null)
            {
                // Leaves an empty Package in place and reports the failure through the catch
                // below.
                LauncherLog.ErrorLog("Package is null, instantiating new one");
                Package = new DownloadPackage();
                throw new Exception("Package is null");
            }

#pragma warning disable CA1416
            var credentials = new AnonymousAWSCredentials();
#pragma warning restore CA1416
            using AmazonS3Client client = new(credentials, Package.RegionEndpoint);
            ListObjectsV2Request request = new()
            {
                BucketName = Package.BucketName,
                Prefix = Package.PackageName
            };

            var response = await client.ListObjectsV2Async(request);
            // Takes the first listed key with the prefix; S3 lists keys in ascending order, so the
            // exact name comes before longer keys that start with it.
            S3Object? package = response.S3Objects.Any() ? response.S3Objects.First() : null;

            if (package == null)
            {
                if (Package.State == PackageState.DownloadPaused) //pkg was probably deleted on the AWS platform
                {
                    LauncherLog.ErrorLog("File not found at AWS: " + Package.PackageName);
                    // Removing the stale state makes the next attempt start anew.
                    DeletePkgFile();
                }
                Package.State = PackageState.NotFound;
                return false;
            }

            // The stored ETag is compared only when resuming; a new or non-paused package takes
            // the current remote ETag instead.
            if (Package.State == PackageState.DownloadPaused && Package.ETag != string.Empty)
            {
                if (package.ETag != Package.ETag) //The file on AWS has changed
                {
                    Package.State = PackageState.WrongHashCode;
                    // Without its .pkg the next download starts anew and overwrites the partial file.
                    DeletePkgFile();
                    throw new Exception("File HashCode missmatch! Remove and start new download");
                }
            }
            else
            {
                Package.ETag = package.ETag;
            }

            Package.PackageSize = package.Size;

            // Requests from the first byte not yet on disk to the end; e.g. 40 MB on disk of 100
            // MB starts at byte 40 MB. ByteRange is a field, so it is not in the .pkg and is
            // worked out again on each validation.
            Package.ByteRange.Start = Package.BytesDownloadedLastSession;
            Package.ByteRange.End = Package.PackageSize;
        }
        catch (Exception ex) //AmazonServiceException etc.
        {
            // Catches both S3 errors and the exceptions thrown above for a null package or an ETag
            // mismatch; the reason goes to ErrorMessage.
            ErrorMessage = ex.Message;
            return false;
        }
        LauncherLog.Log("Validation OK!");
        return true;
    }

    /// <summary>
    /// Start downloading the file from AWS S3
    /// </summary>
    /// <param name="append"></param>
    /// <returns></returns>
    private async Task<bool> StartDownloadFromAws(bool append = false)
    {
        LauncherLog.Log("Start Downloading from CloudService...");
        if (Package == null)
        {
            throw new Exception("Package is null");
        }

#pragma warning disable CA1416
        var credentials = new AnonymousAWSCredentials();
#pragma warning restore CA1416
        using AmazonS3Client client = new(credentials, Package.RegionEndpoint);
        GetObjectResponse? objectResponse = null;

        try
        {
            GetObjectRequest request = new()
            {
                BucketName = Package.BucketName,
                Key = Package.PackageName,
                ByteRange = Package.ByteRange
            };

#pragma warning disable CA1416
            objectResponse = await client.GetObjectAsync(request);
#pragma warning restore CA1416
            //Register callback which is fired when the RespStream is copied to output-file
            objectResponse.WriteObjectProgressEvent += Package.DownloadProgressCallback;

            // PauseDownload disposes and clears the source, so each resumed download gets a new
            // one here.
            if (Package.CancelTokenSource == null)
            {
                Package.CancelTokenSource = new CancellationTokenSource();
            }

            // The one-second interval makes each OnDownloadTimerTick sample a per-second byte
            // count.
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += Package.OnDownloadTimerTick;
            timer.Start();
            // Must be running for the 100 ms throttle in DownloadProgressCallback to let updates
            // through before completion.
            Package.ProgressTimer.Start();

            Package.State = PackageState.Downloading;
            // Persists Downloading, so an interrupted process is read back as paused by
            // ReadPkgFile.
            WritePkgFile();

            // A nonzero start means earlier bytes are on disk, so the response is appended instead
            // of overwriting the partial file.
            if (Package.ByteRange.Start > 0)
            {
                append = true;
            }

#pragma warning disable CA1416
            await objectResponse.WriteResponseStreamToFileAsync(Package.PackageFilePath,
                append, Package.CancelTokenSource.Token);
#pragma warning restore CA1416

            // A length mismatch goes to the cancellation handler, ending as FileCorrupt with the
            // .pkg kept.
            if (new FileInfo(Package.PackageFilePath).Length != Package.PackageSize)
            {
                Package.State = PackageState.FileCorrupt;
                throw new OperationCanceledException();
            }
            // On success the state file is removed and Package is cleared, which notifies
            // listeners.
            DeletePkgFile();
            Package.ProgressTimer.Stop();
            Package = null;
        }
        catch (AmazonS3Exception amazonS3Exception)
        {
            downloadState = DownloadStates.OtherFailure;
            LauncherLog.ErrorLog(amazonS3Exception.Message);
            ErrorMessage = amazonS3Exception.Message;
            return false;
        }
        catch (OperationCanceledException)
        {
            // Both a pause (a cancelled token) and a length mismatch end up here, so a pause also
            // reports FileCorrupt.
            downloadState = DownloadStates.FileCorrupt;
            string name = "NULL";
            if (Package != null)
            {
                name = Package.PackageName;
            }

            LauncherLog.Log("StartDownloadFromAWS: OperationCanceled");
            ErrorMessage = "Download Canceled: " + name;
            return false;
        }
        catch (Exception exception)
        {
            downloadState = DownloadStates.OtherFailure;
            LauncherLog.ErrorLog(exception.Message);
            ErrorMessage = exception.Message;
            return false;
        }
        finally
        {
            // Runs on every exit path, so the tick no longer samples after the download ends.
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
            }

            // Close the file.
            objectResponse?.ResponseStream?.Close();
            objectResponse?.Dispose();
        }
        // Reached only when the try block completed without an exception.
        downloadState = DownloadStates.Ok;
        return true;
    }

    /// <summary>
    /// Pause current downloading file
    /// </summary>
    /// <returns></returns>
    public bool PauseDownload()
    {
        // Returns false when no cancellable download is running.
        if (Package != null && Package.CancelTokenSource != null)
        {
            Package.CancelTokenSource.Cancel();
            Package.State = PackageState.DownloadPaused;
            Package.CancelTokenSource.Dispose();
            Package.CancelTokenSource = null;
            // Saved as paused, so the next validation checks the ETag before resuming.
            WritePkgFile();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Write download state to .pkg file
    /// </summary>
    private void WritePkgFile()
    {
        if (Package == null)
        {
            return;
        }
        // The state file sits beside the target; e.g. game.zip is tracked in game.zip.pkg.
        string pkgPath = Package.PackageFilePath + ".pkg";

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Package.PackageFilePath)!);
            // File.Create truncates any earlier state before the JSON is written.
            using var createStream = File.Create(pkgPath);
            JsonSerializerOptions options = new()
            {
                WriteIndented = true
            };
            // By default only public properties are serialized, so fields such as ByteRange,
            // BucketName, RegionEndpoint, CancelTokenSource and ProgressTimer are left out.
            JsonSerializer.Serialize(createStream, Package, options);
        }
        catch (Exception exception)
        {
            // A failed save is only logged; the download goes on without resumable state.
            LauncherLog.ErrorLog(exception.Message);
        }
    }

    /// <summary>
    /// Read download state from growing pkg file
    /// </summary>
    /// <param name="path"></param>
    private DownloadPackage? ReadPkgFile(string path)
    {
        string pkgPath = path + ".pkg";
        // Saved state without its data file cannot be resumed, so it is removed and treated as
        // absent.
        if (File.Exists(pkgPath) && !File.Exists(path))
        {
            File.Delete(pkgPath);
            return null;
        }

        string jsonString;
        try
        {
            jsonString = File.ReadAllText(pkgPath);
        }
        catch //no pkgFile
        {
            // Covers a missing .pkg as well as any read error.
            return null;
        }

        DownloadPackage? pkg = null;
        try
        {
            pkg = JsonSerializer.Deserialize<DownloadPackage>(jsonString);
        }
        catch (JsonException) // truncated or malformed, e.g. by an interrupted write: start anew
        {
            return null;
        }
        if (pkg != null)
        {
            // The byte count already on disk is taken from the data file itself, not from the
            // JSON.
            CheckDownloadedData(pkg);

            // A package saved as Downloading means the earlier session ended mid-transfer, so it
            // is resumed as paused.
            if (pkg.State == PackageState.Downloading)
            {
                pkg.State = PackageState.DownloadPaused;
            }
        }
        return pkg;
    }

    private bool CheckDownloadedData(DownloadPackage pkg)
    {
        // The bytes already present decide where the resumed range starts; e.g. 40 MB of a 100 MB
        // package gives 40 percent.
        FileStream readStream = File.OpenRead(pkg.PackageFilePath);
        pkg.BytesDownloadedLastSession = readStream.Length;
        pkg.PercentDownloaded = (int)((double)pkg.BytesDownloadedLastSession / pkg.PackageSize * 100);

        readStream.Close();
        return true;
    }

    public void DeleteDownloadPackage()
    {
        if (Package != null)
        {
            // Removes only the downloaded data; any .pkg stays.
            File.Delete(Package.PackageFilePath);
        }
    }

    private void DeletePkgFile()
    {
        if (Package != null)
        {
            File.Delete(Package.PackageFilePath + ".pkg");
        }
    }
    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
