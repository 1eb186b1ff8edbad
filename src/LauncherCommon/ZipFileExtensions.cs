using System;
using System.IO;
using System.IO.Compression;

namespace LauncherCommon;

public class ZipProgress
{
    public ZipProgress(int total, int processed, string currentItem)
    {
        Total = total;
        Processed = processed;
        CurrentItem = currentItem;
    }

    public int Total { get; }
    public int Processed { get; }
    public string CurrentItem { get; }
}

public static class ZipFileExtensions
{
    /// <summary>
    /// Defaults to no overwrite, so an existing file makes ExtractToFile throw.
    /// </summary>
    public static void ExtractToDirectory(this ZipArchive source, string destinationDirectoryName, IProgress<ZipProgress> progress)
    {
        source.ExtractToDirectory(destinationDirectoryName, progress, overwrite: false);
    }

    public static void ExtractToDirectory(this ZipArchive source, string destinationDirectoryName, IProgress<ZipProgress> progress, bool overwrite)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (destinationDirectoryName == null)
        {
            throw new ArgumentNullException(nameof(destinationDirectoryName));
        }

        // CreateDirectory also returns an existing folder. The trailing separator stops the prefix
        // check below from accepting a sibling such as "dest2" for "dest".
        string destinationDirectoryFullPath = Directory.CreateDirectory(destinationDirectoryName).FullName;
        if (!destinationDirectoryFullPath.EndsWith(Path.DirectorySeparatorChar))
        {
            destinationDirectoryFullPath += Path.DirectorySeparatorChar;
        }
        int processed = 0;

        foreach (ZipArchiveEntry entry in source.Entries)
        {
            processed++;

            // GetFullPath resolves "..", so an entry like "../x" ends up outside the target and is
            // rejected before anything is written.
            string fileDestinationPath = Path.GetFullPath(Path.Combine(destinationDirectoryFullPath, entry.FullName));
            if (!fileDestinationPath.StartsWith(destinationDirectoryFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("File is extracting to outside of the folder specified.");
            }

            // Progress is reported before the entry is written. Total counts every entry,
            // directory entries included.
            ZipProgress zipProgress = new(source.Entries.Count, processed, entry.FullName);
            progress.Report(zipProgress);

            // Directories are stored as entries that have no filename, but just directories.
            bool isDirectory = Path.GetFileName(fileDestinationPath).Length == 0;

            if (isDirectory)
            {
                // Check if the folder entery has any data, then it can't be a directory
                if (entry.Length != 0)
                {
                    throw new IOException("Directory entry with data.");
                }

                Directory.CreateDirectory(fileDestinationPath);
            }
            else
            {
                // Ensure directory is created in advance, in case of directory is compressed without any entry.
                // This is to ensure directory is created, and any Exception generated is propagated to consumer rather than logged and ignored.
                // Without callers knowing, the unzip operation is left undone.
                Directory.CreateDirectory(Path.GetDirectoryName(fileDestinationPath)!);
                entry.ExtractToFile(fileDestinationPath, overwrite);
            }
        }
    }
}
