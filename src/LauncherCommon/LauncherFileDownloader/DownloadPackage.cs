/*
 * Holds the state of one package download and turns raw byte counts into values a view can show.
 * The S3 write-progress callback records this session's transferred bytes and, at most every 100
 * ms or on completion, sets PercentDownloaded. That setter also raises change notifications for
 * the remaining and speed texts, so all three refresh together. A once-per-second timer tick
 * samples the same byte counter to derive the speed. BytesDownloadedLastSession holds the bytes
 * already on disk from earlier sessions, and both totals add it to this session's count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using Amazon;
using Amazon.S3.Model;
using System.Linq;
using System.ComponentModel;
using System.Threading;

namespace LauncherCommon.LauncherFileDownloader;

/// <summary>
/// Package download manager.<br />
/// </summary>
public class DownloadPackage : INotifyPropertyChanged
{
    private int _percentDownloaded;
    private long _downloadSpeed;
    /// <summary>
    /// Written by the progress callback and read by the timer tick, which System.Timers raises on a
    /// thread-pool thread.
    /// </summary>
    private long _currSessionTransferredBytes;
    private long _lastRead;
    public RegionEndpoint? RegionEndpoint;
    public CancellationTokenSource? CancelTokenSource;
    public event PropertyChangedEventHandler? PropertyChanged;
    public long PackageSize { get; set; }
    public long BytesDownloadedLastSession { get; set; }
    /// <summary>
    /// Sliding window of the last ten per-tick byte counts that the speed is averaged over.
    /// </summary>
    private readonly List<long> _reads = new(10);
    public string PackageName { get; set; } = string.Empty;
    public string PackageFilePath { get; set; } = string.Empty;
    public PackageState State { get; set; } = PackageState.NotDownloaded;
    public ByteRange ByteRange = new(0, 0);
    public string ETag { get; set; } = string.Empty;
    public string BucketName = string.Empty;
    public Stopwatch ProgressTimer = new();

    public int PercentDownloaded
    {
        get => _percentDownloaded;
        set
        {
            _percentDownloaded = value;
            OnPropertyChanged(nameof(PercentDownloaded));
            OnPropertyChanged(nameof(RemainingDownload));
            OnPropertyChanged(nameof(DownloadSpeed));
        }
    }

    public string RemainingDownload
    {
        get
        {
            // Example: a 100 MB package with 40 MB from earlier sessions and 10 MB now leaves 50
            // MB.
            long remainingBytes = PackageSize - (BytesDownloadedLastSession + _currSessionTransferredBytes);
            return $"{Tools.GetReadableBytes(remainingBytes)} remaining";
        }
    }

    public string DownloadSpeed => $"{Tools.GetReadableBytes(_downloadSpeed)}/s";

    /// <summary>
    /// Calculates the current transfer speed
    /// </summary>
    /// <param name="source"></param>
    /// <param name="e"></param>
    public void OnDownloadTimerTick(Object? source, ElapsedEventArgs e)
    {
        // With a one-second tick this difference is bytes per second; e.g. a window of {2 MB, 4
        // MB} averages to 3 MB/s.
        long read = _currSessionTransferredBytes - _lastRead;
        _lastRead = _currSessionTransferredBytes;

        if (_reads.Count >= 10)
            _reads.RemoveAt(0);

        _reads.Add(read);
        _downloadSpeed = (long)_reads.Average();
    }

    /// <summary>
    /// Callback method to get the progress of the file download
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void DownloadProgressCallback(object? sender, WriteObjectProgressArgs e)
    {
        _currSessionTransferredBytes = e.TransferredBytes;
        long totalBytesTransferred = BytesDownloadedLastSession + e.TransferredBytes;
        // ProgressTimer must already be running, or ElapsedMilliseconds stays 0 and only the final
        // update at full size fires.
        if (totalBytesTransferred == PackageSize || ProgressTimer.ElapsedMilliseconds > 100)
        {
            // Example: 40 MB earlier plus 10 MB now of a 100 MB package gives 50.
            PercentDownloaded = (int)((double)totalBytesTransferred / PackageSize * 100);
            ProgressTimer.Restart();
        }
    }
    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
