using System.Collections.Generic;
using System.Diagnostics;

namespace Proc_Data
{
    /// <summary>
    /// Static convenience class for easy application-wide debug logging
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Initializes the logging system from config file
        /// </summary>
        /// <param name="logFilePath">Optional log file path to override config</param>
        /// <returns>True if initialization successful</returns>
        public static bool Initialize(string logFilePath = null)
        {
            // Touching Instance creates the settings on first use, which also deletes any existing
            // config file.
            var config = DebugLoggerConfig.Instance;

            // Use provided path or config path
            string path = !string.IsNullOrEmpty(logFilePath) ? logFilePath : (!string.IsNullOrEmpty(config.LogFilePath) ? config.LogFilePath : null);

            // Initialize the logger
            return DebugLogger.Instance.Initialize(path, config.GetLogLevelEnum(), config.UseBuffer);
        }

        /// <summary>
        /// Closes the logger and ensures all buffered messages are written
        /// </summary>
        public static void Close()
        {
            DebugLogger.Instance.Close();
        }

        /// <summary>
        /// Logs an error message
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="source">Optional source identifier</param>
        public static void Error(string message, string source = null)
        {
            // Every wrapper checks EnableLogging before calling DebugLogger, so with logging off
            // the message is never formatted or buffered by the logger.
            if (DebugLoggerConfig.Instance.EnableLogging)
                DebugLogger.Instance.LogError(message, source);
        }

        /// <summary>
        /// Logs a warning message
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="source">Optional source identifier</param>
        public static void Warning(string message, string source = null)
        {
            if (DebugLoggerConfig.Instance.EnableLogging)
                DebugLogger.Instance.LogWarning(message, source);
        }

        /// <summary>
        /// Logs an info message
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="source">Optional source identifier</param>
        public static void Info(string message, string source = null)
        {
            if (DebugLoggerConfig.Instance.EnableLogging)
                DebugLogger.Instance.LogInfo(message, source);
        }

        /// <summary>
        /// Logs a debug message
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="source">Optional source identifier</param>
        public static void Debug(string message, string source = null)
        {
            if (DebugLoggerConfig.Instance.EnableLogging)
                DebugLogger.Instance.LogDebug(message, source);
        }

        /// <summary>
        /// Logs a trace message
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="source">Optional source identifier</param>
        public static void Trace(string message, string source = null)
        {
            if (DebugLoggerConfig.Instance.EnableLogging)
                DebugLogger.Instance.LogTrace(message, source);
        }

        /// <summary>
        /// Starts a timed section
        /// </summary>
        /// <param name="sectionName">Name of the section</param>
        public static void StartSection(string sectionName)
        {
            if (DebugLoggerConfig.Instance.EnableLogging)
                DebugLogger.Instance.StartSection(sectionName);
        }

        /// <summary>
        /// Ends a timed section
        /// </summary>
        /// <param name="sectionName">Name of the section</param>
        public static void EndSection(string sectionName)
        {
            if (DebugLoggerConfig.Instance.EnableLogging)
                DebugLogger.Instance.EndSection(sectionName);
        }

        /// <summary>
        /// Logs triangle generation info
        /// </summary>
        public static void TriangleGeneration(int refTriangleCount, int testTriangleCount, string source = null)
        {
            // Category calls need both the master switch and their own flag; a category flag alone
            // logs nothing.
            if (DebugLoggerConfig.Instance.EnableLogging && DebugLoggerConfig.Instance.LogTriangleGeneration)
                DebugLogger.Instance.LogTriangleGeneration(refTriangleCount, testTriangleCount, source);
        }

        /// <summary>
        /// Logs triangle match details
        /// </summary>
        public static void TriangleMatch(int refTriangleId, int testTriangleId, double apDiff, double angleSim, double combinedQuality, string source = null)
        {
            if (DebugLoggerConfig.Instance.EnableLogging && DebugLoggerConfig.Instance.LogTriangleMatches)
                DebugLogger.Instance.LogTriangleMatch(refTriangleId, testTriangleId, apDiff, angleSim, combinedQuality, source);
        }

        /// <summary>
        /// Logs triangle match summary
        /// </summary>
        public static void TriangleMatchSummary(int totalMatches, string source = null)
        {
            // Shares LogTriangleMatches with TriangleMatch, so summary and details switch
            // together.
            if (DebugLoggerConfig.Instance.EnableLogging && DebugLoggerConfig.Instance.LogTriangleMatches)
                DebugLogger.Instance.LogTriangleMatchSummary(totalMatches, source);
        }

        /// <summary>
        /// Logs point mapping votes
        /// </summary>
        public static void PointMappingVotes(int refPointId, Dictionary<int, int> testPointVotes, string source = null)
        {
            if (DebugLoggerConfig.Instance.EnableLogging && DebugLoggerConfig.Instance.LogPointMappingVotes)
                DebugLogger.Instance.LogPointMappingVotes(refPointId, testPointVotes, source);
        }

        /// <summary>
        /// Logs vote table summary
        /// </summary>
        public static void VoteTableSummary(int totalRefPoints, int totalTestPoints, int totalMappings, string source = null)
        {
            // Shares LogPointMappingVotes with PointMappingVotes.
            if (DebugLoggerConfig.Instance.EnableLogging && DebugLoggerConfig.Instance.LogPointMappingVotes)
                DebugLogger.Instance.LogVoteTableSummary(totalRefPoints, totalTestPoints, totalMappings, source);
        }

        /// <summary>
        /// Logs a final accepted match
        /// </summary>
        public static void FinalMatch(int refPointId, int testPointId, int voteCount, double residual, string source = null)
        {
            if (DebugLoggerConfig.Instance.EnableLogging && DebugLoggerConfig.Instance.LogFinalMatches)
                DebugLogger.Instance.LogFinalMatch(refPointId, testPointId, voteCount, residual, source);
        }

        /// <summary>
        /// Logs a rejected match and reason
        /// </summary>
        public static void RejectedMatch(int refPointId, int testPointId, string reason, string source = null)
        {
            // Rejections share LogFinalMatches; they cannot be logged without accepted matches.
            if (DebugLoggerConfig.Instance.EnableLogging && DebugLoggerConfig.Instance.LogFinalMatches)
                DebugLogger.Instance.LogRejectedMatch(refPointId, testPointId, reason, source);
        }

        /// <summary>
        /// Logs a summary of all matching results
        /// </summary>
        public static void FinalMatchSummary(int totalMatches, double avgResidual, double maxResidual, string source = null)
        {
            if (DebugLoggerConfig.Instance.EnableLogging && DebugLoggerConfig.Instance.LogFinalMatches)
                DebugLogger.Instance.LogFinalMatchSummary(totalMatches, avgResidual, maxResidual, source);
        }

        /// <summary>
        /// Logs triangle chain verification metrics
        /// </summary>
        public static void ChainMetrics(double chainScore, double shapeConsistency, double mappingCoherence,
            double topologicalConsistency, string source = null)
        {
            if (DebugLoggerConfig.Instance.EnableLogging && DebugLoggerConfig.Instance.LogChainMetrics)
                DebugLogger.Instance.LogChainMetrics(chainScore, shapeConsistency, mappingCoherence,
                    topologicalConsistency, source);
        }

        /// <summary>
        /// Logs details about a triangle in the chain
        /// </summary>
        public static void ChainTriangle(int triangleId, int[] refVertexIds, int[] testVertexIds,
            List<string> mappingDisagreements = null, string source = null)
        {
            // mappingDisagreements may be null and is passed on unchanged.
            if (DebugLoggerConfig.Instance.EnableLogging && DebugLoggerConfig.Instance.LogChainMetrics)
                DebugLogger.Instance.LogChainTriangle(triangleId, refVertexIds, testVertexIds,
                    mappingDisagreements, source);
        }

        /// <summary>
        /// Logs details about point mapping in a chain
        /// </summary>
        public static void PointMappingInChain(int refPointId, List<int> testPointIds, string source = null)
        {
            if (DebugLoggerConfig.Instance.EnableLogging && DebugLoggerConfig.Instance.LogChainMetrics)
                DebugLogger.Instance.LogPointMappingInChain(refPointId, testPointIds, source);
        }
    }
}
