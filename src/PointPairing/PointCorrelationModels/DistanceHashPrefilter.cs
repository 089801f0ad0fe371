using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;
using Proc_Data;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// A preprocessing filter that uses distance hashing to quickly identify potential 
    /// point matches before running a more sophisticated pair correlation model.
    /// </summary>
    public class DistanceHashPrefilter
    {
        /// <summary>
        /// Gets or sets the minimum number of matches required for a point pair to be considered.
        /// </summary>
        public int MinMatchesRequired { get; set; }

        /// <summary>
        /// Gets or sets the distance tolerance for the preliminary filter.
        /// Larger values are more permissive but slower.
        /// </summary>
        public double DistanceTolerance { get; set; }

        /// <summary>
        /// Gets or sets the level of prefiltering to apply.
        /// </summary>
        public PrefilterLevel FilterLevel { get; set; }

        /// <summary>
        /// Gets or sets the minimum number of points to use the prefilter.
        /// For smaller point sets, the overhead might not be worth it.
        /// </summary>
        public int MinPointsForFiltering { get; set; }

        /// <summary>
        /// Gets or sets the bin size used for distance hashing.
        /// </summary>
        public double BinSize
        {
            get => binSize;
            set
            {
                binSize = value;
                // The hasher keeps its own copy of the bin size, so each change is passed on to
                // keep the two in step.
                if (hasher != null)
                    hasher.BinSize = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to check adjacent hash bins (more thorough but slower).
        /// </summary>
        public bool CheckAdjacentBins
        {
            // With no hasher this reports true, and the setter then has nowhere to store the
            // value.
            get => hasher?.CheckAdjacentBins ?? true; // Default to true
            set
            {
                if (hasher != null)
                    hasher.CheckAdjacentBins = value;
            }
        }

        private DistanceHashBinner hasher;
        private double binSize;

        /// <summary>
        /// Initializes a new instance of the DistanceHashPrefilter class.
        /// </summary>
        public DistanceHashPrefilter()
        {
            MinMatchesRequired = 3;
            DistanceTolerance = 0.005;
            FilterLevel = PrefilterLevel.Standard;
            MinPointsForFiltering = 10;
            binSize = 0.01; // Default bin size in meters (1cm)

            hasher = new DistanceHashBinner();

            // Apply the bin size
            hasher.BinSize = BinSize;

            // Set more permissive options for the hasher
            if (hasher != null)
            {
                hasher.BinSize = BinSize;
                hasher.CheckAdjacentBins = true; // Always check adjacent bins
            }
        }
        /// <summary>
        /// Event that is raised to report progress during prefiltering.
        /// </summary>
        public event EventHandler<ProgressEventArgs> ProgressChanged;

        /// <summary>
        /// Gets statistics about the most recent filtering operation.
        /// </summary>
        public PrefilterStatistics LastRunStatistics { get; private set; }

        /// <summary>
        /// Filters the reference and test point sets to create potential point pairs.
        /// </summary>
        /// <param name="referencePoints">Reference point set.</param>
        /// <param name="testPoints">Test point set.</param>
        /// <returns>A dictionary mapping reference point IDs to lists of potential test point IDs.</returns>
        public Dictionary<int, List<int>> FilterPotentialMatches(
            List<PointData> referencePoints, List<PointData> testPoints)
        {
            var sw = new Stopwatch();
            sw.Start();

            // Initialize statistics
            LastRunStatistics = new PrefilterStatistics
            {
                OriginalReferencePointCount = referencePoints.Count,
                OriginalTestPointCount = testPoints.Count
            };

            ReportProgress($"Starting prefilter with {FilterLevel} level...");

            // Configure hasher for appropriate sensitivity
            hasher.BinSize = BinSize;
            // Any value set through CheckAdjacentBins is overwritten here, so every run checks
            // adjacent bins.
            hasher.CheckAdjacentBins = true; // Always check adjacent bins

            // Apply the prefiltering based on the selected level
            Dictionary<int, List<int>> potentialMatches;
            if (FilterLevel == PrefilterLevel.Basic)
            {
                // Basic level: just use the distance hash with adjacent bins
                potentialMatches = hasher.FindPotentialMatches(
                    referencePoints, testPoints, DistanceTolerance);
            }
            else // Standard or Comprehensive
            {
                // For Standard and Comprehensive, use the distance hash first
                potentialMatches = hasher.FindPotentialMatches(
                    referencePoints, testPoints, DistanceTolerance);

                // Apply additional filtering for Comprehensive level
                if (FilterLevel == PrefilterLevel.Comprehensive)
                {
                    // Additional filtering for Comprehensive level
                    FilterIsolatedPoints(potentialMatches, referencePoints, testPoints);
                }
            }

            // Update statistics
            int totalPotentialMatches = potentialMatches.Values.Sum(list => list.Count);
            LastRunStatistics.PotentialMatchesFound = totalPotentialMatches;
            // Only reference IDs with at least one candidate are counted; the test count is the
            // number of distinct test IDs across all lists.
            LastRunStatistics.FilteredReferencePointCount = potentialMatches.Count(
                kv => kv.Value.Count > 0);
            LastRunStatistics.FilteredTestPointCount = potentialMatches.Values
                .SelectMany(list => list)
                .Distinct()
                .Count();

            sw.Stop();
            LastRunStatistics.FilteringTimeMs = sw.Elapsed.TotalMilliseconds;

            ReportProgress($"Prefilter complete: {LastRunStatistics}");

            return potentialMatches;
        }

        /// <summary>
        /// Applies the prefilter and then executes the specified point pair correlation model
        /// on the filtered point sets.
        /// </summary>
        /// <param name="model">The point pair correlation model to execute.</param>
        /// <param name="referencePoints">Reference point set.</param>
        /// <param name="testPoints">Test point set.</param>
        /// <returns>A tuple containing the final filtered point sets.</returns>
        public (List<PointData> RefPoints, List<PointData> TestPoints) ApplyPrefilterToModel(
            IPointCorrelationModel model, List<PointData> referencePoints, List<PointData> testPoints)
        {
            // Subscribe to the model's progress events
            model.ProgressChanged += (sender, e) => ProgressChanged?.Invoke(this, e);

            // Check if we should apply the filter
            if (FilterLevel == PrefilterLevel.None ||
                referencePoints.Count <= MinPointsForFiltering ||
                testPoints.Count <= MinPointsForFiltering)
            {
                ReportProgress($"Prefilter not applied (level: {FilterLevel}, points: {referencePoints.Count}/{testPoints.Count})");
                return model.CorrelatePointSets(referencePoints, testPoints);
            }

            // Auto-determine optimal bin size based on point density
            if (referencePoints.Count >= 20 && BinSize > 0.03)
            {
                // DetermineBestBinSize also writes the new size into the hasher; the BinSize
                // assignment below stores it in this instance so both hold the same value.
                double optimalBinSize = DetermineBestBinSize(referencePoints);
                ReportProgress($"Automatically adjusting bin size from {BinSize:F4} to {optimalBinSize:F4} based on point density");
                BinSize = optimalBinSize;
            }
            // Apply the prefilter
            var potentialMatches = FilterPotentialMatches(referencePoints, testPoints);

            // Check if we got enough potential matches
            int matchCount = potentialMatches.Values.Sum(list => list.Count);
            // The full model runs instead when the filter yields fewer than two candidate pairs
            // per point of the smaller set; with 50 reference and 40 test points, fewer than 80
            // pairs means the unfiltered sets are used.
            if (matchCount < Math.Min(referencePoints.Count, testPoints.Count) * 2)
            {
                ReportProgress("Warning: Prefilter found too few potential matches, reverting to full model");
                return model.CorrelatePointSets(referencePoints, testPoints);
            }

            // Extract the filtered point sets
            var filteredRefPoints = referencePoints
                .Where(p => potentialMatches.ContainsKey(p.Id) && potentialMatches[p.Id].Count > 0)
                .ToList();

            HashSet<int> potentialTestIds = new HashSet<int>();
            foreach (var entry in potentialMatches)
            {
                foreach (var testId in entry.Value)
                {
                    potentialTestIds.Add(testId);
                }
            }

            var filteredTestPoints = testPoints
                .Where(p => potentialTestIds.Contains(p.Id))
                .ToList();

            ReportProgress($"Prefilter reduced points: {referencePoints.Count} → {filteredRefPoints.Count} ref, {testPoints.Count} → {filteredTestPoints.Count} test");

            // Run the model on the filtered point sets
            return model.CorrelatePointSets(filteredRefPoints, filteredTestPoints);
        }

        // Helper method to increment match counts
        private void IncrementMatchCount(Dictionary<(int, int), int> matchCounts, int refId, int testId)
        {
            var key = (refId, testId);
            if (matchCounts.ContainsKey(key))
                matchCounts[key]++;
            else
                matchCounts[key] = 1;
        }

        // Method to find matches between distance hash bins
        private void FindMatchesInDistanceHash(
            Dictionary<(int, int), int> refDistanceHash,
            Dictionary<(int, int), int> testDistanceHash,
            Dictionary<(int, int), int> matchCounts)
        {
            // For each ref point in hash
            foreach (var refEntry in refDistanceHash)
            {
                int refBinValue = refEntry.Value;
                var refPointIds = refEntry.Key;

                // For each test point in hash
                foreach (var testEntry in testDistanceHash)
                {
                    int testBinValue = testEntry.Value;
                    var testPointIds = testEntry.Key;

                    // Calculate bin difference
                    int binDifference = Math.Abs(refBinValue - testBinValue);

                    // Check if within tolerance
                    if (binDifference <= Math.Max(1, (int)(DistanceTolerance / BinSize))) // Allow 1 bin more
                    {
                        // Count matches in all 4 combinations
                        IncrementMatchCount(matchCounts, refPointIds.Item1, testPointIds.Item1);
                        IncrementMatchCount(matchCounts, refPointIds.Item1, testPointIds.Item2);
                        IncrementMatchCount(matchCounts, refPointIds.Item2, testPointIds.Item1);
                        IncrementMatchCount(matchCounts, refPointIds.Item2, testPointIds.Item2);
                    }
                }
            }
        }

        // Method to build potential matches from match counts
        private void BuildPotentialMatches(
            Dictionary<(int, int), int> matchCounts,
            Dictionary<int, List<int>> potentialMatches)
        {
            int maxCount = matchCounts.Values.Count > 0 ? matchCounts.Values.Max() : 0;
            // The threshold is the larger of MinMatchesRequired and 30% of the highest count,
            // truncated: a top count of 25 gives 7, and with the default of 3 a top count of 9
            // still gives 3.
            int frequencyThreshold = Math.Max(MinMatchesRequired, (int)(maxCount * 0.3));

            ReportProgress($"Building potential matches with frequency threshold: {maxCount} * 0.3 = {frequencyThreshold}");


            var topMatchesByFrequency = matchCounts
                .Where(kv => kv.Value >= frequencyThreshold)
                .OrderByDescending(kv => kv.Value)
                .ToList();

            foreach (var entry in topMatchesByFrequency)
            {
                int refId = entry.Key.Item1;
                int testId = entry.Key.Item2;

                // Add to potential matches if not already there
                if (potentialMatches.ContainsKey(refId) && !potentialMatches[refId].Contains(testId))
                {
                    potentialMatches[refId].Add(testId);
                }
            }
        }

        // Method to filter isolated points
        private void FilterIsolatedPoints(
            Dictionary<int, List<int>> potentialMatches,
            List<PointData> referencePoints,
            List<PointData> testPoints)
        {
            // Create dictionaries for quick point lookup
            var refPointsById = referencePoints.ToDictionary(p => p.Id, p => p);
            var testPointsById = testPoints.ToDictionary(p => p.Id, p => p);

            // Process each reference point
            foreach (int refId in new List<int>(potentialMatches.Keys))
            {
                if (potentialMatches[refId].Count == 0)
                    continue;

                // Every reference and test ID held in potentialMatches must exist in the given
                // lists, or these lookups throw; duplicate IDs in either list make ToDictionary
                // throw above.
                var refPoint = refPointsById[refId];

                // Get distances to all potential matches
                var distances = potentialMatches[refId]
                    .Select(testId => (TestId: testId, Distance: refPoint.Coordinates.GetDistanceTo(testPointsById[testId].Coordinates)))
                    .OrderBy(item => item.Distance)
                    .ToList();

                // If we have enough matches, keep only those with similar distances
                if (distances.Count > 3)
                {
                    // Get threshold based on closest match
                    double distanceThreshold = distances[0].Distance * 1.3; // Allow 30% more than the closest

                    // Keep only matches close to the closest one
                    potentialMatches[refId] = distances
                        .Where(item => item.Distance <= distanceThreshold)
                        .Select(item => item.TestId)
                        .ToList();
                }
            }
        }

        public double DetermineBestBinSize(List<PointData> points)
        {
            // Calculate average distance between sampled points
            double avgPairDist = CalculateAveragePairwiseDistance(points);

            // Base bin size on the average distance
            // Using 10% of the average distance, capped at 0.03
            double suggestedBinSize = Math.Min(0.03, avgPairDist * 0.1);

            // Apply the bin size and return it
            hasher.BinSize = suggestedBinSize;
            return suggestedBinSize;
        }

        private double CalculateAveragePairwiseDistance(List<PointData> points)
        {
            if (points.Count < 2)
                return 0.1; // Default for insufficient points

            double totalDist = 0;
            int count = 0;

            // Sample points up to 20 to calculate the average distance over all pairs
            int sampleSize = Math.Min(20, points.Count);
            // Only the first 20 points in list order are sampled, giving at most 190 pairs, so the
            // cost stays fixed however large the set is; the estimate reflects only those points.
            var samplePoints = points.Take(sampleSize).ToList();

            for (int i = 0; i < samplePoints.Count - 1; i++)
            {
                for (int j = i + 1; j < samplePoints.Count; j++)
                {
                    totalDist += samplePoints[i].Coordinates.GetDistanceTo(samplePoints[j].Coordinates);
                    count++;
                }
            }

            // Reaching here with count 0 is impossible because the guard above needs at least two
            // points, so at least one pair is always summed.
            return count > 0 ? totalDist / count : 0.1;
        }

        /// <summary>
        /// Reports progress to listeners.
        /// </summary>
        /// <param name="message">The message to report.</param>
        private void ReportProgress(string message)
        {
            // Progress is always reported as 0; only the message carries information.
            ProgressChanged?.Invoke(this, new ProgressEventArgs(message, 0));
        }
    }
}
