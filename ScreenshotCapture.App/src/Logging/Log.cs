/*
 * Turns each log call into one timestamped line tagged with level, source file name and caller,
 * then appends it to the current session file under a shared lock. Debug, info and warning calls
 * pass through an enabled check first, while error and fatal calls skip it. Initialize is expected
 * to run first: it creates the directory, opens a fresh session file and prunes older ones. If no
 * file is open yet, the first write opens one lazily but does not prune. Size is tracked in
 * memory, and a new session file is started when the next line would push it past the cap.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace ScreenshotCapture.App.Logging;

/// <summary>
/// Lightweight session-based logging helper. Debug, info and warning entries are
/// written only when <see cref="IsEnabled"/> is set; errors are always written.
/// Writes timestamped UTF-8 entries to a new file per session under
/// <c>%LOCALAPPDATA%\ScreenshotCapture\Logs\YYYYMMDDTHHmmssfffZ.log</c>.
/// Only the 5 most recent session files are kept.
/// </summary>
internal static class Log
{
    /// <summary>Default max file size per session (10 MB).</summary>
    private const long DefaultMaxLogSizeBytes = 10L * 1024 * 1024;

    /// <summary>
    /// Pruning counts every *.log file in the directory against this limit, including the one
    /// currently being written.
    /// </summary>
    private const int MaxSessionFiles = 5;

    /// <summary>
    /// With no preamble, the count from GetByteCount matches the bytes actually appended for each
    /// line.
    /// </summary>
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// Path, size and the file appends are all changed only while holding this lock.
    /// </summary>
    private static readonly object WriteLock = new();

    private static string _logDirectory = DefaultLogDirectory;
    private static long _maxLogSizeBytes = DefaultMaxLogSizeBytes;
    private static string _currentLogPath = string.Empty;
    /// <summary>
    /// Running total of bytes appended since the session file was opened. It is not re-read from
    /// disk during normal writes.
    /// </summary>
    private static long _approximateSize;
    /// <summary>
    /// Marked volatile so the unlocked check in Write sees changes made on other threads.
    /// </summary>
    private static volatile bool _enabled;

    internal static bool IsEnabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    /// <summary>
    /// Clearing the path makes the next write open a new session file in the new directory.
    /// </summary>
    internal static void ConfigureForTests(string logDirectory, long maxLogSizeBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maxLogSizeBytes, 0);

        lock (WriteLock)
        {
            _logDirectory = logDirectory;
            _maxLogSizeBytes = maxLogSizeBytes;
            _currentLogPath = string.Empty;
            _approximateSize = 0;
            Directory.CreateDirectory(_logDirectory);
        }
    }

    internal static void RestoreDefaultsForTests()
    {
        lock (WriteLock)
        {
            _logDirectory = DefaultLogDirectory;
            _maxLogSizeBytes = DefaultMaxLogSizeBytes;
            _currentLogPath = string.Empty;
            _approximateSize = 0;
        }
    }

    internal static string CurrentLogPathForTests
    {
        get
        {
            lock (WriteLock)
            {
                return _currentLogPath;
            }
        }
    }

    internal static void ResyncSizeFromDiskForTests()
    {
        lock (WriteLock)
        {
            // A missing file resets the size to zero, which also skips rotation on the next write.
            _approximateSize = File.Exists(_currentLogPath) ? new FileInfo(_currentLogPath).Length : 0;
        }
    }

    internal static long ApproximateSizeForTests
    {
        get
        {
            lock (WriteLock)
            {
                return _approximateSize;
            }
        }
    }

    internal static string FormatLine(string level, string message, string caller, string sourceFileNameWithoutExtension)
    {
        // The trailing Z is appended by the format string below, giving lines such as "...Z [INFO
        // ] [Log.Initialize] message".
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
        return $"{timestamp}Z [{level}] [{sourceFileNameWithoutExtension}.{caller}] {message}{Environment.NewLine}";
    }

    internal static void Initialize(bool enabled)
    {
        // Set outside the lock, relying on the volatile field for visibility.
        _enabled = enabled;

        lock (WriteLock)
        {
            Directory.CreateDirectory(_logDirectory);
            // Each call starts a new session file, even if one is already open.
            OpenNewSessionFile();
            PruneOldSessions();
        }
    }

    internal static void Debug(
        string message,
        [CallerMemberName] string caller = "",
        [CallerFilePath] string filePath = "")
    {
        Write("DEBUG", message, caller, filePath);
    }

    internal static void Info(
        string message,
        [CallerMemberName] string caller = "",
        [CallerFilePath] string filePath = "")
    {
        // The trailing space pads the level to five characters like DEBUG and ERROR, so message
        // columns line up.
        Write("INFO ", message, caller, filePath);
    }

    internal static void Warn(
        string message,
        [CallerMemberName] string caller = "",
        [CallerFilePath] string filePath = "")
    {
        Write("WARN ", message, caller, filePath);
    }

    internal static void Error(
        string message,
        [CallerMemberName] string caller = "",
        [CallerFilePath] string filePath = "")
    {
        WriteForced("ERROR", message, caller, filePath);
    }

    internal static void Error(
        Exception ex,
        string message,
        [CallerMemberName] string caller = "",
        [CallerFilePath] string filePath = "")
    {
        // The exception's ToString output, including its stack trace, is placed on an indented
        // line after the message.
        WriteForced("ERROR", $"{message}\n  Exception: {ex}", caller, filePath);
    }

    internal static void Fatal(
        Exception ex,
        string message,
        [CallerMemberName] string caller = "",
        [CallerFilePath] string filePath = "")
    {
        WriteForced("FATAL", $"{message}\n  Exception: {ex}", caller, filePath);
    }

    private static void Write(
        string level,
        string message,
        string caller,
        string filePath)
    {
        // Suppressed entries return before any formatting work is done.
        if (!_enabled) return;
        WriteForced(level, message, caller, filePath);
    }

    private static void WriteForced(
        string level,
        string message,
        string caller,
        string filePath)
    {
        try
        {
            // Double-checked: the unlocked read avoids locking on the common path, and the recheck
            // stops two threads from each opening a file.
            if (string.IsNullOrEmpty(_currentLogPath))
            {
                lock (WriteLock)
                {
                    if (string.IsNullOrEmpty(_currentLogPath))
                    {
                        Directory.CreateDirectory(_logDirectory);
                        OpenNewSessionFile();
                    }
                }
            }

            var sourceFile = Path.GetFileNameWithoutExtension(filePath);
            var logLine = FormatLine(level, message, caller, sourceFile);
            // Computed outside the lock to keep the locked section short.
            var byteCount = Utf8NoBom.GetByteCount(logLine);

            lock (WriteLock)
            {
                // Rotation must come before the append, so that a line that would cross the cap
                // goes into the new file.
                RotateIfNeeded(byteCount);
                File.AppendAllText(_currentLogPath, logLine, Utf8NoBom);
                // This runs only after a successful append. If AppendAllText throws, the catch
                // below swallows the error and the size stays unchanged.
                _approximateSize += byteCount;
            }
        }
        catch
        {
            // Best-effort logging only — never let log errors crash the app.
        }
    }

    private static string CreateSessionLogPath()
    {
        // Millisecond UTC timestamps give names that sort by creation time under ordinal
        // comparison.
        var timestamp = $"{DateTime.UtcNow:yyyyMMdd'T'HHmmssfff'Z'}";
        var basePath = Path.Combine(_logDirectory, $"{timestamp}.log");
        var suffix = 0;
        var candidate = basePath;

        // A name already taken within the same millisecond gets -1, -2 and so on until a free name
        // is found.
        while (File.Exists(candidate))
        {
            suffix++;
            candidate = Path.Combine(_logDirectory, $"{timestamp}-{suffix}.log");
        }

        return candidate;
    }

    private static void OpenNewSessionFile()
    {
        _currentLogPath = CreateSessionLogPath();
        // Creates an empty file and releases the handle immediately, so later appends can open it.
        using (File.Create(_currentLogPath)) { }
        _approximateSize = 0;
    }

    private static void PruneOldSessions()
    {
        try
        {
            var files = Directory.GetFiles(_logDirectory, "*.log");
            // For example, seven files with a limit of five gives toDelete = 2.
            if (files.Length <= MaxSessionFiles) return;

            // Sort oldest-first by name (timestamp-prefixed names sort chronologically).
            Array.Sort(files, StringComparer.Ordinal);
            var toDelete = files.Length - MaxSessionFiles;
            // Files that fail to delete do not reduce toDelete, so the next oldest file is tried
            // instead.
            for (var i = 0; i < files.Length && toDelete > 0; i++)
            {
                // Never delete the file currently being written.
                if (string.Equals(files[i], _currentLogPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    File.Delete(files[i]);
                    toDelete--;
                }
                catch { }
            }
        }
        catch { }
    }

    private static void RotateIfNeeded(int incomingBytes)
    {
        // An empty file always takes the line, so a single line larger than the cap is written
        // once rather than triggering endless rotation to empty files.
        if (_approximateSize == 0)
        {
            return;
        }

        // For example, with a 10 MB cap, a current size 100 bytes under the cap and a 150-byte
        // line, the total exceeds the cap and rotation happens.
        if (_approximateSize + incomingBytes <= _maxLogSizeBytes)
        {
            return;
        }

        // The current session log would exceed the limit;
        // start a fresh session file rather than appending to an oversized file.
        try
        {
            // Pruning here keeps the file count bounded when rotation happens during a long
            // session.
            OpenNewSessionFile();
            PruneOldSessions();
        }
        catch
        {
            // Never let logging fail the app.
        }
    }

    private static string DefaultLogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ScreenshotCapture",
        "Logs");
}
