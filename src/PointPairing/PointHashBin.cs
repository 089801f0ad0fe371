using Proc_Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PointPairing
{
    public class PointHashBin : GeometricHashBin<PointData, int>
    {
        /// <summary>
        /// Distance threshold for potential matches
        /// </summary>
        public double DistanceTolerance { get; set; } = 0.005;

        /// <summary>
        /// Minimum number of matching distances required for a valid match
        /// </summary>
        public int MinMatchesRequired { get; set; } = 3;

        /// <summary>
        /// Bin identifier for a point pair distance
        /// </summary>
        protected override int CalculateBinKey(PointData point)
        {
            // In this case, we're not using this for individual points
            // but this method is required by the base class
            throw new NotSupportedException();
        }

        /// <summary>
        /// The neighbouring keys only; the caller adds the own key, so the primary bin is checked
        /// once.
        /// </summary>
        public override List<int> GetAdjacentBinKeys(int binKey)
        {
            // For distance-based binning, we want to check adjacent distance bins
            return new List<int> { binKey - 1, binKey + 1 };
        }

        /// <summary>
        /// Creates a distance-based hash for a set of points
        /// </summary>
        public Dictionary<(int Point1Id, int Point2Id), int> CreateDistanceHash(List<PointData> points)
        {
            var distanceHash = new Dictionary<(int, int), int>();

            for (int i = 0; i < points.Count - 1; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    double distance = points[i].Coordinates.GetDistanceTo(points[j].Coordinates);
                    int distanceBin = (int)(distance / BinSize);

                    // Add throws on a duplicate point Id within one list.
                    distanceHash.Add((points[i].Id, points[j].Id), distanceBin);
                }
            }

            return distanceHash;
        }

        /// <summary>
        /// Enum to control the depth and sophistication of match verification
        /// </summary>
        public enum MatchVerificationLevel
        {
            /// <summary>
            /// Only use distance matching (fastest, fewer verifications)
            /// </summary>
            None,

            /// <summary>
            /// Use frequency-based thresholding (default)
            /// </summary>
            Frequency,

            /// <summary>
            /// Use all verification techniques for maximum accuracy (slower)
            /// </summary>
            Comprehensive
        }

        /// <summary>
        /// Find potential point matches between two sets using configurable verification
        /// </summary>
        public Dictionary<int, List<int>> FindPotentialMatches(
    List<PointData> referencePoints,
    List<PointData> testPoints,
    MatchVerificationLevel verificationLevel = MatchVerificationLevel.Frequency)
        {
            // Create distance hashes for both point sets
            var refDistanceHash = CreateDistanceHash(referencePoints);
            var testDistanceHash = CreateDistanceHash(testPoints);

            // Initialize match dictionary
            var pointMatches = new Dictionary<int, List<int>>();

            // Track how many times each potential match appears
            var matchCounts = new Dictionary<(int, int), int>();

            // Initialize pointMatches dictionary with all reference points
            foreach (var refPoint in referencePoints)
            {
                // Seeding every reference Id is what lets the later filters add candidates at all,
                // since they skip unseeded Ids.
                pointMatches[refPoint.Id] = new List<int>();
            }

            // Group test pairs by their bin keys for faster lookup
            var testPairsByBin = CreatePairsByBinMapping(testDistanceHash);

            // For each reference pair, find matching test pairs
            foreach (var refPair in refDistanceHash)
            {
                int refBinKey = refPair.Value;
                var refPointIds = refPair.Key;

                // Get a list of bins to check (primary and adjacent bins)
                var binsToCheck = new List<int> { refBinKey };
                if (CheckAdjacentBins)
                {
                    binsToCheck.AddRange(GetAdjacentBinKeys(refBinKey));
                }

                // Check all applicable bins
                foreach (int binKey in binsToCheck)
                {
                    if (testPairsByBin.TryGetValue(binKey, out var testPairs))
                    {
                        foreach (var testPair in testPairs)
                        {
                            // This relies on enum order: Comprehensive is also at least Frequency,
                            // so it takes the counting path.
                            if (verificationLevel >= MatchVerificationLevel.Frequency)
                            {
                                // Use frequency-based verification
                                AddPairPointMatches(matchCounts, refPointIds.Point1Id, testPair.Item1);
                                AddPairPointMatches(matchCounts, refPointIds.Point1Id, testPair.Item2);
                                AddPairPointMatches(matchCounts, refPointIds.Point2Id, testPair.Item1);
                                AddPairPointMatches(matchCounts, refPointIds.Point2Id, testPair.Item2);
                            }
                            else
                            {
                                // Just use simple distance matching
                                AddIfNotExists(pointMatches, refPointIds.Point1Id, testPair.Item1);
                                AddIfNotExists(pointMatches, refPointIds.Point1Id, testPair.Item2);
                                AddIfNotExists(pointMatches, refPointIds.Point2Id, testPair.Item1);
                                AddIfNotExists(pointMatches, refPointIds.Point2Id, testPair.Item2);
                            }
                        }
                    }
                }
            }

            // If using frequency verification, apply thresholding
            if (verificationLevel >= MatchVerificationLevel.Frequency)
            {
                // This only runs after every pair is counted, because the threshold depends on the
                // global maximum count.
                ProcessMatchCounts(pointMatches, matchCounts);

                // If comprehensive verification is requested, apply additional checks
                if (verificationLevel == MatchVerificationLevel.Comprehensive)
                {
                    // This runs after thresholding, so it reorders and prunes only candidates that
                    // already passed the frequency filter.
                    ApplyAdvancedVerification(pointMatches, referencePoints, testPoints);
                }
            }

            return pointMatches;
        }

        #region Helper Methods

        /// <summary>
        /// Creates a dictionary mapping bin keys to lists of point pairs
        /// </summary>
        private Dictionary<int, List<(int, int)>> CreatePairsByBinMapping(
            Dictionary<(int, int), int> distanceHash)
        {
            var pairsByBin = new Dictionary<int, List<(int, int)>>();

            foreach (var kv in distanceHash)
            {
                int binKey = kv.Value;
                if (!pairsByBin.ContainsKey(binKey))
                    pairsByBin[binKey] = new List<(int, int)>();

                pairsByBin[binKey].Add(kv.Key);
            }

            return pairsByBin;
        }

        /// <summary>
        /// Increments the count for a point match pair
        /// </summary>
        private void AddPairPointMatches(Dictionary<(int, int), int> matchCounts, int refId, int testId)
        {
            var matchPair = (refId, testId);
            if (matchCounts.ContainsKey(matchPair))
                matchCounts[matchPair]++;
            else
                matchCounts[matchPair] = 1;
        }

        /// <summary>
        /// Add a point match if it doesn't exist already (for non-frequency approach)
        /// </summary>
        private void AddIfNotExists(Dictionary<int, List<int>> matches, int refId, int testId)
        {
            if (matches.ContainsKey(refId) && !matches[refId].Contains(testId))
            {
                matches[refId].Add(testId);
            }
        }

        /// <summary>
        /// Applies frequency threshold to finalize point matches
        /// </summary>
        private void ProcessMatchCounts(
            Dictionary<int, List<int>> pointMatches,
            Dictionary<(int, int), int> matchCounts)
        {
            // Only include match pairs that appear frequently enough
            // Calculate a dynamic threshold based on match distribution
            int maxMatches = matchCounts.Values.Count > 0 ? matchCounts.Values.Max() : 0;
            // With a maximum of 20 the threshold is max(3, 6) = 6. With no counts the threshold
            // falls to MinMatchesRequired and nothing passes.
            var frequencyThreshold = Math.Max(MinMatchesRequired, (int)(maxMatches * 0.3)); // Use at least 30% of max matches

            // The descending order only fixes the order of insertion into each list; ranking is
            // left to the caller or to advanced verification.
            var highConfidenceMatches = matchCounts
                .Where(kv => kv.Value >= frequencyThreshold)
                .OrderByDescending(kv => kv.Value);

            foreach (var match in highConfidenceMatches)
            {
                int refId = match.Key.Item1;
                int testId = match.Key.Item2;

                if (pointMatches.ContainsKey(refId) && !pointMatches[refId].Contains(testId))
                {
                    pointMatches[refId].Add(testId);
                }
            }
        }

        /// <summary>
        /// More sophisticated verification applied only when comprehensive verification is requested
        /// </summary>
        private void ApplyAdvancedVerification(
            Dictionary<int, List<int>> pointMatches,
            List<PointData> referencePoints,
            List<PointData> testPoints)
        {
            // Dictionaries by ID for faster lookups
            var refPointsById = referencePoints.ToDictionary(p => p.Id, p => p);
            var testPointsById = testPoints.ToDictionary(p => p.Id, p => p);

            // For better matching confidence, keep only the closest candidates
            foreach (var refId in pointMatches.Keys.ToList())
            {
                // Reference points with no surviving candidates are left with an empty list.
                if (pointMatches[refId].Count == 0)
                    continue;

                // Get reference point details
                var refPoint = refPointsById[refId];

                // Rank the matches by distance from the reference point
                var rankedMatches = pointMatches[refId]
                    .Select(testId => (TestId: testId,
                                      DistanceScore: refPoint.Coordinates.GetDistanceTo(
                                          testPointsById[testId].Coordinates)))
                    .OrderBy(item => item.DistanceScore)
                    .ToList();

                // Apply filtering based on distance statistics
                if (rankedMatches.Count > 3)
                {
                    // With a closest distance of 2.0 the cutoff is 2.6.
                    double distanceThreshold = rankedMatches[0].DistanceScore * 1.3; // Keep matches within 30% of closest

                    pointMatches[refId] = rankedMatches
                        .Where(m => m.DistanceScore <= distanceThreshold)
                        .Select(m => m.TestId)
                        .ToList();
                }
            }
        }

        #endregion

        /// <summary>
        /// Optimizes binning size based on the density of data
        /// </summary>
        public double DetermineBestBinSize(List<PointData> points)
        {
            // Calculate average distance between sampled points
            double avgNearestDistance = CalculateAverageNearestNeighborDistance(points);

            // Set bin size to about 1/10 of average distance, capped at 0.03
            return Math.Min(0.03, avgNearestDistance * 0.1);
        }

        private double CalculateAverageNearestNeighborDistance(List<PointData> points)
        {
            // With fewer than 2 points no distance exists, so a fixed fallback is used.
            if (points.Count < 2) return 0.1; // Default if not enough points

            double totalDist = 0;
            int count = 0;

            // Sample a subset of points for efficiency
            int sampleSize = Math.Min(20, points.Count);
            // Only the first 20 points are used, so the result depends on input order. It averages
            // all pairwise distances, not the nearest neighbours, so it exceeds a true
            // nearest-neighbour mean.
            var samplePoints = points.Take(sampleSize).ToList();

            for (int i = 0; i < samplePoints.Count - 1; i++)
            {
                for (int j = i + 1; j < samplePoints.Count; j++)
                {
                    totalDist += samplePoints[i].Coordinates.GetDistanceTo(samplePoints[j].Coordinates);
                    count++;
                }
            }

            return count > 0 ? totalDist / count : 0.1;
        }
    }
}
