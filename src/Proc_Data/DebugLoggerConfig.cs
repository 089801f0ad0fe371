using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Proc_Data
{
    /// <summary>
    /// Logger configuration optimized for intensive iterative logging; all log statements are turnable on and off by the EnableLogging switch
    /// </summary>
    public class DebugLoggerConfig
    {
        // Configuration properties
        public bool EnableLogging { get; set; }
        /// <summary>
        /// Empty by default; Log.Initialize treats an empty path as absent and passes null to the
        /// logger.
        /// </summary>
        public string LogFilePath { get; set; }
        /// <summary>
        /// Parsed case-insensitively by GetLogLevelEnum; any name that is not a LogLevel member
        /// falls back to Info.
        /// </summary>
        public string LogLevel { get; set; }
        public bool UseBuffer { get; set; }
        /// <summary>
        /// Milliseconds; only set here and carried through serialization, the shown code never
        /// reads it.
        /// </summary>
        public int BufferFlushIntervalMs { get; set; }

        // Advanced configuration
        public bool LogTriangleGeneration { get; set; }
        /// <summary>
        /// Also gates TriangleMatchSummary, not only per-match lines.
        /// </summary>
        public bool LogTriangleMatches { get; set; }
        /// <summary>
        /// Also gates VoteTableSummary.
        /// </summary>
        public bool LogPointMappingVotes { get; set; }
        /// <summary>
        /// Gates accepted matches, rejected matches and the final summary together.
        /// </summary>
        public bool LogFinalMatches { get; set; }
        /// <summary>
        /// Gates chain metrics, chain triangles and point mappings in a chain.
        /// </summary>
        public bool LogChainMetrics { get; set; }

        // Default configuration file path
        private static string GetDefaultConfigPath()
        {
            // Resolves under the roaming application data folder of the current user, so each user
            // gets a separate file.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QUASATO", "QUASATO", "log_config.xml");
        }

        #region Static Instance and Methods

        /// <summary>
        /// Singleton instance of the debug logger configuration
        /// </summary>
        private static DebugLoggerConfig _instance = null;
        /// <summary>
        /// Guards only the first creation of _instance; reads after that take no lock.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Gets the singleton instance of the debug logger configuration
        /// </summary>
        public static DebugLoggerConfig Instance
        {
            // Double-checked lazy creation: the outer test skips the lock once loaded, the inner
            // test stops two threads that both saw null from each building an instance.
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = LoadConfig();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Constructor for debug logger configuration
        /// </summary>
        private DebugLoggerConfig()
        {
            // Set default values
            EnableLogging = false;
            // Defaults leave EnableLogging off, so every Log call is a no-op until it is switched
            // on in code.
            LogFilePath = "";
            LogLevel = "DEBUG";
            UseBuffer = true;
            BufferFlushIntervalMs = 5000;
            LogTriangleGeneration = true;
            LogTriangleMatches = true;
            LogPointMappingVotes = true;
            LogFinalMatches = true;
            LogChainMetrics = true;
        }

        /// <summary>
        /// Deletes any existing configuration file and creates the default configuration
        /// </summary>
        public static DebugLoggerConfig LoadConfig(string configPath = null)
        {
            // A null or empty argument means the per-user default path.
            if (string.IsNullOrEmpty(configPath))
            {
                configPath = GetDefaultConfigPath();
            }

            try
            {
                // The file is only deleted, never read, so the returned settings are always the
                // constructor defaults whatever was saved before.
                if (File.Exists(configPath))
                {
                    // Delete existing config file to start fresh with each run
                    File.Delete(configPath);
                    System.Diagnostics.Debug.WriteLine($"Deleted existing log configuration file: {configPath}");
                }
            }
            catch (Exception ex)
            {
                // A failed delete is reported and ignored; defaults are still returned.
                System.Diagnostics.Debug.WriteLine($"Error deleting logger config: {ex.Message}");
            }

            // Create default instance with fresh empty values
            return new DebugLoggerConfig();
        }

        /// <summary>
        /// Saves configuration to file
        /// </summary>
        public bool SaveConfig(string configPath = null)
        {
            // Null or empty writes to the same default path that LoadConfig deletes, so a saved
            // file does not survive the next load.
            if (string.IsNullOrEmpty(configPath))
            {
                configPath = GetDefaultConfigPath();
            }

            try
            {
                // Ensure directory exists
                string directory = Path.GetDirectoryName(configPath);
                // GetDirectoryName yields empty for a bare file name; then the file goes to the
                // working directory and no folder is created.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Serialize and write
                using (FileStream fs = new FileStream(configPath, FileMode.Create))
                {
                    // XmlSerializer needs a parameterless constructor; it is private here, so this
                    // call fails and SaveConfig returns false through the catch.
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(DebugLoggerConfig));
                    serializer.Serialize(fs, this);
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving logger config: {ex.Message}");
                // Any I/O or serialization error is swallowed and reported only by the false
                // return.
                return false;
            }
        }

        /// <summary>
        /// Converts the string LogLevel to the enum value
        /// </summary>
        public DebugLogger.LogLevel GetLogLevelEnum()
        {
            // ignoreCase true, so "debug" and "DEBUG" both parse.
            if (Enum.TryParse<DebugLogger.LogLevel>(LogLevel, true, out var result))
            {
                return result;
            }
            return DebugLogger.LogLevel.Info;
        }

        #endregion
    }
}
