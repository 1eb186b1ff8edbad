/*
 * Formats byte counts for display in binary units.
 */
namespace LauncherCommon;

internal class Tools
{
    /// <summary>
    /// Ordered from largest to smallest, so the first threshold met picks the unit; each shift is
    /// ten bits less than the unit's.
    /// </summary>
    private static readonly (long, int, string)[] ByteSizes =
    {
        (1L << 60, 50, "EB"),
        (1L << 50, 40, "PB"),
        (1L << 40, 30, "TB"),
        (1L << 30, 20, "GB"),
        (1L << 20, 10, "MB"),
        (1L << 10, 0,  "KB")
    };

    /// <summary>
    /// Turns bytes into human-readable byte-format
    /// </summary>
    /// <param name="fileSize"></param>
    /// <returns></returns>
    public static string GetReadableBytes(long fileSize)
    {
        foreach (var (unit, bitshift, suffix) in ByteSizes)
        {
            if (fileSize >= unit)
            {
                // Example: 1,610,612,736 bytes >> 20 = 1536, and 1536 / 1024 gives "1.50 GB".
                var size = (double)(fileSize >> bitshift) / 1024;
                return $"{size:0.00} {suffix}";
            }
        }

        // Anything under 1 KB, including negative values, prints as whole bytes.
        return $"{fileSize:0} B";
    }
}
