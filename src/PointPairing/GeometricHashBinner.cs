using Proc_Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PointPairing
{
    /// <summary>
    /// Base class for binning geometric items based on their properties to enable efficient matching
    /// </summary>
    /// <typeparam name="TItem">The type of geometric item being binned (Triangle, PointLine, etc.)</typeparam>
    /// <typeparam name="TBinKey">The type used for bin keys</typeparam>
    public abstract class GeometricHashBinner<TItem, TBinKey>
    {
        /// <summary>
        /// Size of each bin along the binning dimension
        /// </summary>
        public double BinSize { get; set; } = 0.01;

        /// <summary>
        /// Whether to check adjacent bins for potential matches
        /// </summary>
        public bool CheckAdjacentBins { get; set; } = true;

        /// <summary>
        /// Gets the bin key for an item
        /// </summary>
        protected abstract TBinKey CalculateBinKey(TItem item);

        /// <summary>
        /// Gets adjacent bin keys for a given bin
        /// </summary>
        public abstract List<TBinKey> GetAdjacentBinKeys(TBinKey binKey);

        /// <summary>
        /// Bins items into a dictionary keyed by the bin key
        /// </summary>
        public Dictionary<TBinKey, List<TItem>> BinItems(List<TItem> items)
        {
            // Items whose keys collide share one list in insertion order; an empty input gives an
            // empty dictionary.
            var binnedItems = new Dictionary<TBinKey, List<TItem>>();

            foreach (var item in items)
            {
                // Each item is binned exactly once, so subclasses that cannot key single items
                // throw here for any non-empty list.
                var key = CalculateBinKey(item);

                if (!binnedItems.ContainsKey(key))
                    binnedItems[key] = new List<TItem>();

                binnedItems[key].Add(item);
            }

            return binnedItems;
        }
    }

    /// <summary>
    /// Binner for triangles based on their shape properties
    /// </summary>
    public class TrianglePropertyBinner : GeometricHashBinner<Triangle, int>
    {
        /// <summary>
        /// The property by which to bin triangles
        /// </summary>
        public TriangleComparisonProperty BinningProperty { get; set; } = TriangleComparisonProperty.APRatio;

        /// <summary>
        /// Angle similarity threshold for final triangle matching
        /// </summary>
        public double AngleSimilarityThreshold { get; set; } = 0.85;

        /// <summary>
        /// Calculates bin key based on the chosen triangle property
        /// </summary>
        protected override int CalculateBinKey(Triangle triangle)
        {
            double value;

            switch (BinningProperty)
            {
                case TriangleComparisonProperty.APRatio:
                    value = triangle.APRatio;
                    break;
                case TriangleComparisonProperty.Area:
                    value = triangle.Area;
                    break;
                case TriangleComparisonProperty.Perimeter:
                    value = triangle.Perimeter;
                    break;
                case TriangleComparisonProperty.CircumcircleRadius:
                    // The radius is only read once it has been computed, so it is computed on
                    // first need and reused on later keying.
                    if (!triangle.HasCircumcircle) triangle.CalculateCircumcircle();
                    value = triangle.CircumcircleRadius;
                    break;
                default:
                    value = triangle.APRatio;
                    break;
            }

            // Truncation toward zero puts values in (-BinSize, BinSize) all into bin 0, so with
            // BinSize 0.01 both 0.005 and -0.005 land in bin 0. A BinSize of zero gives an
            // infinite or NaN quotient, and the cast result is then unspecified.
            return (int)(value / BinSize);
        }

        public override List<int> GetAdjacentBinKeys(int binKey)
        {
            // The bin itself is left out here because callers add the primary key before appending
            // these neighbours.
            return new List<int> { binKey - 1, binKey + 1 };
        }

        /// <summary>
        /// Finds potential triangle matches between two sets using binning
        /// </summary>
        public List<(Triangle RefTriangle, Triangle TestTriangle)> FindPotentialMatches(
            List<Triangle> referenceTriangles, List<Triangle> testTriangles, double tolerance)
        {
            var potentialMatches = new List<(Triangle, Triangle)>();

            // Bin the triangles
            var refBins = BinItems(referenceTriangles);
            var testBins = BinItems(testTriangles);

            // Check for matches
            foreach (var binKey in refBins.Keys)
            {
                var refBin = refBins[binKey];

                // Get potential match bins
                var matchBinKeys = new List<int> { binKey };
                // Without neighbours, two values 0.0001 apart can still fall into bins 4 and 5
                // (BinSize 0.01), and that pair is missed even though it is within tolerance.
                if (CheckAdjacentBins)
                {
                    matchBinKeys.AddRange(GetAdjacentBinKeys(binKey));
                }

                foreach (var matchBinKey in matchBinKeys)
                {
                    if (!testBins.ContainsKey(matchBinKey))
                        continue;

                    var testBin = testBins[matchBinKey];

                    foreach (var refTriangle in refBin)
                    {
                        foreach (var testTriangle in testBin)
                        {
                            // Bins only narrow the search; this exact comparison against tolerance
                            // decides whether a pair is kept.
                            double propertyDiff = refTriangle.CompareTo(testTriangle, BinningProperty);

                            if (propertyDiff <= tolerance)
                            {
                                // Calculate angle similarity for additional verification
                                double angleSimilarity = refTriangle.CalculateAngleSimilarity(testTriangle);

                                if (angleSimilarity >= AngleSimilarityThreshold)
                                {
                                    // Compute match quality
                                    double sizeMatch = 1.0 - (propertyDiff / tolerance);
                                    double shapeMatch = angleSimilarity;

                                    // Weighted match quality calculation
                                    double matchQuality = 0.4 * sizeMatch + 0.6 * shapeMatch;

                                    // Store match quality; a test triangle matched by several
                                    // references keeps its best
                                    testTriangle.MatchQuality = Math.Max(testTriangle.MatchQuality, matchQuality);

                                    potentialMatches.Add((refTriangle, testTriangle));
                                }
                            }
                        }
                    }
                }
            }

            return potentialMatches;
        }
    }

    /// <summary>
    /// Binner for geometric features based on their distances
    /// </summary>
    public class DistanceHashBinner : GeometricHashBinner<PointData, int>
    {
        protected override int CalculateBinKey(PointData point)
        {
            // Points are binned by pairwise distance, not individually
            throw new NotSupportedException();
        }

        public override List<int> GetAdjacentBinKeys(int binKey)
        {
            // Unlike the other binners, this list includes the key itself. The caller also adds
            // the key, so the own bin is scanned twice; AddIfNotExists keeps that from duplicating
            // results.
            return new List<int> { binKey - 1, binKey, binKey + 1 };
        }

        /// <summary>
        /// Creates a distance-based hash map for a set of points
        /// </summary>
        public Dictionary<(int PointId1, int PointId2), int> CreateDistanceHash(List<PointData> points)
        {
            var distanceHash = new Dictionary<(int, int), int>();

            // Only unordered pairs with i < j are stored, so n points give n(n-1)/2 entries. Fewer
            // than 2 points give none.
            for (int i = 0; i < points.Count - 1; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    double distance = points[i].Coordinates.GetDistanceTo(points[j].Coordinates);
                    int binKey = (int)(distance / BinSize);

                    // Add throws on a repeated key, so two points sharing an Id in one list make
                    // this fail.
                    distanceHash.Add((points[i].Id, points[j].Id), binKey);
                }
            }

            return distanceHash;
        }

        /// <summary>
        /// Finds potential matches between point sets based on distance hashing
        /// </summary>
        public Dictionary<int, List<int>> FindPotentialMatches(
            List<PointData> referencePoints, List<PointData> testPoints, double distanceTolerance)
        {
            // Create distance hashes for both point sets
            var refDistanceHash = CreateDistanceHash(referencePoints);
            var testDistanceHash = CreateDistanceHash(testPoints);

            // Find potential matches
            var pointMatches = new Dictionary<int, List<int>>();

            foreach (var refPoint in referencePoints)
            {
                // Every reference Id gets a list up front, because AddIfNotExists ignores Ids that
                // have no entry.
                pointMatches[refPoint.Id] = new List<int>();
            }

            // Group test pairs by their bin keys for faster lookup
            var testPairsByBin = new Dictionary<int, List<(int, int)>>();
            foreach (var kv in testDistanceHash)
            {
                int binKey = kv.Value;
                if (!testPairsByBin.ContainsKey(binKey))
                    testPairsByBin[binKey] = new List<(int, int)>();

                testPairsByBin[binKey].Add(kv.Key);
            }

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
                            // Add mappings between the points in the matching pairs
                            AddIfNotExists(pointMatches, refPointIds.PointId1, testPair.Item1);
                            AddIfNotExists(pointMatches, refPointIds.PointId1, testPair.Item2);
                            AddIfNotExists(pointMatches, refPointIds.PointId2, testPair.Item1);
                            AddIfNotExists(pointMatches, refPointIds.PointId2, testPair.Item2);
                        }
                    }
                }
            }

            return pointMatches;
        }

        // Helper method to add a point match if it doesn't exist already
        private void AddIfNotExists(Dictionary<int, List<int>> matches, int refId, int testId)
        {
            // Test Ids for unknown reference Ids are silently dropped, and repeats are suppressed.
            if (matches.ContainsKey(refId) && !matches[refId].Contains(testId))
            {
                matches[refId].Add(testId);
            }
        }
    }

    /// <summary>
    /// Binner for line features based on line lengths
    /// </summary>
    public class LineLengthBinner : GeometricHashBinner<PointLine, int>
    {
        protected override int CalculateBinKey(PointLine line)
        {
            return (int)(line.Length / BinSize);
        }

        public int GetBinKey(PointLine line)
        {
            // This exposes the protected key so that callers can bin lines the same way this class
            // does.
            return CalculateBinKey(line);
        }

        public override List<int> GetAdjacentBinKeys(int binKey)
        {
            return new List<int> { binKey - 1, binKey + 1 };
        }

        /// <summary>
        /// Finds lines of similar length
        /// </summary>
        public List<PointLine> FindSimilarLengthLines(List<PointLine> allLines, PointLine targetLine, double tolerance)
        {
            var binnedLines = BinItems(allLines);
            int targetBin = CalculateBinKey(targetLine);

            var matchingLines = new List<PointLine>();

            // Check the target bin and adjacent bins
            var binsToCheck = new List<int> { targetBin };
            if (CheckAdjacentBins)
            {
                binsToCheck.AddRange(GetAdjacentBinKeys(targetBin));
            }

            foreach (var bin in binsToCheck)
            {
                if (!binnedLines.ContainsKey(bin))
                    continue;

                foreach (var line in binnedLines[bin])
                {
                    // This skips the target itself when it is in allLines, so a line never matches
                    // itself.
                    if (line.Equals(targetLine))
                        continue;

                    double lengthDiff = Math.Abs(line.Length - targetLine.Length);

                    if (lengthDiff <= tolerance)
                    {
                        // The primary and neighbour bins are distinct keys, so each line can be
                        // added at most once.
                        matchingLines.Add(line);
                    }
                }
            }

            return matchingLines;
        }
    }
}
