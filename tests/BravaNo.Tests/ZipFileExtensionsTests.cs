/*
 * Tests the ExtractToDirectory overload that reports progress. It checks one report per entry with
 * running counts, refusal to overwrite unless asked, and refusal of entries that resolve outside
 * the target. Archive builds an in-memory zip in which each entry holds one byte, the first
 * character of its name.
 */
using System.IO.Compression;
using LauncherCommon;

namespace BravaNo.Tests;

public class ZipFileExtensionsTests
{
    private sealed class Reports : IProgress<ZipProgress>
    {
        public readonly List<ZipProgress> All = new();

        public void Report(ZipProgress value) => All.Add(value);
    }

    private static ZipArchive Archive(params string[] names) =>
        new(new MemoryStream(Stand.Zip(names.Select(name => (name, new byte[] { (byte)name[0] })).ToArray())));

    [Fact]
    public void ExtractReportsEveryEntryAndOverwritesOnlyWhenAsked()
    {
        using var archive = Archive("a.txt", "sub/b.txt");
        string target = Directory.CreateTempSubdirectory("bravano-zip-").FullName;
        var reports = new Reports();

        archive.ExtractToDirectory(target, reports);

        // Total stays 2 while Processed counts 1 then 2, with each entry's name as CurrentItem.
        Assert.Equal(new[] { (2, 1, "a.txt"), (2, 2, "sub/b.txt") }, reports.All.Select(r => (r.Total, r.Processed, r.CurrentItem)));
        // The content is "s", the first character of "sub/b.txt".
        Assert.Equal("s", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        // The files now exist, so a second extraction without overwrite throws IOException.
        Assert.Throws<IOException>(() => archive.ExtractToDirectory(target, reports));
        archive.ExtractToDirectory(target, reports, overwrite: true);
        Directory.Delete(target, true);
    }

    [Fact]
    public void EntryOutsideTheFolderIsRefused()
    {
        string root = Directory.CreateTempSubdirectory("bravano-zip-").FullName;
        foreach (string name in new[] { "../outside.txt", "../dest2/sibling.txt" })
        {
            using var archive = Archive(name);

            // "../dest2/sibling.txt" resolves to a folder whose path begins with the text "dest".
            // The test therefore covers a path that shares the target's leading characters.
            Assert.Throws<IOException>(() => archive.ExtractToDirectory(Path.Combine(root, "dest"), new Reports()));
        }
        // Neither refused archive left a file anywhere under root.
        Assert.Empty(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
        Directory.Delete(root, true);
    }
}
