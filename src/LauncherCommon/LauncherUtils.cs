/*
 * Reads the file versions of the updater and launcher executables into LauncherGlobals. It parses
 * version numbers out of file and patch names and compares them, as GetLatestVersion does when it
 * keeps the highest key. Unparsable names become 0.0.0, so they rank lowest instead of throwing.
 * It also provides a binary-search insert that keeps an ObservableCollection ordered.
 */
using LauncherCommon.LauncherLogger;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.IO;

namespace LauncherCommon;

/// <summary>
/// Utilities to verify latest launcher versions.
/// </summary>
public static class LauncherUtils
{
    /// <summary>
    /// Get Launcher Version.
    /// Reads the file versions of the updater and launcher executables.
    /// </summary>
    /// <param name="UpdaterPath">Path to the updater exe.</param>
    /// <param name="LauncherPath">Path to the launcher exe.</param>
    public static void GetLauncherVersions(string UpdaterPath, string LauncherPath)
    {
        LauncherLog.Log($"Get Launcher Versions:");

        if (File.Exists(UpdaterPath))
        {
            try
            {
                FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(UpdaterPath);
                if (fileInfo.FileVersion != null)
                {
                    // If the file is missing or its version string is unreadable, the earlier
                    // value stays, which is 0.0.0 until it is first set; parse errors are caught
                    // below.
                    LauncherGlobals.UPDATER_VERSION = new Version(fileInfo.FileVersion);
                }
            }
            catch (Exception exception)
            {
                LauncherLog.ErrorLog(exception.Message);
            }
        }
        else
        {
            LauncherLog.Log($"Updater is not present @: {UpdaterPath}");
        }

        if (File.Exists(LauncherPath))
        {
            try
            {
                FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(LauncherPath);
                if (fileInfo.FileVersion != null)
                {
                    LauncherGlobals.LAUNCHER_VERSION = new Version(fileInfo.FileVersion);
                }
            }
            catch (Exception exception)
            {
                LauncherLog.ErrorLog(exception.Message);
            }
        }
        else
        {
            LauncherLog.Log($"Launcher is not present @: {LauncherPath}");
        }

        LauncherLog.Log($"Current launcher versions is:");
        LauncherLog.Log($"Updater: {LauncherGlobals.UPDATER_VERSION}", true);
        LauncherLog.Log($"Launcher: {LauncherGlobals.LAUNCHER_VERSION}", true);
    }

    /// <summary>
    /// Version Comparer
    /// </summary>
    /// <param name="oldVersion">Current version</param>
    /// <param name="newVersion">Downloaded version</param>
    /// <returns></returns>
    public static bool IsVersionHigher(string oldVersion, string newVersion)
    {
        // Test if new version is defined
        if (newVersion == string.Empty || oldVersion == newVersion)
        {
            // Identical names never count as higher.
            return false;
        }

        // Test if current version is defined
        if (oldVersion == string.Empty)
        {
            return true;
        }

        // Get downloaded version
        Version? newvers = GetVersionFromString(newVersion);
        if (newvers == null)
        {
            return false;
        }

        // Get current version
        Version? curvers = GetVersionFromString(oldVersion);
        if (curvers == null)
        {
            return true;
        }

        // Compare Versions
        if (curvers.CompareTo(newvers) < 0)
        {
            return true;
        }

        return false;
    }



    public static Version GetVersionFromString(string str, string s, string e)
    {
        str = Path.GetFileName(str);
        Version version;
        // The version text starts one character after where s begins and ends before the next e;
        // e.g. "Tool_3.4.1.zip" with "_" and ".zip" gives 3.4.1.
        int f = str.IndexOf(s, StringComparison.OrdinalIgnoreCase) + 1;
        int t = str.IndexOf(e, f, StringComparison.OrdinalIgnoreCase);

        // f is 0 only when s is not in the name.
        if (f == 0 || t == -1)
        {
            // Missing markers yield 0.0.0 instead of an error.
            return new Version("0.0.0");
        }
        try
        {
            LauncherLog.Log("GetVersionFromString: " + str + "\nParse: " + str[f..t], false);
            version = new Version(str[f..t]);
        }
        catch (Exception ex)
        {
            LauncherLog.ErrorLog("Faulty version format: " + ex.Message);
            return new Version("0.0.0");
        }

        return version;
    }



    // Get launcher version from a string
    public static Version? GetVersionFromString(string str)
    {
        str = Path.GetFileName(str);
        Version version;
        int f = str.IndexOf('_', StringComparison.OrdinalIgnoreCase) + 1;
        // Example: "Game_2.1.0-win.zip" gives 2.1.0, taken from between '_' and '-';
        // "Game_2.1.0.zip" has no '-', so the end falls back to ".zip".
        int t = str.IndexOf("-", f, StringComparison.OrdinalIgnoreCase);
        if (t == -1)
        {
            t = str.IndexOf(".zip", f, StringComparison.OrdinalIgnoreCase);
        }

        if (f == 0 || t == -1)
            return new Version("0.0.0");

        var vers = str[f..t];
        // Version needs at least major.minor, so text without a dot maps to 0.0.0 instead of
        // throwing.
        if (!vers.Contains("."))
            return new Version("0.0.0");

        try
        {
            LauncherLog.Log("GetVersionFromString: " + str + "\nParse: " + vers, false);
            version = new Version(vers);
        }
        catch (Exception ex)
        {
            LauncherLog.ErrorLog("Faulty version format: " + ex.Message);
            return new Version("0.0.0");
        }

        return version;
    }

    // Get launcher version from a patch string
    public static Version[] GetPatchVersionFromString(string str)
    {
        // Example: patch_1.0.0_1.1.0.txt loses its extension and splits into three parts, giving
        // 1.0.0 and 1.1.0.
        str = Path.GetFileNameWithoutExtension(str);
        string[] split = str.Split('_');
        // Any other shape returns two zero versions; dotted parts that are still not numeric throw
        // from Version.
        if (split.Length != 3 || !split[1].Contains(".") || !split[2].Contains("."))
        {
            return new Version[] { new Version(0, 0, 0), new Version(0, 0, 0) };
        }

        Version oldVersion = new(split[1]);
        Version newVersion = new(split[2]);

        return new Version[] { oldVersion, newVersion };
    }

    public static int InsertInPlace<TItem>(
    this ObservableCollection<TItem> collection,
    TItem itemToAdd,
    IComparer<TItem> comparer)
    {
        // Copies to a List and searches with the identity key getter, so items are compared
        // directly.
        var index = collection
            .ToList()
            .BinarySearch(itemToAdd, comparer, x => x);

        // Example with ascending int comparer and [5, 3, 1]: inserting 4 probes 3, then 5, returns
        // 1, giving [5, 4, 3, 1].
        collection.Insert(index, itemToAdd);

        return index;
    }

    public static int BinarySearch<TItem, TKey>(
        this IList<TItem> collection,
        TKey keyToFind,
        IComparer<TKey> comparer,
        Func<TItem, TKey> keyGetter)
    {
        if (collection == null)
        {
            throw new ArgumentNullException(nameof(collection));
        }

        int lowerBound = 0;
        int upperBound = collection.Count - 1;

        while (lowerBound <= upperBound)
        {
            // This form of the midpoint cannot overflow int the way lowerBound + upperBound can.
            int currentIndex = lowerBound + (upperBound - lowerBound) / 2;
            TKey currentKey = keyGetter(collection[currentIndex]);
            int comparisonResult = comparer.Compare(keyToFind, currentKey);

            if (comparisonResult == 0)
            {
                return currentIndex;
            }
            else if (comparisonResult > 0)
            {
                // A larger key moves the search left, so the collection is expected in descending
                // comparer order.
                upperBound = currentIndex - 1;
            }
            else
            {
                lowerBound = currentIndex + 1;
            }
        }

        // When no equal item exists, lowerBound is the slot that keeps that order.
        return lowerBound;
    }
}
