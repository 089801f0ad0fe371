/*
 * Keeps one process-wide logger that writes timestamped, level-filtered entries to a new file per
 * session under the user's application data folder. Initialize opens the file, writes a header
 * and, when buffering, starts a timer. Log formats each entry and either appends it to a shared
 * buffer, which the timer, an Error entry or Close writes out, or writes it straight to the file.
 * The first Log call after creation or Close initializes the logger itself with default settings.
 * One static lock guards the writer, buffer and timer, and the Conditional("DEBUG") logging
 * methods are dropped from callers compiled without the DEBUG symbol.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Proc_Data
{
    /// <summary>
    /// Lightweight debugging logger for ProcUI
    /// </summary>
    public class DebugLogger
    {
        /// <summary>
        /// Created lazily by Instance, so every caller shares one writer, buffer and timer.
        /// </summary>
        private static DebugLogger _instance;
        /// <summary>
        /// Monitor locks are reentrant, which lets Initialize, Log and FlushBuffer call one another
        /// while this lock is already held.
        /// </summary>
        private static readonly object _lockObject = new object();
        private StreamWriter _logWriter;
        private string _logFilePath;
        private bool _isInitialized = false;
        private bool _isEnabled = true;
        /// <summary>
        /// An entry is kept only when its numeric level is at most this value: with Info (2), Debug
        /// (3) and Trace (4) are dropped.
        /// </summary>
        private LogLevel _currentLogLevel = LogLevel.Info;

        /// <summary>
        /// Holds formatted entries between flushes when buffering is on; only FlushBuffer clears
        /// it.
        /// </summary>
        private StringBuilder _logBuffer = new StringBuilder();
        private Timer _flushTimer;
        /// <summary>
        /// Used as both the first delay and the repeat period of the flush timer, so a change takes
        /// effect only at the next Initialize.
        /// </summary>
        private int _flushInterval = 5000; // 5 seconds
        private bool _useBuffering = true;

        private DebugLogger()
        {
            // Private constructor to enforce singleton pattern
        }

        public static DebugLogger Instance
        {
            get
            {
                // The unlocked check skips the lock once the instance exists; the second check
                // inside the lock keeps two first callers from each creating one.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new DebugLogger();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Lower values are more severe, which is why filtering uses "level &gt; _currentLogLevel"
        /// to drop messages.
        /// </summary>
        public enum LogLevel
        {
            Error = 0,
            Warning = 1,
            Info = 2,
            Debug = 3,
            Trace = 4
        }

        /// <summary>
        /// Initialize the logger
        /// </summary>
        /// <param name="logFilePath">Not used; the log file is always created in the application data folder</param>
        /// <param name="level">Minimum logging level</param>
        public bool Initialize(string logFilePath = null, LogLevel level = LogLevel.Info, bool useBuffer = true)
        {
            lock (_lockObject)
            {
                try
                {
                    // Re-initializing closes the previous file first so its handle is not left
                    // open when the writer is replaced.
                    if (_isInitialized && _logWriter != null)
                    {
                        _logWriter.Flush();
                        _logWriter.Close();
                        _logWriter = null;
                    }

                    if (_flushTimer != null)
                    {
                        _flushTimer.Dispose();
                        _flushTimer = null;
                    }

                    _currentLogLevel = level;
                    _useBuffering = useBuffer;

                    // The logFilePath argument is never read; the path is always built here from
                    // the application data folder.
                    string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string appFolder = Path.Combine(appDataPath, "Zalmenia", "ProcUI", "Logs");

                    if (!Directory.Exists(appFolder))
                        Directory.CreateDirectory(appFolder);

                    // The name carries the time to the second, so each session normally gets its
                    // own file; a second Initialize within the same second reuses the name, and
                    // append mode then adds to that file.
                    _logFilePath = Path.Combine(appFolder, $"ProcUI_{DateTime.Now:yyyyMMdd_HHmmss}.log");

                    _logWriter = new StreamWriter(_logFilePath, true);
                    // Without buffering every WriteLine reaches the disk at once; with buffering,
                    // disk writes happen only in FlushBuffer.
                    _logWriter.AutoFlush = !_useBuffering;

                    _logWriter.WriteLine("ProcUI Debug Log");
                    _logWriter.WriteLine($"Log Started: {DateTime.Now}");
                    _logWriter.WriteLine($"Log Level: {_currentLogLevel}");
                    _logWriter.WriteLine(new string('=', 80));
                    _logWriter.WriteLine();

                    if (_useBuffering)
                    {
                        // Fires FlushBuffer on a thread-pool thread every _flushInterval
                        // milliseconds until disposed in Close or a later Initialize.
                        _flushTimer = new Timer(FlushBuffer, null, _flushInterval, _flushInterval);
                    }

                    _isInitialized = true;
                    _isEnabled = true;

                    // Goes through the normal Log path, so it is buffered or written and filtered
                    // like any other entry; Info passes the filter unless a lower level was passed
                    // in.
                    LogInfo("DebugLogger initialized");

                    return true;
                }
                catch (Exception ex)
                {
                    // On failure logging is also disabled, so later Log calls return at their
                    // first check instead of retrying Initialize on every message.
                    System.Diagnostics.Debug.WriteLine($"Failed to initialize logger: {ex.Message}");
                    _isInitialized = false;
                    _isEnabled = false;
                    return false;
                }
            }
        }


        public void Close()
        {
            // The unlocked check avoids taking the lock when nothing is open; the repeated check
            // inside the lock handles a concurrent Close.
            if (_isInitialized)
            {
                lock (_lockObject)
                {
                    if (_isInitialized)
                    {
                        // Flush any remaining logs
                        if (_useBuffering && _logBuffer.Length > 0)
                        {
                            // Flushing before the footer keeps pending entries ahead of the "Log
                            // Ended" line.
                            FlushBuffer(null);
                        }

                        // Stop the timer
                        if (_flushTimer != null)
                        {
                            _flushTimer.Dispose();
                            _flushTimer = null;
                        }

                        if (_logWriter != null)
                        {
                            _logWriter.WriteLine();
                            _logWriter.WriteLine($"ProcUI Log Ended: {DateTime.Now}");
                            _logWriter.Flush();
                            _logWriter.Close();
                            _logWriter = null;
                        }

                        // _isEnabled stays as it is, so a later Log call re-initializes into a new
                        // file with Info level and buffering, whatever settings were used before.
                        _isInitialized = false;
                    }
                }
            }
        }

        /// <summary>
        /// Called by the timer, by Log for Error entries and by Close; the state argument is
        /// ignored.
        /// </summary>
        private void FlushBuffer(object state)
        {
            if (_isInitialized)
            {
                lock (_lockObject)
                {
                    if (_isInitialized && _logWriter != null && _logBuffer.Length > 0)
                    {
                        try
                        {
                            // The buffer is cleared only after a successful write, so after an
                            // exception its entries stay and are retried on the next flush.
                            _logWriter.Write(_logBuffer.ToString());
                            _logWriter.Flush();
                            _logBuffer.Clear();
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"Error flushing log buffer: {ex.Message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enable or disable logging
        /// </summary>
        /// <param name="enabled">True to enable, false to disable</param>
        public void SetEnabled(bool enabled)
        {
            _isEnabled = enabled;
            // The flag is set first, so disabling drops this message while enabling records it.
            LogInfo($"Logging {(_isEnabled ? "enabled" : "disabled")}");
        }

        /// <summary>
        /// Set the minimum log level
        /// </summary>
        /// <param name="level">The minimum log level</param>
        public void SetLogLevel(LogLevel level)
        {
            _currentLogLevel = level;
            // Logged at Info, so setting Error or Warning filters out this confirmation itself.
            LogInfo($"Log level set to {_currentLogLevel}");
        }

        /// <summary>
        /// Get the path to the current log file
        /// </summary>
        /// <returns>The log file path</returns>
        public string GetLogFilePath()
        {
            return _logFilePath;
        }

        /// <summary>
        /// As with the other Conditional methods here, the call and its argument evaluation
        /// disappear from callers compiled without DEBUG.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void LogError(string message, string source = null)
        {
            Log(LogLevel.Error, message, source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogWarning(string message, string source = null)
        {
            Log(LogLevel.Warning, message, source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogInfo(string message, string source = null)
        {
            Log(LogLevel.Info, message, source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogDebug(string message, string source = null)
        {
            Log(LogLevel.Debug, message, source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogTrace(string message, string source = null)
        {
            Log(LogLevel.Trace, message, source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void Log(LogLevel level, string message, string source = null)
        {
            // Checked before taking the lock so filtered messages cost no locking or formatting.
            if (!_isEnabled || level > _currentLogLevel)
                return;

            lock (_lockObject)
            {
                try
                {
                    if (!_isInitialized)
                    {
                        // Lazy start: a logger never initialized, or closed, opens a fresh file on
                        // first use with default arguments.
                        if (!Initialize())
                            return;
                    }

                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    string threadInfo = Thread.CurrentThread.ManagedThreadId.ToString();
                    // Padding to seven characters, the length of "WARNING", aligns the message
                    // column; "INFO" becomes "INFO" plus three spaces.
                    string levelStr = level.ToString().ToUpper().PadRight(7);
                    // A null or empty source adds nothing, so the message follows the dash
                    // directly.
                    string sourceInfo = !string.IsNullOrEmpty(source) ? $"[{source}] " : "";

                    string logEntry = $"{timestamp} [Thread:{threadInfo}] {levelStr} - {sourceInfo}{message}";

                    if (_useBuffering)
                    {
                        _logBuffer.AppendLine(logEntry);

                        // Error entries are flushed at once so they reach the file without waiting
                        // up to one timer period.
                        if (level == LogLevel.Error && _logBuffer.Length > 0)
                        {
                            FlushBuffer(null);
                        }
                    }
                    else
                    {
                        _logWriter.WriteLine(logEntry);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Logging error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Start a logging section with a header
        /// </summary>
        /// <param name="sectionName">Name of the section</param>
        [System.Diagnostics.Conditional("DEBUG")]
        public void StartSection(string sectionName)
        {
            // Repeats Log's filter so the header string is not built when Info entries would be
            // dropped anyway.
            if (!_isEnabled || LogLevel.Info > _currentLogLevel)
                return;

            string header = new string('=', 20);
            Log(LogLevel.Info, $"{header} {sectionName} {header}", "Section");
        }

        /// <summary>
        /// End a logging section with a footer
        /// </summary>
        /// <param name="sectionName">Name of the section</param>
        [System.Diagnostics.Conditional("DEBUG")]
        public void EndSection(string sectionName)
        {
            if (!_isEnabled || LogLevel.Info > _currentLogLevel)
                return;

            string footer = new string('-', 20);
            Log(LogLevel.Info, $"{footer} {sectionName} {footer}", "Section");
            // An empty message still gets a timestamp and the "[Section]" prefix, giving a
            // separator line after the footer.
            Log(LogLevel.Info, "", "Section");
        }

        /// <summary>
        /// Log a data table (for debugging coordinates, etc.)
        /// </summary>
        /// <param name="tableName">Name of the table</param>
        /// <param name="headers">Column headers</param>
        /// <param name="data">Data rows</param>
        [System.Diagnostics.Conditional("DEBUG")]
        public void LogDataTable(string tableName, string[] headers, string[][] data, LogLevel level = LogLevel.Debug)
        {
            // Null headers or data make the method return silently instead of logging a partial
            // table.
            if (!_isEnabled || level > _currentLogLevel || headers == null || data == null)
                return;

            StringBuilder table = new StringBuilder();
            table.AppendLine($"Table: {tableName}");

            // Write headers
            table.Append("| ");
            foreach (string header in headers)
            {
                table.Append($"{header} | ");
            }
            table.AppendLine();

            // Write separator
            table.Append("| ");
            foreach (string header in headers)
            {
                // Each dash run matches its header's length; for headers "X" and "Id" the lines
                // are "| X | Id | " and "| - | -- | ", though longer cell values are not padded to
                // align.
                table.Append(new string('-', header.Length) + " | ");
            }
            table.AppendLine();

            // Write data rows
            foreach (string[] row in data)
            {
                table.Append("| ");
                // Rows are cut to the header count and shorter rows produce fewer cells; a row of
                // three values under two headers prints only the first two.
                for (int i = 0; i < Math.Min(row.Length, headers.Length); i++)
                {
                    table.Append($"{row[i]} | ");
                }
                table.AppendLine();
            }

            // The whole table is one entry, so only its first line gets the timestamp prefix and
            // the rest follow as raw lines.
            Log(level, table.ToString(), "DataTable");
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogTriangleGeneration(int refTriangleCount, int testTriangleCount, string source = null)
        {
            if (!_isEnabled || LogLevel.Debug > _currentLogLevel)
                return;

            Log(LogLevel.Debug, "Generating triangles from points...", source);
            Log(LogLevel.Debug, $"Generated {refTriangleCount} triangles for reference image", source);
            Log(LogLevel.Debug, $"Generated {testTriangleCount} triangles for test image", source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogTriangleMatch(int refTriangleId, int testTriangleId,
                                           double apDiff, double angleSim, double combinedQuality,
                                           string source = null)
        {
            // These per-pair details appear only at Trace, the most verbose level.
            if (!_isEnabled || LogLevel.Trace > _currentLogLevel)
                return;

            Log(LogLevel.Trace, $"Matching triangle {refTriangleId} with triangle {testTriangleId}", source);
            // F4 formats each value with four decimal places.
            Log(LogLevel.Trace, $"AP Diff: {apDiff:F4}", source);
            Log(LogLevel.Trace, $"Angle Sim: {angleSim:F4}", source);
            Log(LogLevel.Trace, $"Combined Quality: {combinedQuality:F4}", source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogTriangleMatchSummary(int totalMatches, string source = null)
        {
            if (!_isEnabled || LogLevel.Debug > _currentLogLevel)
                return;

            Log(LogLevel.Debug, $"Found {totalMatches} initial triangle matches", source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogPointMappingVotes(int refPointId, Dictionary<int, int> testPointVotes, string source = null)
        {
            if (!_isEnabled || LogLevel.Debug > _currentLogLevel)
                return;

            int totalVotes = testPointVotes.Values.Sum();
            // Max throws on an empty sequence, hence the count check that reports 0 when there are
            // no candidates.
            int maxVotes = testPointVotes.Values.Count > 0 ? testPointVotes.Values.Max() : 0;

            // Calculate entropy as a certainty metric
            double entropy = 0;
            // Shannon entropy in bits: votes {5:3, 7:1} give p = 0.75 and 0.25, entropy =
            // 0.75·0.415 + 0.25·2 ≈ 0.8113; 0 means all votes went to one point.
            if (totalVotes > 0)
            {
                foreach (int votes in testPointVotes.Values)
                {
                    double probability = (double)votes / totalVotes;
                    // Zero-vote entries are skipped because 0·log(0) would give NaN.
                    if (probability > 0)
                        entropy -= probability * Math.Log(probability, 2);
                }
            }

            Log(LogLevel.Debug, $"Point mapping votes for reference point {refPointId}:", source);
            Log(LogLevel.Debug, $"  Total votes: {totalVotes}", source);
            Log(LogLevel.Debug, $"  Max votes: {maxVotes}", source);
            Log(LogLevel.Debug, $"  Vote entropy: {entropy:F4}", source);

            // Candidates are listed from most to fewest votes; equal counts keep no guaranteed
            // order.
            foreach (var vote in testPointVotes.OrderByDescending(v => v.Value))
            {
                // P2 prints the share as a percentage with two decimals, so 3 of 4 votes shows as
                // 75.00 %.
                Log(LogLevel.Debug, $"  Point {vote.Key}: {vote.Value} votes ({vote.Value / (double)totalVotes:P2})", source);
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogVoteTableSummary(int totalRefPoints, int totalTestPoints, int totalMappings, string source = null)
        {
            // Summary helpers log at Info, so they stay visible at the default level while
            // per-point details at Debug do not.
            if (!_isEnabled || LogLevel.Info > _currentLogLevel)
                return;

            Log(LogLevel.Info, "Vote table summary:", source);
            Log(LogLevel.Info, $"  Total reference points: {totalRefPoints}", source);
            Log(LogLevel.Info, $"  Total test points: {totalTestPoints}", source);
            Log(LogLevel.Info, $"  Total mappings: {totalMappings}", source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogFinalMatch(int refPointId, int testPointId, int voteCount, double residual,
                                     string source = null)
        {
            if (!_isEnabled || LogLevel.Info > _currentLogLevel)
                return;

            Log(LogLevel.Info, $"Final match: {refPointId} -> {testPointId}", source);
            Log(LogLevel.Info, $"  Votes: {voteCount}", source);
            Log(LogLevel.Info, $"  Residual: {residual:F4}", source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogRejectedMatch(int refPointId, int testPointId, string reason, string source = null)
        {
            if (!_isEnabled || LogLevel.Debug > _currentLogLevel)
                return;

            Log(LogLevel.Debug, $"Rejected match: {refPointId} -> {testPointId}", source);
            Log(LogLevel.Debug, $"  Rejection reason: {reason}", source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogFinalMatchSummary(int totalMatches, double avgResidual, double maxResidual,
                                           string source = null)
        {
            if (!_isEnabled || LogLevel.Info > _currentLogLevel)
                return;

            Log(LogLevel.Info, "Final match summary:", source);
            Log(LogLevel.Info, $"  Total matches: {totalMatches}", source);
            Log(LogLevel.Info, $"  Average residual: {avgResidual:F4}", source);
            Log(LogLevel.Info, $"  Maximum residual: {maxResidual:F4}", source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogChainMetrics(double chainScore, double shapeConsistency,
                                      double mappingCoherence, double topologicalConsistency,
                                      string source = null)
        {
            if (!_isEnabled || LogLevel.Info > _currentLogLevel)
                return;

            Log(LogLevel.Info, "Chain metrics:", source);
            Log(LogLevel.Info, $"  Chain score: {chainScore:F4}", source);
            Log(LogLevel.Info, $"  Shape consistency: {shapeConsistency:F4}", source);
            Log(LogLevel.Info, $"  Mapping coherence: {mappingCoherence:F4}", source);
            Log(LogLevel.Info, $"  Topological consistency: {topologicalConsistency:F4}", source);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogChainTriangle(int triangleId, int[] refVertexIds, int[] testVertexIds,
                                        List<string> mappingDisagreements = null, string source = null)
        {
            if (!_isEnabled || LogLevel.Debug > _currentLogLevel)
                return;

            Log(LogLevel.Debug, $"Chain triangle {triangleId}:", source);
            // string.Join lists the vertex ids comma-separated in array order.
            Log(LogLevel.Debug, $"  Reference vertices: {string.Join(", ", refVertexIds)}", source);
            Log(LogLevel.Debug, $"  Test vertices: {string.Join(", ", testVertexIds)}", source);

            // The disagreement heading is written only when at least one entry exists, so an empty
            // or null list adds no lines.
            if (mappingDisagreements != null && mappingDisagreements.Count > 0)
            {
                Log(LogLevel.Debug, $"  Mapping disagreements:", source);
                foreach (string disagreement in mappingDisagreements)
                {
                    Log(LogLevel.Debug, $"    {disagreement}", source);
                }
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void LogPointMappingInChain(int refPointId, List<int> testPointIds, string source = null)
        {
            if (!_isEnabled || LogLevel.Debug > _currentLogLevel)
                return;

            Log(LogLevel.Debug, $"Reference point {refPointId} mapping in chain:", source);
            // Logs how many test points the reference point maps to, then one line per id in list
            // order.
            Log(LogLevel.Debug, $"  Maps to {testPointIds.Count} test points", source);

            foreach (int testPointId in testPointIds)
            {
                Log(LogLevel.Debug, $"  -> {testPointId}", source);
            }
        }
    }
}
