/*
 * Runs the updater's single pass. The constructor starts an async run that finds the newest
 * launcher package in an S3 bucket and, if the installed version is older, downloads and unpacks
 * it. It then starts the launcher and asks the window to close. Progress reaches the UI through
 * the State, StateText, CountDownText and Downloader properties. When a package lookup or download
 * fails, CheckConnections counts down and re-tests internet and bucket access up to three times
 * before the run gives up. ShutDown stores the exit code and raises CloseUpdater so the window can
 * close itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Avalonia.Data;
using LauncherCommon;
using LauncherCommon.LauncherFileDownloader;
using LauncherCommon.LauncherLogger;
using ReactiveUI;

namespace BravaNo.ViewModels
{
    public class MainWindowViewModel : ViewModelBase, ILauncherUpdater
    {
        private bool _isCheckingForUpdates;
        private UpdateState _state;
        private readonly string _launcherPath;
        private readonly string _updaterPath;
        private readonly string _downloadPath;
        private PackageDownloader _downloader;
        /// <summary>
        /// Resolved once from the configured region name and shared by every bucket lookup,
        /// download and bucket check.
        /// </summary>
        private readonly RegionEndpoint _regionEndpoint = RegionEndpoint.GetBySystemName(LauncherGlobals.LAUNCHER_REGION_ENDPOINT);
        /// <summary>
        /// Number of rounds CheckConnections makes before giving up; each round opens with a
        /// 5-second countdown, so three failing rounds wait at least 15 seconds.
        /// </summary>
        private int _updateRetries = 3;

        public string CountDownText { get => _countDownText; set => this.RaiseAndSetIfChanged(ref _countDownText, value); }

        public string CountDownStateText
        {
            get
            {
                switch (_countDownState)
                {
                    case CountDownStates.Retry:
                        return "Retrying in ";
                    case CountDownStates.ShutDown:
                        return "Shutting down in ";
                    default:
                        return "";
                }

            }
        }

        public string UpdaterVersion
        {
            get
            {
                return LauncherGlobals.UPDATER_VERSION.ToString();
            }
        }

        /// <summary>
        /// A new PackageDownloader is assigned on every download attempt; raising the change lets
        /// bindings follow the current instance.
        /// </summary>
        public PackageDownloader Downloader { get => _downloader; set
            {
                this.RaiseAndSetIfChanged(ref _downloader, value);
            }
        }

        public enum CountDownStates
        {
            ShutDown,
            Retry,
        }

        /// <summary>
        /// The member names matter elsewhere: StateConverter compares the state's text with
        /// "LatestVersionInstalled".
        /// </summary>
        public enum UpdateState : ushort
        {
            CheckingForUpdates,
            Downloading,
            NotEnoughSpaceForDownload,
            InternetConnectivityIssue,
            DownloadFailed,
            Updating,
            InstallFailed,
            Error101,
            LatestVersionInstalled,
            LauncherIsRunning,
            Launch,
            TryingToReconnect,
        }

        private string _countDownText = "";
        private CountDownStates _countDownState = CountDownStates.Retry;

        public MainWindowViewModel()
        {
            // Update files and the launcher are located relative to the updater executable: the
            // launcherUpdate file sits beside it and the launcher sits in a Launcher subfolder.
            _updaterPath = Environment.ProcessPath!;
            _downloadPath = Path.Combine(Path.GetDirectoryName(_updaterPath)!, "launcherUpdate");
            _launcherPath = Path.Combine(Path.GetDirectoryName(_updaterPath)!, "Launcher", LauncherGlobals.LAUNCHER_EXE);

            LauncherUtils.GetLauncherVersions(_updaterPath, _launcherPath);

            // Not awaited, so construction returns at once; the continuation runs only if
            // UpdateLauncher throws, and then logs the exception and exits with code 1.
            UpdateLauncher().ContinueWith(t =>
            {
                LauncherLog.ErrorLog("Update failed: " + t.Exception);
                ShutDown(1);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        public bool IsCheckingForUpdates
        {
            get => _isCheckingForUpdates;
            set => this.RaiseAndSetIfChanged(ref _isCheckingForUpdates, value);
        }

        /// <summary>
        /// StateText is derived from _state, so it is announced here too; without that the status
        /// text would lag behind the state.
        /// </summary>
        public UpdateState State
        {
            get => _state;
            set
            {
                this.RaiseAndSetIfChanged(ref _state, value);
                this.RaisePropertyChanged(nameof(StateText));
            }

        }

        /// <summary>
        /// Launch has no case here and, like any unlisted value, yields an empty string.
        /// </summary>
        public string StateText
        {
            get
            {
                switch (_state)
                {
                    case UpdateState.CheckingForUpdates:
                        return "Checking for Updates..";
                    case UpdateState.Downloading:
                        return "Downloading Updates...";
                    case UpdateState.Updating:
                        return "Updating...";
                    case UpdateState.LauncherIsRunning:
                        return "Closing down Launcher...";
                    case UpdateState.LatestVersionInstalled:
                        return "Launcher is up to date!\n\n -- Have a nice day! --";
                    case UpdateState.DownloadFailed:
                        return "Failed to download update!";
                    case UpdateState.InstallFailed:
                        return "Failed to install update!";
                    case UpdateState.Error101:
                        return "Could not start Launcher!";
                    case UpdateState.NotEnoughSpaceForDownload:
                        return "Not Enough Space to Download! ";
                    case UpdateState.InternetConnectivityIssue:
                        return "Internet Connectivity Issues! ";
                    case UpdateState.TryingToReconnect:
                        return "Trying to Reconnect!";
                }
                return "";
            }

        }


        /// <summary>
        /// Order matters: a running launcher is closed only after the download succeeds, and before
        /// unpacking overwrites its files, so those files are not in use.
        /// </summary>
        private async Task UpdateLauncher()
        {
            var latestVersion = await PackageDownloader.GetLatestVersion(LauncherGlobals.LAUNCHER_BUCKETNAME, _regionEndpoint, LauncherGlobals.LAUNCHER_PREFIX);
            LauncherLog.Initialize("UpdaterLog.txt",true);
            LauncherLog.Log("Starting updater");

            // A null result means no package was found. Each failed lookup costs one
            // CheckConnections pass; a failed pass ends the run with DownloadFailed and a 5-second
            // shutdown countdown. While the passes succeed, the lookup repeats with no upper
            // limit.
            while (latestVersion == null)
            {
                if (!await CheckConnections())
                {
                    LauncherLog.ErrorLog("Could not find ANY version of the launcher!");
                    LauncherLog.Log("Download Failed!");
                    State = UpdateState.DownloadFailed;
                    await ShutdownIn(5);
                    return;
                }
                latestVersion = await PackageDownloader.GetLatestVersion(LauncherGlobals.LAUNCHER_BUCKETNAME, _regionEndpoint, LauncherGlobals.LAUNCHER_PREFIX);
            }

            LauncherLog.Log($"Get version from string: {latestVersion.Key}");
            // The package key is parsed into a Version, and a download happens only when the known
            // launcher version is lower, e.g. 1.2.0 against 1.3.0 gives CompareTo < 0.
            Version latestVersionNumber = LauncherUtils.GetVersionFromString(latestVersion.Key); 

            if (LauncherGlobals.LAUNCHER_VERSION.CompareTo(latestVersionNumber) < 0)
            {
                bool downloadStatus = await DownloadLauncher(latestVersion.Key);
                // A failed download is retried until it succeeds. A full disk, recognised through
                // the State that DownloadLauncher set, stops the run at once; a failed
                // CheckConnections pass also ends it.
                while (!downloadStatus)
                {
                    if (State == UpdateState.NotEnoughSpaceForDownload)
                    {
                        LauncherLog.Log("Download Failed! Not Enough Disc Space");
                        await ShutdownIn(5);
                        return;
                    }
                    if (!await CheckConnections())
                    {
                        State = UpdateState.DownloadFailed;
                        LauncherLog.Log("Download Failed!");
                        await ShutdownIn(5);
                        return;
                    }
                    downloadStatus = await DownloadLauncher(latestVersion.Key);
                }
                // Runs on a worker thread because each running launcher process may be waited on
                // for up to 10 seconds.
                await Task.Run(() => { IsLauncherRunning(true); });
                bool installStatus = await Install();
                if (!installStatus)
                {
                    LauncherLog.Log("Install Failed!");
                    State = UpdateState.InstallFailed;
                    return;
                }
            }
            LauncherLog.Log("Latest Version Installed!");
            State = UpdateState.LatestVersionInstalled;
            // Starts the launcher only when none is running, e.g. after it was closed for the
            // install or was never open.
            if (!IsLauncherRunning(false))
            {
                await StartLauncher();
            }
            // Keeps the up-to-date message on screen for 2 seconds before requesting exit code 0.
            await Task.Delay(2000);
            ShutDown(0);
        }

        /// <summary>
        /// Shows "Shutting down in N..." once a second and then requests a close with exit code 0;
        /// callers set State first, so the reason stays visible during the countdown.
        /// </summary>
        private async Task ShutdownIn(int sec)
        {
            _countDownState = CountDownStates.ShutDown;
            await CountDownXSec(sec);
            ShutDown(0);
        }

        private async Task RetryIn(int sec)
        {
            _countDownState = CountDownStates.Retry;
            await CountDownXSec(sec);
        }

        /// <summary>
        /// Takes about sec seconds: with sec = 3 in Retry mode it shows "Retrying in 3...",
        /// "Retrying in 2..." and "Retrying in 1..." one second apart, then clears the text.
        /// </summary>
        private async Task CountDownXSec(int sec)
        {
            for (int i = 0; i < sec; i++)
            {
                CountDownText = CountDownStateText + (sec - i) + "...";
                await Task.Delay(1000);
            }
            CountDownText = String.Empty;
        }

        /// <summary>
        /// The returned flag comes from DownloadFile; downloadState only refines State, so the
        /// caller can tell a full disk from other failures.
        /// </summary>
        private async Task<bool> DownloadLauncher(string? packageName)
        {
            State = UpdateState.Downloading;
            Downloader = new PackageDownloader(_downloadPath);
            bool downloadStatus = await Downloader.DownloadFile(packageName, _downloadPath, LauncherGlobals.LAUNCHER_BUCKETNAME, _regionEndpoint);
           
            switch(Downloader.downloadState)
            {
                case DownloadStates.NoDiscSpace:
                    State = UpdateState.NotEnoughSpaceForDownload;
                    break;
                case DownloadStates.FileCorrupt:
                case DownloadStates.OtherFailure:
                    State = UpdateState.DownloadFailed;
                    // A corrupt or failed download becomes InternetConnectivityIssue when this
                    // single, unretried internet check also fails.
                    if (!await CheckInternetConnection())
                    {
                        State = UpdateState.InternetConnectivityIssue;
                    }
                    break;

            }
            return downloadStatus;
        }

        /// <summary>
        /// Returns true as soon as one round finds both internet and bucket access, and bucket
        /// access is tested only when internet is up. E.g. internet down in round one, then
        /// internet and bucket up in round two: true after about 10 seconds plus check time.
        /// </summary>
        private async Task<bool> CheckConnections()
        {
            State = UpdateState.TryingToReconnect;
            int tries = 0;
            bool hasInternet = false;
            bool hasAWSConnection = false;
            while (!(hasInternet && hasAWSConnection) && tries < _updateRetries)
            {
                await RetryIn(5);
                hasInternet = await CheckInternetConnection();
                if (hasInternet)
                {
                    hasAWSConnection = await CheckAwsConnection();
                }
                tries++;
            }
            return hasInternet && hasAWSConnection;
        }

        /// <summary>
        /// Lists the launcher bucket with anonymous credentials. Any response counts as reachable;
        /// any exception is logged and counts as unreachable.
        /// </summary>
        private async Task<bool> CheckAwsConnection()
        {
            try
            {
                using AmazonS3Client client = new AmazonS3Client(new AnonymousAWSCredentials(), _regionEndpoint);
                ListObjectsV2Request request = new ListObjectsV2Request()
                {
                    BucketName = LauncherGlobals.LAUNCHER_BUCKETNAME,
                };

                var result = await client.ListObjectsV2Async(request);
                if (result != null)
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                LauncherLog.ErrorLog(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Tries pings first and falls back to HTTPS requests, which can still succeed where ping
        /// replies are not returned. The first success returns true.
        /// </summary>
        private async Task<bool> CheckInternetConnection()
        {
            bool result = false;
            try
            {
                using Ping myPing = new Ping();
                String host = "google.com";
                String host2 = "partner-game.example";
                byte[] buffer = new byte[32];
                int timeout = 1000;
                PingOptions pingOptions = new PingOptions();
                // Both hosts are pinged with a 1-second timeout, and a Success reply from either
                // is enough. An exception from either ping discards both results and moves on to
                // the HTTP checks.
                PingReply googleReply = await myPing.SendPingAsync(host, timeout, buffer, pingOptions);
                PingReply secondReply = await myPing.SendPingAsync(host2, timeout, buffer, pingOptions);
                result =  googleReply.Status == IPStatus.Success || secondReply.Status == IPStatus.Success;
            }
            catch (Exception e)
            {
                LauncherLog.ErrorLog(e.Message);
                result = false;
            }

            if (result)
            {
                return result;
            }

            // One HttpClient serves both requests; a success status from the first host returns at
            // once, otherwise the second host decides the result.
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    HttpResponseMessage googleReply = await client.GetAsync("https://www.google.com");
                    result = googleReply.IsSuccessStatusCode;
                }
                catch (Exception e)
                {
                    LauncherLog.ErrorLog(e.ToString());
                    result = false;
                }
                if (result)
                {
                    return result;
                }

                try
                {
                    HttpResponseMessage secondReply = await client.GetAsync("https://www.partner-game.example");
                    result = secondReply.IsSuccessStatusCode;
                }
                catch (Exception e)
                {
                    LauncherLog.ErrorLog(e.ToString());
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// With Terminate false, it only reports whether a process named after the launcher file
        /// (without its extension) exists. With Terminate true, it asks each such process to close
        /// its main window, kills any still running after 10 seconds, and returns false.
        /// </summary>
        private bool IsLauncherRunning(bool Terminate = false)
        {
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_launcherPath));

            if (processes.Length > 0)
            {
                if (Terminate)
                {
                    foreach (var p in processes)
                    {
                        p.CloseMainWindow();
                        State = UpdateState.LauncherIsRunning;
                        if (!p.WaitForExit(10000))
                        {
                            p.Kill();
                        }
                    }
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unpacks the downloaded archive over the launcher folder, overwriting existing files, and
        /// then deletes the archive. Runs on a worker thread and logs any exception, turning it
        /// into false.
        /// </summary>
        private async Task<bool> Install()
        {
            return await Task.Run(() =>
            {
                try
                {
                    var extractPath = Path.GetDirectoryName(_launcherPath);
                    if (extractPath != null)
                    {
                        ZipFile.ExtractToDirectory(_downloadPath, extractPath, true);
                        File.Delete(_downloadPath);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    LauncherLog.ErrorLog("Unzip file failed: " + e);
                    return false;
                }
            });
            
        }

        /// <summary>
        /// A missing launcher file becomes an exception, so it takes the same path as a failed
        /// start: State becomes Error101 and the exit code is 1.
        /// </summary>
        private async Task StartLauncher()
        {
            LauncherLog.Log("Starting Launcher...");
            await Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(_launcherPath))
                    {
                        throw new Exception("Path To Launcher does not Exist!");
                    }
                    Process.Start(_launcherPath);
                }
                catch(Exception e)
                {
                    LauncherLog.ErrorLog("Could not execute Launcher: " + e.Message);
                    this.State = UpdateState.Error101;
                    ShutDown(1);
                }
            });
        }

        /// <summary>
        /// CloseUpdater stays null until MainWindow hooks it; before that, only the exit code is
        /// recorded.
        /// </summary>
        private void ShutDown(int exitCode)
        {
            LauncherLog.Log("Shuting Down - ExitCode: " + exitCode);
            Environment.ExitCode = exitCode;
            CloseUpdater?.Invoke();
        }

        /// <summary>
        /// Set by MainWindow when this object becomes its DataContext; it may be invoked from
        /// worker threads.
        /// </summary>
        public Action? CloseUpdater { get; set; }
    }
}
