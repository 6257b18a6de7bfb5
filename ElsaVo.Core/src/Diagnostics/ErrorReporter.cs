/*
 * Appends diagnostic records as one JSON object per line to a log file under the user's local
 * application data, but only after Init enables reporting with a non-debug flag. Pairs set through
 * SetCustomKey accumulate in a shared dictionary and are attached to every later record, so values
 * from an earlier API or connection failure also show up in later records. One lock guards both
 * the dictionary and the size check plus append on the file.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace ElsaVo.Core.Diagnostics;

public static class ErrorReporter
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, string> CustomKeys = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElsaVo",
        "error-report.log");

    /// <summary>
    /// Once the file exceeds 1 MiB, it is trimmed before the next append.
    /// </summary>
    private const long MaxLogSizeBytes = 1 * 1024 * 1024;
    private static volatile bool _enabled;
    private static string _userId = "";

    public static bool IsEnabled => _enabled;

    /// <summary>
    /// Nothing takes effect until this enables reporting: before that, custom keys are dropped and
    /// no record is written.
    /// </summary>
    public static void Init(bool isDebug)
    {
        _enabled = !isDebug;
        if (!_enabled) return;
        SetCustomKey("build_type", isDebug ? "debug" : "release");
        try
        {
            var dir = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The user id is stored even while reporting is disabled, unlike custom keys, and goes into
    /// each record's uid field.
    /// </summary>
    public static void SetUserId(string uid)
    {
        _userId = uid ?? "";
    }

    public static void ClearUserId()
    {
        _userId = "";
    }

    public static void SetCustomKey(string key, string value)
    {
        if (!_enabled) return;
        lock (Sync)
        {
            CustomKeys[key] = value;
        }
    }

    public static void SetCustomKey(string key, long value)
    {
        // Numbers are stored as their string form, so an httpCode of -1 appears as "-1" in the
        // keys object.
        SetCustomKey(key, value.ToString());
    }

    public static void SetCustomKey(string key, bool value)
    {
        SetCustomKey(key, value ? "true" : "false");
    }

    public static void Log(string message, ReportLevel level = ReportLevel.Info)
    {
        Write(level, message, null);
    }

    public static void RecordException(Exception ex, string? context = null)
    {
        // With context "load" and message "timeout", the record message becomes "load: timeout",
        // and the full exception text goes into the stack field.
        Write(ReportLevel.Error, context == null ? ex.Message : context + ": " + ex.Message, ex);
    }

    public static void ReportApiFailure(string apiPath, string errorMessage, int httpCode = -1)
    {
        SetCustomKey("api_path", apiPath);
        SetCustomKey("api_error", errorMessage);
        SetCustomKey("api_http_code", httpCode);
        Write(ReportLevel.Error, $"API请求失败: {apiPath}, code={httpCode}, error={errorMessage}", null);
    }

    public static void ReportVpnConnectionFailure(int serverId, string errorMessage, ConnectionErrorType errorType)
    {
        SetCustomKey("error_type", errorType.ToString());
        SetCustomKey("server_id", serverId);
        SetCustomKey("error_message", errorMessage);
        // The exception is created and recorded but never thrown, so its stack field holds only
        // its type and message.
        RecordException(new InvalidOperationException($"VPN连接失败[{errorType}]: {errorMessage}"), "VPN连接失败");
    }

    private static void Write(ReportLevel level, string message, Exception? ex)
    {
        if (!_enabled) return;
        // Any failure while formatting or writing is swallowed, so reporting never throws into the
        // caller.
        try
        {
            string keysJson;
            lock (Sync)
            {
                // Serializing under the lock stops a concurrent SetCustomKey from changing the
                // dictionary during enumeration.
                keysJson = JsonSerializer.Serialize(CustomKeys);
            }

            var sb = new StringBuilder();
            // Fields are assembled by hand: Escape handles backslashes, quotes, newlines and tabs
            // in the uid, message and stack text, while the keys object comes from JsonSerializer.
            sb.Append("{\"time\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("\",");
            sb.Append("\"level\":\"").Append(level.ToString().ToUpperInvariant()).Append("\",");
            sb.Append("\"uid\":\"").Append(Escape(_userId)).Append("\",");
            sb.Append("\"message\":\"").Append(Escape(message)).Append('"');
            if (ex != null)
            {
                sb.Append(",\"stack\":\"").Append(Escape(ex.ToString())).Append('"');
            }

            sb.Append(",\"keys\":").Append(keysJson).Append('}');

            lock (Sync)
            {
                // Rotation and append share one lock, so two writers cannot both trim the file or
                // mix their lines.
                RotateIfNeeded();
                File.AppendAllText(LogPath, sb.Append('\n').ToString(), Encoding.UTF8);
            }
        }
        catch (Exception)
        {
        }
    }

    private static void RotateIfNeeded()
    {
        try
        {
            if (!File.Exists(LogPath)) return;
            var info = new FileInfo(LogPath);
            if (info.Length <= MaxLogSizeBytes) return;
            var all = File.ReadAllBytes(LogPath);
            // Only the last 256 KiB are kept, and the cut can fall mid-line or mid-UTF-8 sequence.
            int dropped = all.Length - (int)(MaxLogSizeBytes / 4);
            if (dropped > 0)
                File.WriteAllBytes(LogPath, all[dropped..]);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Carriage returns are removed and line feeds become a literal \n, so each record stays on one
    /// line of the file.
    /// </summary>
    private static string Escape(string value)
    {
        return value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "")
            .Replace("\n", "\\n")
            .Replace("\t", "\\t");
    }
}
