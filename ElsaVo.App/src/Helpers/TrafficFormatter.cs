/*
 * Formats byte counts with 1024-based B, KB, MB and GB units; speeds reuse this and append "/s",
 * so 1536 gives "1.5 KB/s".
 */
namespace ElsaVo.App.Helpers;

public static class TrafficFormatter
{
    public static string Format(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    public static string FormatSpeed(long bytesPerSec)
    {
        return Format(bytesPerSec) + "/s";
    }
}
