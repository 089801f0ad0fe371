/*
 * Carries the data for three kinds of event: updated reference and test point lists, the progress
 * of one analysis iteration, and the end of an analysis with every iteration's result plus a final
 * one. Each class only keeps the values passed to its constructor in read-only properties.
 */
using System;
using System.Collections.Generic;
using Proc_Data;

namespace Proc
{
    public class PointsUpdatedEventArgs : EventArgs
    {
        public List<PointData> RefPoints { get; }
        public List<PointData> TestPoints { get; }

        public PointsUpdatedEventArgs(List<PointData> refPoints, List<PointData> testPoints)
        {
            // The lists are stored as given, not copied, so later changes made by the sender show
            // through to handlers.
            RefPoints = refPoints;
            TestPoints = testPoints;
        }
    }

    /// <summary>
    /// Step of the analysis that an AnalysisProgress event reports
    /// </summary>
    public enum AnalysisStage
    {
    }

    public class AnalysisProgressEventArgs : EventArgs
    {
        public int CurrentIteration { get; }
        public int TotalIterations { get; }
        public AnalysisStage Stage { get; }
        public ProcrustesResult Result { get; }
        public (double Mean, double StdDev, double MaxResidual) Statistics { get; }
        public int RemovedCount { get; }
        public int IncludedCount { get; }

        public AnalysisProgressEventArgs(
            int currentIteration, 
            int totalIterations, 
            AnalysisStage stage, 
            ProcrustesResult result,
            (double Mean, double StdDev, double MaxResidual)? statistics = null,
            int removedCount = 0,
            int includedCount = 0)
        {
            CurrentIteration = currentIteration;
            TotalIterations = totalIterations;
            Stage = stage;
            Result = result;
            // An omitted statistics tuple becomes (0, 0, 0), so a handler cannot tell missing
            // statistics from real zero values.
            Statistics = statistics ?? (0, 0, 0);
            RemovedCount = removedCount;
            IncludedCount = includedCount;
        }
    }

    public class AnalysisCompletedEventArgs : EventArgs
    {
        public List<ProcrustesResult> Results { get; }
        public ProcrustesResult FinalResult { get; }

        public AnalysisCompletedEventArgs(List<ProcrustesResult> results, ProcrustesResult finalResult)
        {
            Results = results;
            FinalResult = finalResult;
        }
    }
}
