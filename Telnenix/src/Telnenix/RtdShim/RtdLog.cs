/*
 * Writes tagged, level-filtered log lines both to Trace and to a log file that several processes
 * may share, with size-based rotation serialised through a named mutex. All static state is fixed
 * when the class loads. Field initialisers read the log level and the latency-telemetry mode from
 * a key=value config file, then the static constructor resolves the log path, derives the mutex
 * name from it and writes a startup banner. Write filters by level, stamps each line with time,
 * session id and process id, and appends it under the mutex. The file size is checked for rotation
 * at most once a second, and Write swallows file failures so logging never throws to callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Telnenix.RtdShim
{
    // =========================================================================
    //  RtdLog – central logging sink for RTD shim
    // =========================================================================

    /// <summary>
    /// Central logger for the RTD shim.
    ///
    /// Entries go to two places:
    ///   1. System.Diagnostics.Trace  – visible in DebugView / IDE output
    ///   2. A plain-text log file     – %APPDATA%\Telnenix\logs\RtdShim.log
    ///      (rotated at 10 MB with up to 5 backups; falls back to %TEMP%)
    ///
    /// Log level is read once at startup from %APPDATA%\Telnenix\RtdShim.config:
    ///   LogLevel=Debug   → maximum detail
    ///   LogLevel=Info    → key events only (default)
    ///   LogLevel=Warn    → warnings and errors only
    ///
    /// Because this is read at class-load time (static initialiser) there is
    /// zero runtime overhead – level comparison is a single integer compare.
    /// </summary>
    internal static class RtdLog
    {
        /// <summary>
        /// LogFile and the rotation mutex are assigned in the static constructor, before the banner
        /// write that first uses them.
        /// </summary>
        private static readonly string           LogFile;
        private static readonly object           WriteLock  = new object();
        /// <summary>
        /// Captured once and stamped on every line, so entries from different processes that share
        /// the file can be told apart.
        /// </summary>
        private static readonly int              ProcessId  = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Rotation triggers once the file reaches 10 × 1024 × 1024 = 10,485,760 bytes, and at most
        /// five numbered backups (.1 to .5) are kept.
        /// </summary>
        private const long   MaxLogBytes = 10L * 1024 * 1024;
        private const int    MaxLogBackups = 5;
        private static readonly string RotationMutexName;
        private static readonly Mutex RotationMutex;
        /// <summary>
        /// Throttles the size check in RotateIfNeeded. It is only read and written while the
        /// rotation mutex is held.
        /// </summary>
        private static DateTime _lastSizeCheckUtc = DateTime.MinValue;

        /// <summary>
        /// These initialisers must stay above _level and _latencyTelemetryMode. Static initialisers
        /// run in textual order, so moving these lower would reset the diagnostics that
        /// ReadConfigLevel and ReadLatencyTelemetryMode have just written. _sessionId stays ? until
        /// SetSessionId gets a non-blank id.
        /// </summary>
        private static string     _configDiag = "";
        private static string     _latencyConfigDiag = "";
        private static string     _sessionId  = "?";

        /// <summary>
        /// Read once at static-init from RtdShim.config.
        /// Default = Info so production mode is quiet without edits.
        /// </summary>
        private static readonly LogLevel _level               = ReadConfigLevel();
        /// <summary>
        /// A missing, empty or unparsable value yields Off.
        /// </summary>
        private static readonly LatencyTelemetryMode _latencyTelemetryMode = ReadLatencyTelemetryMode();

        /// <summary>
        /// Runs after every field initialiser, so _level and both config diagnostics are already
        /// set. LogFile has to be set before the mutex name is built from it, and both have to
        /// exist before LogStartupVersion writes.
        /// </summary>
        static RtdLog()
        {
            LogFile = ResolveLogPath();
            RotationMutexName = BuildRotationMutexName();
            RotationMutex = new Mutex(false, RotationMutexName);
            LogStartupVersion();
        }

        // ── Public write methods ────────────────────────────────────────────

        public static void Debug(string tag, string message) => Write(tag, message, LogLevel.Debug);
        public static void Info (string tag, string message) => Write(tag, message, LogLevel.Info);
        public static void Warn (string tag, string message) => Write(tag, message, LogLevel.Warn);

        public static LatencyTelemetryMode GetLatencyTelemetryMode() => _latencyTelemetryMode;
        /// <summary>
        /// Any mode other than Off counts as enabled.
        /// </summary>
        public static bool IsLatencyTelemetryEnabled() => _latencyTelemetryMode != LatencyTelemetryMode.Off;

        // ── Core write ──────────────────────────────────────────────────────

        public static void Write(string tag, string message, LogLevel level = LogLevel.Debug)
        {
            // A message passes only when its level value is not greater than the configured one,
            // so the numeric order of the LogLevel enum decides which levels each setting admits.
            if (level > _level) return;
            // Any level other than Info or Warn prints as DEBUG. Each label is five characters
            // wide so the columns line up.
            string levelStr = level == LogLevel.Info  ? "INFO "
                            : level == LogLevel.Warn  ? "WARN "
                            :                           "DEBUG";
            string currentSessionId;
            // Reads the session id under the same lock that SetSessionId uses to update it. The
            // lock is released before formatting and file I/O.
            lock (WriteLock)
            {
                currentSessionId = _sessionId;
            }
            // The timestamp is local time with milliseconds, while the rotation throttle uses UTC.
            string line = string.Format(
                "{0:yyyy-MM-dd HH:mm:ss.fff} sid={1} pid={2} {3} [{4}] {5}",
                DateTime.Now, currentSessionId, ProcessId, levelStr, tag, message
            );
            Trace.WriteLine(line);
            try
            {
                // Trace has already received the line, so a failed or skipped file write still
                // leaves the line visible there.
                WriteLineAtomic(line);
            }
            catch
            {
                // never crash the shim over a log write failure
            }
        }

        public static void SetSessionId(string sessionId)
        {
            // A null, empty or whitespace id is ignored and the previous tag stays in effect. A
            // valid id is stored trimmed, but the log line below echoes the raw argument.
            if (string.IsNullOrWhiteSpace(sessionId)) return;

            lock (WriteLock)
            {
                _sessionId = sessionId.Trim();
            }

            Write("RtdLog", "Updated session id tag to sid=" + sessionId, LogLevel.Info);
        }

        // ── Config reader ───────────────────────────────────────────────────

        /// <summary>
        /// Reads LogLevel= from %APPDATA%\Telnenix\RtdShim.config.
        /// Falls back to Info if the file is absent or the key is missing.
        /// </summary>
        private static LogLevel ReadConfigLevel()
        {
            try
            {
                string appData = Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData);          // ApplicationData → %APPDATA%\Roaming
                if (string.IsNullOrEmpty(appData))
                { _configDiag = "APPDATA empty"; return LogLevel.Info; }

                string configFile = Path.Combine(appData, "Telnenix", "RtdShim.config");
                if (!File.Exists(configFile))
                { _configDiag = "not found: " + configFile; return LogLevel.Info; }

                // Each line is trimmed and a leading byte-order mark is stripped. Lines that start
                // with # or have no = are skipped. Keys match case-insensitively, so 'loglevel =
                // warn' is accepted and parses to Warn.
                foreach (string raw in File.ReadAllLines(configFile, System.Text.Encoding.UTF8))
                {
                    string l = raw.Trim().TrimStart('\uFEFF');
                    if (l.StartsWith("#") || !l.Contains("=")) continue;
                    int eq = l.IndexOf('=');
                    string key = l.Substring(0, eq).Trim();
                    string val = l.Substring(eq + 1).Trim();

                    if (string.Equals(key, "LogLevel", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first LogLevel line decides the result. If its value fails to parse,
                        // the scan stops with Info and any later LogLevel line is never read.
                        if (Enum.TryParse(val, true, out LogLevel parsed))
                        { _configDiag = string.Format("{0}  LogLevel={1} => {2}", configFile, val, parsed); return parsed; }
                        else
                        { _configDiag = configFile + "  parse failed for value='" + val + "'"; return LogLevel.Info; }
                    }
                }
                _configDiag = configFile + "  LogLevel key not found – using default";
            }
            catch (Exception ex) { _configDiag = "exception: " + ex.Message; }
            // Reached when the key is absent or reading threw, and both cases leave a reason in
            // _configDiag for the startup banner.
            return LogLevel.Info;
        }

        private static LatencyTelemetryMode ReadLatencyTelemetryMode()
        {
            string raw = ReadConfigValue("LatencyTelemetryMode", out string diag);
            if (string.IsNullOrEmpty(raw))
            {
                _latencyConfigDiag = diag;
                return LatencyTelemetryMode.Off;
            }
            if (Enum.TryParse(raw, true, out LatencyTelemetryMode parsed))
            {
                _latencyConfigDiag = diag + " => " + parsed;
                return parsed;
            }
            _latencyConfigDiag = diag + " (parse failed, using OFF)";
            return LatencyTelemetryMode.Off;
        }

        /// <summary>
        /// Uses the same line grammar as ReadConfigLevel and returns the first matching value. It
        /// returns null, with a reason in diag, when the folder, file or key is missing or reading
        /// throws. A key with an empty value returns an empty string, which
        /// ReadLatencyTelemetryMode treats the same as absence.
        /// </summary>
        private static string ReadConfigValue(string key, out string diag)
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrEmpty(appData)) { diag = "APPDATA empty"; return null; }
                string configFile = Path.Combine(appData, "Telnenix", "RtdShim.config");
                if (!File.Exists(configFile)) { diag = "not found: " + configFile; return null; }
                foreach (string raw in File.ReadAllLines(configFile, System.Text.Encoding.UTF8))
                {
                    string l = raw.Trim().TrimStart('\uFEFF');
                    if (l.StartsWith("#") || !l.Contains("=")) continue;
                    int eq = l.IndexOf('=');
                    string parsedKey = l.Substring(0, eq).Trim();
                    string val = l.Substring(eq + 1).Trim();
                    if (string.Equals(parsedKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        diag = configFile + "  " + key + "=" + val;
                        return val;
                    }
                }
                diag = configFile + "  " + key + " key not found";
                return null;
            }
            catch (Exception ex) { diag = "exception: " + ex.Message; return null; }
        }

        // ── Log path ────────────────────────────────────────────────────────

        private static string ResolveLogPath()
        {
            // Creates the Telnenix\logs folder under the roaming application-data folder. If that
            // path is empty or creating the folder throws, the log goes to RtdShim.log directly in
            // the temp directory.
            try
            {
                string appData = Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData);
                if (!string.IsNullOrEmpty(appData))
                {
                    string dir = Path.Combine(appData, "Telnenix", "logs");
                    Directory.CreateDirectory(dir);
                    return Path.Combine(dir, "RtdShim.log");
                }
            }
            catch { /* fall through to temp dir */ }

            string temp = Path.GetTempPath();
            return Path.Combine(temp, "RtdShim.log");
        }

        private static void WriteLineAtomic(string line)
        {
            // The line is encoded outside the mutex, so the mutex is held only for rotation and
            // the append. If the mutex wait times out, this line never reaches the file.
            var bytes = Encoding.UTF8.GetBytes(line + Environment.NewLine);
            WithRotationMutex(() =>
            {
                RotateIfNeeded();
                // The file is reopened for each line. Append mode plus ReadWrite and Delete
                // sharing lets other processes append and lets rotation rename the file.
                // WriteThrough pushes each line past the OS write cache.
                using (var stream = new FileStream(
                    LogFile,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete,
                    4096,
                    FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            });
        }

        private static void RotateIfNeeded()
        {
            try
            {
                var now = DateTime.UtcNow;
                // With at most one size check per second per process, a burst of writes can push
                // the file somewhat past the limit before it rotates.
                if ((now - _lastSizeCheckUtc) < TimeSpan.FromSeconds(1))
                    return;
                _lastSizeCheckUtc = now;

                var info = new FileInfo(LogFile);
                if (!info.Exists || info.Length < MaxLogBytes) return;

                // Backups shift starting from the oldest: .5 is deleted, .4 becomes .5, and so on
                // down to .1 becoming .2. Working downward means each target name is already free
                // when its move runs.
                for (int i = MaxLogBackups; i >= 1; i--)
                {
                    string src = LogFile + "." + i;
                    string dst = LogFile + "." + (i + 1);
                    if (File.Exists(src))
                    {
                        if (i == MaxLogBackups) File.Delete(src);
                        else File.Move(src, dst);
                    }
                }

                // The live file becomes .1, and the next append creates a fresh file. If any step
                // throws, rotation stops part-way and the write still goes to whatever file now
                // has the main name.
                if (File.Exists(LogFile))
                    File.Move(LogFile, LogFile + ".1");
            }
            catch
            {
                // best effort rotation; never crash the shim
            }
        }

        private static void WithRotationMutex(Action action)
        {
            bool locked = false;
            try
            {
                // Waits up to 5 seconds. An abandoned mutex, left by a thread or process that
                // ended while holding it, still hands over ownership, so it counts as locked.
                try { locked = RotationMutex.WaitOne(TimeSpan.FromSeconds(5)); }
                catch (AbandonedMutexException) { locked = true; }
                // On timeout the action is skipped and ReleaseMutex is not called.
                if (!locked) return;
                action();
            }
            finally
            {
                if (locked)
                {
                    try { RotationMutex.ReleaseMutex(); }
                    catch { /* ignore */ }
                }
            }
        }

        private static string BuildRotationMutexName()
        {
            // Namespace is "Local\" (scoped to the current logon session).
            // Keying on the log path limits contention to shims targeting the
            // same log file, and is robust to the APPDATA vs TEMP fallback.
            // Mutex names disallow path separators; swap them for underscores.
            string safe = LogFile.Replace('\\', '_').Replace('/', '_').Replace(':', '_');
            // For example, the path C:\Users\a\x.log gives the name
            // Local\Telnenix.RtdShim.Rotation.C__Users_a_x.log.
            return @"Local\Telnenix.RtdShim.Rotation." + safe;
        }

        // ── Startup version banner ────────────────
        private static void LogStartupVersion()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                string asmVersion = asm.GetName().Version?.ToString() ?? "unknown";
                string loadedPath = asm.Location;
                string fileVersion = "unknown";
                // The file version is read from the file on disk. It stays unknown when Location
                // is empty or no file exists there.
                if (!string.IsNullOrEmpty(loadedPath) && System.IO.File.Exists(loadedPath))
                {
                    var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(loadedPath);
                    fileVersion = vi.FileVersion ?? "unknown";
                }
                // Written at Warn so the banner appears at every configured level
                Write("RtdLog",
                    string.Format("Startup  FileVersion={0}  AssemblyVersion={1}  LogLevel={2}  Path={3}",
                        fileVersion, asmVersion, _level, loadedPath),
                    LogLevel.Warn);
                // Surfaces the reason recorded while reading the config at static init, so a
                // config file that was misread or not found can be diagnosed from the log itself.
                Write("RtdLog", "Config   " + _configDiag, LogLevel.Warn);
                Write("RtdLog", string.Format("LatencyTelemetry   Mode={0}  {1}", _latencyTelemetryMode, _latencyConfigDiag), LogLevel.Warn);
            }
            catch { }
        }
    }
}
