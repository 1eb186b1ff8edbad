/*
 * Holds the constants for the S3 bucket layout, the executable names, the SSO callback scheme and
 * patch naming, plus a few mutable process-wide values. The bucket prefixes are built by
 * concatenation; e.g. LAUNCHER_DATA_PREFIX is the base folder followed by "Data/". The version
 * fields stay 0.0.0 until LauncherUtils.GetLauncherVersions reads the executables. The encryption
 * flag is true until UseEncryption changes it.
 */
using System;

namespace LauncherCommon;

/// <summary>
/// Global Constants
/// </summary>
public static class LauncherGlobals
{
    public const string LAUNCHER_CONFIGURATION = "Release";
    public const string LAUNCHER_ENVIRONMENT = "Prod";
    public const string LAUNCHER_BUCKET_BASE_FOLDER = "branoro-launcher/production/";
    public const string LAUNCHER_LAUNCHERDATA_FOLDERNAME = "BranoroLauncher/";
    public const string LAUNCHER_DATA_PREFIX = LAUNCHER_BUCKET_BASE_FOLDER + "Data/";
    public const string LAUNCHER_PREFIX = LAUNCHER_BUCKET_BASE_FOLDER + "BranoroLauncher-";
    public const string UPDATER_PREFIX = LAUNCHER_BUCKET_BASE_FOLDER + "BravaNo-";
    public const string LAUNCHER_BUCKETNAME = "branoro-assets";
    public const string LAUNCHER_REGION_ENDPOINT = "us-east-1";
    public const string LAUNCHER_EXE = "BranoroLauncher.exe";
    public const string UPDATER_EXE = "BravaNo.exe";
    public const string LAUNCHER_GAMEDATA_FOLDERNAME = LAUNCHER_LAUNCHERDATA_FOLDERNAME + "Data/";
    public const string LAUNCHER_MANIFESTDATA_FOLDERNAME = "Manifest/";
    public const string LAUNCHER_GAMECONFIG_FILENAME = "gameconfig";
    public const string LAUNCHER_GAMEMANIFEST_EXTENSION = ".manifest";
    public const double LAUNCHER_UPDATE_INTERVAL = 20.0;

    public const string SSO_SCHEME = "launcher-vault";
    public const string SSO_SUCCESS_URL = $"{SSO_SCHEME}://login";
    public const string SSO_CANCEL_URL = $"{SSO_SCHEME}://login-cancel";

    public const int MAX_LAUNCHER_INSTALL_PATH_LENGTH = 150;

    /// <summary>
    /// GetLatestVersion skips any key that contains this folder name.
    /// </summary>
    public const string LAUNCHER_PATCH_FOLDERNAME = "Patches/";
    
    public const string PATCH_FILENAME = "patch.txt";
    public const string VERIFICATION_FILENAME = "verify.txt";
    /// <summary>
    /// GetPatchFilesInfoFromAws keeps any key that contains this text, anywhere in the key.
    /// </summary>
    public const string PATCHFILENAME_IDENTIFIER = "patch_";

    public static bool IsUsingEncryption()
    {
        return _useEncryption;
    }

    public static void UseEncryption(bool useEncryption)
    {
        _useEncryption = useEncryption;
    }

    private static bool _useEncryption = true;

    /// <summary>
    /// Static fields rather than const because they are assigned at runtime.
    /// </summary>
    public static Version LAUNCHER_VERSION = new("0.0.0");
    public static Version UPDATER_VERSION = new("0.0.0");

    public static string DefaultApplicationsFolder = string.Empty;
    public static string LauncherRootFolder = string.Empty;
}
