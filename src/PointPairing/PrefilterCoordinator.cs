using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Proc_Data;
using PointPairing.PointCorrelationModels;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;

namespace PointPairing
{
    /// <summary>
    /// Coordinates the prefiltering process that reduces the search space
    /// before applying more sophisticated matching algorithms
    /// </summary>
    public class PrefilterCoordinator
    {
        private PointHashBin pointHashBin;
        private LineHashBin lineHashBin;
        private double binSize = 0.01;

        /// <summary>
        /// Level of prefiltering to apply
        /// </summary>
        public PrefilterLevel FilterLevel { get; set; } = PrefilterLevel.Standard;
        
        /// <summary>
        /// Minimum number of points needed to apply prefilter optimization
        /// </summary>
        public int MinPointsForFiltering { get; set; } = 10;
        
        /// <summary>
        /// Default bin size for spatial hashing
        /// </summary>
        public double BinSize
        {
            get => binSize;
            set
            {
                // The field is always set, even while the bins are null, so the constructor can
                // seed both bins from it. The 0.01 default must stay larger than zero only if the
                // hash bins require that; nothing here checks the value.
                binSize = value;
                if (pointHashBin != null) pointHashBin.BinSize = value;
                if (lineHashBin != null) lineHashBin.BinSize = value;
            }
        }
        
        /// <summary>
        /// Whether to check adjacent bins for potential matches
        /// </summary>
        public bool CheckAdjacentBins 
        { 
            // The fallbacks 0.005 and 3 apply only when pointHashBin is null. The constructor
            // always creates it, so after construction these getters read the hash bin's own
            // values.
            get => pointHashBin?.CheckAdjacentBins ?? true;
            set
            {
                if (pointHashBin != null) pointHashBin.CheckAdjacentBins = value;
                if (lineHashBin != null) lineHashBin.CheckAdjacentBins = value;
            }
        }
        
        /// <summary>
        /// Distance tolerance used for point prefiltering
        /// </summary>
        public double DistanceTolerance 
        { 
            get => pointHashBin?.DistanceTolerance ?? 0.005;
            set
            {
                // Only the point hash bin takes this value. Line filtering uses the
                // lineLengthTolerance argument instead.
                if (pointHashBin != null) pointHashBin.DistanceTolerance = value;
            }
        }
        
        /// <summary>
        /// Minimum number of matches required for a point to be considered a potential match
        /// </summary>
        public int MinMatchesRequired 
        { 
            get => pointHashBin?.MinMatchesRequired ?? 3;
            set
            {
                if (pointHashBin != null) pointHashBin.MinMatchesRequired = value;
            }
        }
        
        /// <summary>
        /// Progress reporting event
        /// </summary>
        public event EventHandler<ProgressEventArgs> ProgressChanged;
        
        /// <summary>
        /// Statistics about the last prefiltering run
        /// </summary>
        public PrefilterStatistics LastRunStatistics { get; private set; }
        
        /// <summary>
        /// Creates a new instance of the prefilter coordinator
        /// </summary>
        public PrefilterCoordinator()
        {
            // Both bins begin with the default bin size and adjacent-bin checking on.
            // DistanceTolerance and MinMatchesRequired are left to PointHashBin's own defaults.
            pointHashBin = new PointHashBin
            {
                BinSize = BinSize,
                CheckAdjacentBins = true
            };
            
            lineHashBin = new LineHashBin
            {
                BinSize = BinSize,
                CheckAdjacentBins = true
            };
        }
        
        /// <summary>
        /// Filters potential point matches using spatial hashing
        /// </summary>
        /// <param name="referencePoints">Reference point set</param>
        /// <param name="testPoints">Test point set</param>
        /// <returns>Dictionary mapping reference point ID to list of potential test point IDs</returns>
        public Dictionary<int, List<int>> FilterPotentialMatches(
            List<PointData> referencePoints,
            List<PointData> testPoints)
        {
            var sw = new Stopwatch();
            sw.Start();
            
            // Get statistics about input sets
            LastRunStatistics = new PrefilterStatistics
            {
                OriginalReferencePointCount = referencePoints.Count,
                OriginalTestPointCount = testPoints.Count
            };
            
            // Log filtering level
            ReportProgress($"Starting point prefiltering with level {FilterLevel}");
            
            // Apply the selected filtering level
            Dictionary<int, List<int>> potentialMatches;
        
            // Basic, Standard and Comprehensive differ only in the verification level passed to
            // the hash bin. Any other value is treated like Standard.
            switch (FilterLevel)
            {
                case PrefilterLevel.None:
                    // No filtering - consider all points a potential match
                    potentialMatches = CreateFullCrossReferenceMatches(referencePoints, testPoints);
                    break;
                    
                case PrefilterLevel.Basic:
                    // Use spatial hashing with basic verification
                    potentialMatches = pointHashBin.FindPotentialMatches(
                        referencePoints, testPoints, 
                        PointHashBin.MatchVerificationLevel.None);
                    break;
                    
                case PrefilterLevel.Standard:
                    // Use spatial hashing with standard verification
                    potentialMatches = pointHashBin.FindPotentialMatches(
                        referencePoints, testPoints, 
                        PointHashBin.MatchVerificationLevel.Frequency);
                    break;
                    
                case PrefilterLevel.Comprehensive:
                    // Use spatial hashing with comprehensive verification
                    potentialMatches = pointHashBin.FindPotentialMatches(
                        referencePoints, testPoints, 
                        PointHashBin.MatchVerificationLevel.Comprehensive);
                    break;
                    
                default:
                    potentialMatches = pointHashBin.FindPotentialMatches(
                        referencePoints, testPoints, 
                        PointHashBin.MatchVerificationLevel.Frequency);
                    break;
            }
            
            // Count matches
            int totalPotentialMatches = potentialMatches.Values.Sum(list => list.Count);
            
            // Calculate statistics
            LastRunStatistics.PotentialMatchesFound = totalPotentialMatches;
            // A reference point counts as retained only if its list is not empty. Keys with empty
            // lists are not counted.
            LastRunStatistics.FilteredReferencePointCount = potentialMatches.Count(kv => kv.Value.Count > 0);
            // Distinct is needed because one test point may be a candidate for several reference
            // points.
            LastRunStatistics.FilteredTestPointCount = potentialMatches.Values.SelectMany(list => list).Distinct().Count();
            
            sw.Stop();
            LastRunStatistics.FilteringTimeMs = sw.Elapsed.TotalMilliseconds;
            
            // Log results
            ReportProgress($"Point prefiltering completed: {LastRunStatistics}");
            
            return potentialMatches;
        }
        
        /// <summary>
        /// Creates a full cross-reference between all reference and test points
        /// </summary>
        private Dictionary<int, List<int>> CreateFullCrossReferenceMatches(
            List<PointData> referencePoints, 
            List<PointData> testPoints)
        {
            var result = new Dictionary<int, List<int>>();
            
            foreach (var refPoint in referencePoints)
            {
                // A new list is created for each reference point, so changing one entry's
                // candidates does not affect the others. A duplicate reference Id overwrites the
                // earlier entry.
                result[refPoint.Id] = testPoints.Select(p => p.Id).ToList();
            }
            
            return result;
        }
        
        /// <summary>
        /// Applies prefiltering to a correlation model
        /// </summary>
        /// <param name="model">Correlation model to use</param>
        /// <param name="referencePoints">Reference points</param>
        /// <param name="testPoints">Test points</param>
        /// <returns>Correlation results</returns>
        public (List<PointData> reference, List<PointData> test) ApplyPrefilterToModel(
            IPointCorrelationModel model,
            List<PointData> referencePoints,
            List<PointData> testPoints)
        {
            // Pass through any progress events from the model
            model.ProgressChanged += (sender, e) => ProgressChanged?.Invoke(this, e);
            
            // Only apply prefiltering for appropriate point counts
            if (FilterLevel == PrefilterLevel.None ||
                referencePoints.Count <= MinPointsForFiltering ||
                testPoints.Count <= MinPointsForFiltering)
            {
                ReportProgress($"Skipping filtering due to small point count before filtering (Ref: {referencePoints.Count}, Test: {testPoints.Count}), Filtering FilterLevel: {FilterLevel.ToString()}");
                // Use the model directly without filtering
                return model.CorrelatePointSets(referencePoints, testPoints);
            }
            
            // Check if we should automatically determine a better bin size
            if (referencePoints.Count >= 20 && BinSize > 0.03)
            {
                var optimalBinSize = pointHashBin.DetermineBestBinSize(referencePoints);
                ReportProgress($"Automatically determined better bin size: {BinSize:F3} -> {optimalBinSize:F3}");
                BinSize = optimalBinSize;
            }
            
            // Get potential matches using spatial hashing
            var potentialMatches =
                FilterPotentialMatches(referencePoints, testPoints);

            // Check potential match count - if too low, the prefilter may have failed
            int potentialMatchCount = potentialMatches.Values.Sum(list => list.Count);
            // Fallback threshold is twice the smaller set's size. Example: 50 reference and 40
            // test points require at least 80 candidate pairs. Fewer than that means the hash
            // probably missed true matches, so the model gets the unfiltered sets.
            if (potentialMatchCount < Math.Min(referencePoints.Count, testPoints.Count) * 2)
            {
                // Too few potential matches - prefilter may have failed
                ReportProgress("WARNING: Prefilter found too few potential matches. Falling back to standard processing.");
                return model.CorrelatePointSets(referencePoints, testPoints);
            }
            
            // Create filtered point sets containing only points with at least one potential match
            var filteredReferencePoints = referencePoints
                .Where(p => potentialMatches.ContainsKey(p.Id) && potentialMatches[p.Id].Count > 0)
                .ToList();
                
            // Get the set of test points that are potential matches
            var potentialTestIds = new HashSet<int>();
            // This collects each distinct test Id that any reference point proposed. Test points
            // that no reference point proposed are excluded from the model input.
            foreach (var matchList in potentialMatches.Values)
            {
                foreach (var testId in matchList)
                {
                    potentialTestIds.Add(testId);
                }
            }
            
            var filteredTestPoints = testPoints
                .Where(p => potentialTestIds.Contains(p.Id))
                .ToList();
            
            ReportProgress($"Applying model to filtered point sets: {filteredReferencePoints.Count}/{referencePoints.Count} reference points, {filteredTestPoints.Count}/{testPoints.Count} test points");
            
            // Apply correlation on filtered point sets
            return model.CorrelatePointSets(filteredReferencePoints, filteredTestPoints);
        }
        
        /// <summary>
        /// Applies prefiltering to line segments
        /// </summary>
        public (List<PointLine> referenceLines, List<PointLine> testLines) ApplyPrefilterToLines(
            List<PointLine> referenceLines,
            List<PointLine> testLines,
            double lineLengthTolerance)
        {
            // Only apply prefiltering for appropriate line counts
            if (FilterLevel == PrefilterLevel.None ||
                referenceLines.Count <= MinPointsForFiltering ||
                testLines.Count <= MinPointsForFiltering)
            {
                // When filtering is skipped, the caller's own lists are returned, not copies.
                ReportProgress($"Skipping line filtering due to small line count before filtering (Ref: {referenceLines.Count}, Test: {testLines.Count}), Filtering FilterLevel: {FilterLevel.ToString()}");
                // Return original line sets
                return (referenceLines, testLines);
            }
            
            ReportProgress($"Starting line prefiltering on {referenceLines.Count}/{testLines.Count} lines");
            
            // Filter reference lines - keep only those that have at least one similar-length test line
            var filteredReferenceLines = new List<PointLine>();
            var filteredTestLines = new List<PointLine>();
            
            foreach (var refLine in referenceLines)
            {
                // Every reference line scans the whole test set here, so the loop costs roughly
                // referenceCount × testCount comparisons, depending on FindSimilarLengthLines.
                var potentialTestLines = lineHashBin.FindSimilarLengthLines(
                    testLines, refLine, lineLengthTolerance);
                
                if (potentialTestLines.Count > 0)
                {
                    filteredReferenceLines.Add(refLine);
                    // The same test line can be added once per matching reference line. The
                    // duplicates are removed after the loop.
                    filteredTestLines.AddRange(potentialTestLines);
                }
            }
            
            // Remove duplicates from filtered test lines
            filteredTestLines = filteredTestLines.Distinct().ToList();
            
            ReportProgress($"Line filtering reduced sets from {referenceLines.Count}/{testLines.Count} to {filteredReferenceLines.Count}/{filteredTestLines.Count}");
            
            return (filteredReferenceLines, filteredTestLines);
        }
        
        /// <summary>
        /// Reports progress for prefiltering operations
        /// </summary>
        private void ReportProgress(string message)
        {
            // Progress value is always 0. These events carry messages only, not a completion
            // fraction.
            ProgressChanged?.Invoke(this, new ProgressEventArgs(message, 0));
        }
    }
}
