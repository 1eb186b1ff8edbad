/*
 * Tests the version helpers in LauncherUtils and the InsertInPlace collection extension. Versions
 * come from package names, and unreadable names give 0.0.0. Versions compare by number, not by
 * text.
 */
using System.Collections.ObjectModel;
using LauncherCommon;

namespace BravaNo.Tests;

public class LauncherUtilsTests
{
    [Fact]
    public void VersionIsHigherByNumberNotText()
    {
        // An empty installed name counts as lower than any package, and equal names are not
        // higher.
        Assert.True(LauncherUtils.IsVersionHigher("", "a_1.0.0.zip"));
        Assert.False(LauncherUtils.IsVersionHigher("a_1.0.0.zip", "a_1.0.0.zip"));
        Assert.False(LauncherUtils.IsVersionHigher("a_1.0.0.zip", ""));
        // Compared as text, "1.9" would sort above "1.10"; by number, minor 10 beats minor 9.
        Assert.True(LauncherUtils.IsVersionHigher("a_1.9.0.zip", "a_1.10.0.zip"));
        Assert.False(LauncherUtils.IsVersionHigher("a_1.10.0.zip", "a_1.9.0.zip"));
    }

    [Fact]
    public void VersionFromPackageName()
    {
        Assert.Equal(new Version(1, 2, 3), LauncherUtils.GetVersionFromString("dir/BranoroLauncher-linux_1.2.3.zip"));
        // The "-beta" suffix after the version is dropped, so this still reads as 1.2.3.
        Assert.Equal(new Version(1, 2, 3), LauncherUtils.GetVersionFromString("BranoroLauncher_1.2.3-beta.zip"));
        // The rules need "_" before the version; with only a hyphen, the name yields 0.0.0, as do
        // a single number and letters.
        Assert.Equal(new Version(0, 0, 0), LauncherUtils.GetVersionFromString("BranoroLauncher-1.2.3.zip"));
        Assert.Equal(new Version(0, 0, 0), LauncherUtils.GetVersionFromString("BranoroLauncher_12.zip"));
        Assert.Equal(new Version(0, 0, 0), LauncherUtils.GetVersionFromString("BranoroLauncher_a.b.zip"));
    }

    [Fact]
    public void VersionBetweenMarkers()
    {
        Assert.Equal(new Version(1, 2, 3), LauncherUtils.GetVersionFromString("dir/BravaNo-linux_1.2.3.zip", "_", ".zip"));
        // A name missing either marker, here the "_" or the ".zip" ending, yields 0.0.0 rather
        // than throwing.
        Assert.Equal(new Version(0, 0, 0), LauncherUtils.GetVersionFromString("1.2.3.zip", "_", ".zip"));
        Assert.Equal(new Version(0, 0, 0), LauncherUtils.GetVersionFromString("BravaNo_1.2.3.tar", "_", ".zip"));
        Assert.Equal(new Version(0, 0, 0), LauncherUtils.GetVersionFromString("BravaNo_a.b.zip", "_", ".zip"));
    }

    [Fact]
    public void PatchVersionsFromName()
    {
        // A patch name holds the source version and then the target version, in that order.
        Assert.Equal(new[] { new Version(1, 0, 0), new Version(1, 1, 0) }, LauncherUtils.GetPatchVersionFromString("dir/patch_1.0.0_1.1.0.zip"));
        // With one version or bare numbers, both results fall back to 0.0.0.
        Assert.Equal(new[] { new Version(0, 0, 0), new Version(0, 0, 0) }, LauncherUtils.GetPatchVersionFromString("patch_1.1.0.zip"));
        Assert.Equal(new[] { new Version(0, 0, 0), new Version(0, 0, 0) }, LauncherUtils.GetPatchVersionFromString("patch_1_2.zip"));
    }

    [Fact]
    public void InsertInPlaceKeepsDescendingOrder()
    {
        var versions = new ObservableCollection<int> { 9, 5, 1 };

        // Trace from {9, 5, 1}: 7 lands at index 1, 10 at index 0, and 0 at the end, giving {10,
        // 9, 7, 5, 1, 0}.
        Assert.Equal(1, versions.InsertInPlace(7, Comparer<int>.Default));
        versions.InsertInPlace(10, Comparer<int>.Default);
        versions.InsertInPlace(0, Comparer<int>.Default);

        Assert.Equal(new[] { 10, 9, 7, 5, 1, 0 }, versions);
    }
}
