using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Proc_Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// Utility class with methods to support triangle chain matching
    /// </summary>
    public static class TriangleChainUtility
    {
        /// <summary>
        /// Generates triangles from a list of points using a triangulation approach
        /// </summary>
        /// <param name="points">Points to triangulate</param>
        /// <param name="skipDegenerateTriangles">Skip triangles with very small area</param>
        /// <returns>List of triangles</returns>
        public static List<Triangle> GenerateTriangles(List<PointData> points, bool skipDegenerateTriangles = true)
        {
            var triangles = new List<Triangle>();

            // Start with a simple triangulation approach - group points in sets of three
            for (int i = 0; i < points.Count - 2; i++)
            {
                for (int j = i + 1; j < points.Count - 1; j++)
                {
                    for (int k = j + 1; k < points.Count; k++)
                    {
                        var triangle = new Triangle(points[i], points[j], points[k], true);

                        // Skip degenerate triangles (very small area)
                        if (skipDegenerateTriangles && triangle.Area < 0.000001) continue;

                        // Check for extreme side ratios
                        double minSide = Math.Min(Math.Min(triangle.SideLengths.Item1,
                                                      triangle.SideLengths.Item2),
                                                  triangle.SideLengths.Item3);
                        double maxSide = Math.Max(Math.Max(triangle.SideLengths.Item1,
                                                      triangle.SideLengths.Item2),
                                                  triangle.SideLengths.Item3);

                        // Rejects any triangle whose longest side exceeds ten times its shortest.
                        // Near-collinear shapes give unstable angles and ratios for matching. This
                        // check runs even when skipDegenerateTriangles is false.
                        if (maxSide > minSide * 10) continue;  // Skip very elongated triangles

                        triangles.Add(triangle);
                    }
                }
            }

            return triangles;
        }

        /// <summary>
        /// Builds adjacency relationships between triangles
        /// </summary>
        /// <param name="triangles">List of triangles to analyze</param>
        public static void BuildTriangleAdjacency(List<Triangle> triangles)
        {
            // Find adjacency relationships
            for (int i = 0; i < triangles.Count; i++)
            {
                for (int j = i + 1; j < triangles.Count; j++)
                {
                    if (triangles[i].SharesEdgeWith(triangles[j]))
                    {
                        string sharedEdgeHash = triangles[i].GetSharedEdgeHash(triangles[j]);
                        if (!string.IsNullOrEmpty(sharedEdgeHash))
                        {
                            // Both triangles get the same shared-edge key, so each triangle keeps
                            // at most one neighbour per edge. A later triangle sharing that edge
                            // replaces the earlier one.
                            triangles[i].AdjacentTriangles[sharedEdgeHash] = triangles[j];
                            triangles[j].AdjacentTriangles[sharedEdgeHash] = triangles[i];
                        }
                    }
                }
            }

            Log.Debug($"Built adjacency relationships for {triangles.Count} triangles", "BuildTriangleAdjacency");
        }

        /// <summary>
        /// Matches triangles between two sets based on defining property
        /// </summary>
        /// <param name="referenceTriangles">First set of triangles</param>
        /// <param name="testTriangles">Second set of triangles</param>
        /// <param name="comparisonProperty">Property to use for comparison</param>
        /// <param name="tolerance">Maximum tolerance for matching</param>
        /// <param name="angleSimilarityThreshold">Minimum angle similarity required</param>
        /// <param name="binSize">Size of bins for faster matching</param>
        /// <param name="checkAdjacentBins">Whether to check adjacent bins in addition to primary bin</param>
        /// <returns>List of matched triangle pairs</returns>
        public static List<(Triangle, Triangle)> MatchTriangles(
            List<Triangle> referenceTriangles,
            List<Triangle> testTriangles,
            TriangleComparisonProperty comparisonProperty,
            double tolerance,
            double angleSimilarityThreshold = 0.85,
            double binSize = 0.001,
            bool checkAdjacentBins = true)
        {
            var matchedPairs = new List<(Triangle, Triangle)>();

            // Quick filtering based on property
            referenceTriangles = FilterByProperty(referenceTriangles, comparisonProperty);
            testTriangles = FilterByProperty(testTriangles, comparisonProperty);

            // Perform the matching using the compare method
            foreach (var refTriangle in referenceTriangles)
            {
                foreach (var testTriangle in testTriangles)
                {
                    // FilterByProperty only sorts and does not prune, so this is a full cross
                    // product of both lists. A test triangle matched by several reference
                    // triangles keeps the quality of its best match.
                    double difference = refTriangle.CompareTo(testTriangle, comparisonProperty);

                    if (difference <= tolerance)
                    {
                        // Check angle similarity to ensure correct orientation
                        double angleSimilarity = refTriangle.CalculateAngleSimilarity(testTriangle);

                        if (angleSimilarity >= angleSimilarityThreshold)
                        {
                            // Calculate match quality based on property difference and angle similarity
                            double propertyScore = 1.0 - (difference / tolerance);  // Convert to 0-1 scale (1 is best)
                            // Angle similarity outweighs the property match 60/40. For example, a
                            // difference of half the tolerance with angle similarity 0.9 gives
                            // 0.4·0.5 + 0.6·0.9 = 0.74.
                            double matchQuality = 0.4 * propertyScore + 0.6 * angleSimilarity;

                            // Store the match quality directly in the test triangle
                            testTriangle.MatchQuality = Math.Max(testTriangle.MatchQuality, matchQuality);

                            matchedPairs.Add((refTriangle, testTriangle));
                        }
                    }
                }
            }
            return matchedPairs;
        }

        /// <summary>
        /// Calculates the similarity between two points based on the similarity of their incident triangles
        /// </summary>
        private static double CalculatePointSimilarity(string refPointHash, string testPointHash)
        {
            // If the hash strings aren't in the same format, they can't be compared
            string[] refParts = refPointHash.Split('_');
            string[] testParts = testPointHash.Split('_');

            // At least six '_'-separated fields are required: three lengths, then three angles in
            // radians. Mismatched formats return MaxValue, which reads as least similar, since
            // lower scores are more similar.
            if (refParts.Length != testParts.Length || refParts.Length < 6)
                return double.MaxValue;

            double similarityScore = 0;

            // Compare distances
            for (int i = 0; i < 3; i++)
            {
                // double.Parse uses the current culture, so the hash fields must be written with
                // the same decimal separator.
                double refLength = double.Parse(refParts[i]);
                double testLength = double.Parse(testParts[i]);
                // Despite the name, this is the larger of the two lengths, so each term is a
                // relative difference between 0 and 1.
                double avgLength = Math.Max(refLength, testLength);
                if (avgLength > 0)
                    similarityScore += Math.Abs(refLength - testLength) / avgLength;
            }

            // Compare angles
            for (int i = 3; i < 6; i++)
            {
                double refAngle = double.Parse(refParts[i]);
                double testAngle = double.Parse(testParts[i]);
                similarityScore += Math.Abs(refAngle - testAngle) / Math.PI;
            }

            return similarityScore / 6.0;  // Average of all components
        }

        /// <summary>
        /// Filter triangles by property for faster matching
        /// </summary>
        private static List<Triangle> FilterByProperty(List<Triangle> triangles, TriangleComparisonProperty comparisonProperty)
        {
            switch (comparisonProperty)
            {
                case TriangleComparisonProperty.APRatio:
                    return triangles.OrderBy(t => t.APRatio).ToList();

                case TriangleComparisonProperty.Area:
                    return triangles.OrderBy(t => t.Area).ToList();

                case TriangleComparisonProperty.Perimeter:
                    return triangles.OrderBy(t => t.Perimeter).ToList();

                case TriangleComparisonProperty.CircumcircleRadius:
                    // Need to calculate circumcircle first
                    foreach (var tri in triangles.Where(t => !t.HasCircumcircle))
                    {
                        // CircumcircleRadius is only meaningful once computed, so it is filled in
                        // before sorting.
                        tri.CalculateCircumcircle();
                    }
                    return triangles.OrderBy(t => t.CircumcircleRadius).ToList();

                default:
                    return triangles;
            }
        }

        /// <summary>
        /// Correlates points between matched triangles based on their position relative to the centroid
        /// </summary>
        private static Dictionary<int, int> CorrelatePointsInTriangles(List<(Triangle, Triangle)> trianglePairs)
        {
            // Store the average position for each point (for validation)
            var refPointPositions = new Dictionary<int, Point2d>();
            var testPointPositions = new Dictionary<int, Point2d>();

            // Collect point positions
            foreach (var trianglePair in trianglePairs)
            {
                var refTriangle = trianglePair.Item1;
                var testTriangle = trianglePair.Item2;

                // Record average positions of corresponding points
                RecordPointPosition(refPointPositions, refTriangle.Point1);
                RecordPointPosition(refPointPositions, refTriangle.Point2);
                RecordPointPosition(refPointPositions, refTriangle.Point3);

                RecordPointPosition(testPointPositions, testTriangle.Point1);
                RecordPointPosition(testPointPositions, testTriangle.Point2);
                RecordPointPosition(testPointPositions, testTriangle.Point3);
            }

            // Calculate the overall centroid of all reference points
            Point2d refCentroid = CalculatePointsCentroid(refPointPositions.Values.ToList());
            Point2d testCentroid = CalculatePointsCentroid(testPointPositions.Values.ToList());

            // Calculate vectors from centroid for each point
            var refVectorsFromCenter = new Dictionary<int, Vector2d>();
            var testVectorsFromCenter = new Dictionary<int, Vector2d>();

            foreach (var kvp in refPointPositions)
            {
                refVectorsFromCenter[kvp.Key] = new Vector2d(
                    kvp.Value.X - refCentroid.X,
                    kvp.Value.Y - refCentroid.Y);
            }

            foreach (var kvp in testPointPositions)
            {
                testVectorsFromCenter[kvp.Key] = new Vector2d(
                    kvp.Value.X - testCentroid.X,
                    kvp.Value.Y - testCentroid.Y);
            }

            // Match points based on how similarly they are oriented from their respective centroids
            var distanceBasedMappings = new Dictionary<int, int>();
            var assignedTestPoints = new HashSet<int>();

            // Greedy in dictionary order: a test point taken by an earlier reference point is
            // unavailable to later ones even if it fits them better.
            foreach (var refKvp in refVectorsFromCenter)
            {
                int refId = refKvp.Key;
                Vector2d refVector = refKvp.Value;

                double bestMatchScore = -1;
                int bestMatchTestId = -1;

                foreach (var testKvp in testVectorsFromCenter)
                {
                    int testId = testKvp.Key;

                    // Skip already assigned test points
                    if (assignedTestPoints.Contains(testId)) continue;

                    Vector2d testVector = testKvp.Value;

                    // Calculate both magnitude and direction similarity
                    double refMagnitude = refVector.Length;
                    double testMagnitude = testVector.Length;

                    // Skip if either vector is too small
                    if (refMagnitude < 0.000001 || testMagnitude < 0.000001) continue;

                    // Calculate normalized dot product (cosine similarity) for direction
                    double directionSimilarity = (refVector.X * testVector.X + refVector.Y * testVector.Y) /
                                               (refMagnitude * testMagnitude);

                    // Calculate magnitude similarity (1 = perfect match in distance from centroid)
                    double magnitudeSimilarity = Math.Min(refMagnitude, testMagnitude) /
                                               Math.Max(refMagnitude, testMagnitude);

                    // Combined score with preference to direction similarity
                    double matchScore = 0.7 * ((directionSimilarity + 1) / 2) + 0.3 * magnitudeSimilarity;

                    if (matchScore > bestMatchScore)
                    {
                        bestMatchScore = matchScore;
                        bestMatchTestId = testId;
                    }
                }

                // If we have a good match
                if (bestMatchScore > 0.7 && bestMatchTestId != -1)
                {
                    distanceBasedMappings[refId] = bestMatchTestId;
                    assignedTestPoints.Add(bestMatchTestId);
                }
            }

            return distanceBasedMappings;
        }

        /// <summary>
        /// Calculates the centroid of a set of positions
        /// </summary>
        private static Point2d CalculatePointsCentroid(List<Point2d> points)
        {
            if (points.Count == 0)
                return new Point2d(0, 0);

            double sumX = 0, sumY = 0;
            foreach (var point in points)
            {
                sumX += point.X;
                sumY += point.Y;
            }

            return new Point2d(sumX / points.Count, sumY / points.Count);
        }
        /// <summary>
        /// Records the position of a point for validation
        /// </summary>
        private static void RecordPointPosition(Dictionary<int, Point2d> positions, PointData point)
        {
            if (positions.ContainsKey(point.Id))
            {
                // Update running average
                var existing = positions[point.Id];
                // This is an exponential blend, not a true mean: each new sighting counts half.
                // The recorded PointData for one id normally carries the same coordinates every
                // time, so the value is unchanged.
                positions[point.Id] = new Point2d(
                    (existing.X + point.Coordinates.X) / 2,
                    (existing.Y + point.Coordinates.Y) / 2);
            }
            else
            {
                positions[point.Id] = point.Coordinates;
            }
        }

        /// <summary>
        /// Maps points between two triangles by finding the closest angle match
        /// </summary>
        public static Dictionary<int, int> MapPointsByAngle(Triangle refTriangle, Triangle testTriangle)
        {
            // Calculate angles at each vertex
            var result = new Dictionary<int, int>();

            double refAngleA = CalculateAngleAtVertex(refTriangle, refTriangle.Point1);
            double refAngleB = CalculateAngleAtVertex(refTriangle, refTriangle.Point2);
            double refAngleC = CalculateAngleAtVertex(refTriangle, refTriangle.Point3);

            double testAngleA = CalculateAngleAtVertex(testTriangle, testTriangle.Point1);
            double testAngleB = CalculateAngleAtVertex(testTriangle, testTriangle.Point2);
            double testAngleC = CalculateAngleAtVertex(testTriangle, testTriangle.Point3);

            // Create angle-point pairs
            var refAngles = new List<(double Angle, int Id)>
            {
                (refAngleA, refTriangle.Point1.Id),
                (refAngleB, refTriangle.Point2.Id),
                (refAngleC, refTriangle.Point3.Id)
            };

            var testAngles = new List<(double Angle, int Id)>
            {
                (testAngleA, testTriangle.Point1.Id),
                (testAngleB, testTriangle.Point2.Id),
                (testAngleC, testTriangle.Point3.Id)
            };

            // Create direct mapping (closest angles correspond)
            foreach (var refAngle in refAngles)
            {
                // Find closest matching angle in test triangle
                double minDiff = double.MaxValue;
                int bestTestId = -1;

                foreach (var testAngle in testAngles)
                {
                    double diff = Math.Abs(refAngle.Angle - testAngle.Angle);
                    if (diff < minDiff)
                    {
                        minDiff = diff;
                        bestTestId = testAngle.Id;
                    }
                }

                if (bestTestId != -1)
                {
                    // The closest test angle is removed after each assignment, giving a one-to-one
                    // mapping. Ties keep the first test vertex, and reference vertices choose in
                    // order, so the first may take a vertex better suited to a later one.
                    result[refAngle.Id] = bestTestId;

                    // Remove the used test angle to prevent duplicate mappings
                    testAngles.RemoveAll(p => p.Id == bestTestId);
                }
            }

            return result;
        }

        /// <summary>
        /// Calculate the angle at a given vertex of a triangle
        /// </summary>
        private static double CalculateAngleAtVertex(Triangle triangle, PointData vertex)
        {
            // Get the two other points forming the angle with this vertex
            PointData p1, p2, p3;

            if (triangle.Point1.Id== vertex.Id)
            {
                p1 = triangle.Point1;
                p2 = triangle.Point2;
                p3 = triangle.Point3;
            }
            else if (triangle.Point2.Id== vertex.Id)
            {
                p1 = triangle.Point2;
                p2 = triangle.Point3;
                p3 = triangle.Point1;
            }
            else
            {
                // Any vertex matching neither Point1 nor Point2 by Id is treated as Point3.
                p1 = triangle.Point3;
                p2 = triangle.Point1;
                p3 = triangle.Point2;
            }

            // Calculate vectors
            double v1x = p2.Coordinates.X - p1.Coordinates.X;
            double v1y = p2.Coordinates.Y - p1.Coordinates.Y;
            double v2x = p3.Coordinates.X - p1.Coordinates.X;
            double v2y = p3.Coordinates.Y - p1.Coordinates.Y;

            // Normalize vectors
            double len1 = Math.Sqrt(v1x * v1x + v1y * v1y);
            double len2 = Math.Sqrt(v2x * v2x + v2y * v2y);

            // A zero-length side returns 0 rather than NaN.
            if (len1 < 0.0000000001 || len2 < 0.0000000001)
                return 0;

            v1x /= len1;
            v1y /= len1;
            v2x /= len2;
            v2y /= len2;

            // Calculate dot product
            double dot = v1x * v2x + v1y * v2y;
            // Rounding can push the dot product slightly outside −1..1, where Acos returns NaN.
            dot = Math.Max(-1.0, Math.Min(1.0, dot));  // Clamp to valid range

            return Math.Acos(dot);  // Returns angle in radians
        }

        /// <summary>
        /// Finds chains of consistent triangle matches
        /// </summary>
        public static List<TriangleChain> FindConsistentTriangleChains(List<(Triangle, Triangle)> triangleMatches, int minChainLength)
        {
            var chains = new List<List<(Triangle, Triangle)>>();

            // For spatial indexing: group triangles by their position
            var triangleSpatialIndex = triangleMatches
                .GroupBy(m => m.Item1)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(m => m.Item2).ToList());

            // Get unique reference and test triangles
            var refTrianglesOnly = triangleSpatialIndex.Keys.ToList();
            var testTrianglesOnly = triangleSpatialIndex.Values.SelectMany(t => t).Distinct().ToList();

            // Debug info
            Log.Debug($"Unique triangles - Ref: {refTrianglesOnly.Count}", null);
            Log.Debug($"Unique triangles - Test: {testTrianglesOnly.Count}", null);

            // Build triangle adjacency within the matched test triangle set
            BuildTriangleAdjacency(triangleSpatialIndex.Values.SelectMany(t => t).Distinct().ToList());
            // and within the matched reference set, so each edge leads to a neighbour that has a match
            BuildTriangleAdjacency(refTrianglesOnly);

            foreach (var match in triangleMatches)
            {
                // Check if this match is already in an existing chain
                if (chains.Any(chain => chain.Any(m => m.Item1 == match.Item1)))
                    continue;

                // Start a new chain with this match
                var chain = new List<(Triangle, Triangle)> { match };

                // Try to grow the chain in both directions
                ExtendChain(chain, triangleSpatialIndex);

                if (chain.Count >= minChainLength)
                {
                    chains.Add(chain);
                }
            }

            // Convert to TriangleChain objects so we can use CalculateChainScore
            var triangleChains = chains
                .Select(c => new TriangleChain(c))
                .OrderByDescending(c => c.QualityScore)
                .ToList();

            return triangleChains;
        }

        /// <summary>
        /// Repeatedly extends a chain of triangle matches
        /// </summary>
        private static void ExtendChain(List<(Triangle, Triangle)> chain, Dictionary<Triangle, List<Triangle>> triangleSpatialIndex)
        {
            bool extended = true;
            // Repeats until a full pass adds nothing. Each added pair brings new triangles into
            // the chain, so it terminates once neither set has an unused neighbour. The in-chain
            // sets are rebuilt every pass, so within a pass a triangle can still be added twice.
            while (extended)
            {
                extended = false;

                // Get all triangles currently in the chain
                var refTrianglesInChain = new HashSet<Triangle>(chain.Select(m => m.Item1));
                var testTrianglesInChain = new HashSet<Triangle>(chain.Select(m => m.Item2));

                // For each triangle pair in the current chain
                foreach (var match in chain.ToList())
                {
                    // Get adjacent triangles of the reference triangle
                    foreach (var refAdjTriangle in match.Item1.AdjacentTriangles.Values)
                    {
                        // Skip if already in the chain
                        if (refTrianglesInChain.Contains(refAdjTriangle))
                            continue;

                        // Check if there's a matching adjacent test triangle in our spatial index
                        if (!triangleSpatialIndex.TryGetValue(refAdjTriangle, out var matchingTestTriangles))
                            continue;

                        // Look for adjacent test triangles that are also in matchingTestTriangles
                        foreach (var testTriangle in matchingTestTriangles)
                        {
                            // Skip if already in the chain
                            if (testTrianglesInChain.Contains(testTriangle))
                                continue;

                            // Check if these triangles share an edge with the current test triangle,
                            // the edge that matches the reference triangles' shared edge
                            var vertexMap = MapPointsByAngle(match.Item1, match.Item2);
                            if (match.Item2.SharesEdgeWith(testTriangle) && refAdjTriangle.GetPoints().Where(p => match.Item1.HasPoint(p))
                                .All(p => testTriangle.GetPoints().Any(t => t.Id == vertexMap[p.Id])))
                            {
                                // Add the new match to the chain
                                chain.Add((refAdjTriangle, testTriangle));
                                extended = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extracts point correspondences from a triangle chain
        /// </summary>
        public static (List<PointData>, List<PointData>) ExtractPointCorrespondences(TriangleChain chain)
        {

            var correlatedRefPoints = new List<PointData>();

            LogDebug("Extracting point correspondences from triangle chain");
            LogDebug($"Chain contains {chain.Triangles.Count} triangle pairs");
            LogDebug($"Chain Quality Score: {chain.QualityScore:0.0000}");
            LogDebug($"Chain Shape Consistency: {chain.ShapeConsistency:0.0000}");
            LogDebug($"Chain Mapping Coherence: {chain.MappingCoherence:0.0000}");
            LogDebug($"Chain Topological Consistency: {chain.TopologicalConsistency:0.0000}");

            // The LogDebug calls above already read chain.Triangles, so a null chain throws before
            // this check is reached.
            if (chain == null || chain.Triangles.Count == 0)
                return (new List<PointData>(), new List<PointData>());

            // Create dictionaries to store all unique points and their mappings
            var refPoints = new Dictionary<int, PointData>();
            var testPoints = new Dictionary<int, PointData>();
            var mappingFrequency = new Dictionary<(int, int), int>();

            // First collect all unique points in the chain
            LogDebug("Collecting all unique points from triangle chain");
            // mappingFrequency is still empty at this point, so this loop writes nothing to the
            // log.
            foreach (var frequency in mappingFrequency.OrderByDescending(kv => kv.Value))
            {
                LogDebug($"  Ref({frequency.Key.Item1}) -> Test({frequency.Key.Item2}): {frequency.Value}");
            }
            foreach (var trianglePair in chain.Triangles)
            {
                Triangle refTriangle = trianglePair.Item1;
                Triangle testTriangle = trianglePair.Item2;

                // Store all unique points
                AddPointIfNew(refPoints, refTriangle.Point1);
                AddPointIfNew(refPoints, refTriangle.Point2);
                AddPointIfNew(refPoints, refTriangle.Point3);

                AddPointIfNew(testPoints, testTriangle.Point1);
                AddPointIfNew(testPoints, testTriangle.Point2);
                AddPointIfNew(testPoints, testTriangle.Point3);

                // Get angle-based point mappings for this triangle pair
                var pointMappings = MapPointsByAngle(refTriangle, testTriangle);

                // Record mappings between points
                foreach (var mapping in pointMappings)
                {
                    RecordMapping(mappingFrequency, mapping.Key, mapping.Value);
                }
            }

            // Find the global consistent assignments. Directions from the centroid
            // (CorrelatePointsInTriangles) turn with the test set, so the rotation-invariant angle
            // votes below make the assignment.
            var globalPointMappings = new Dictionary<int, int>();

            LogDebug("Final point correspondence mappings:");
            foreach (var mapping in globalPointMappings)
            {
                LogDebug($"  Ref({mapping.Key}) -> Test({mapping.Value})");
            }

            // Ensure one-to-one mappings without duplicates
            var testPointsFixed = new HashSet<int>(globalPointMappings.Values);

            // Greedy assignment by vote count: the most frequent angle-based pairs are taken
            // first, each reference and each test id used at most once.
            if (globalPointMappings.Count < refPoints.Count / 2)
            {
                LogDebug("Mapping much smaller than expected number of points");
                var sortedFrequency = mappingFrequency.OrderByDescending(kv => kv.Value).ToList();
                globalPointMappings = new Dictionary<int, int>();
                testPointsFixed = new HashSet<int>();

                foreach (var mapping in sortedFrequency)
                {
                    int refId = mapping.Key.Item1;
                    int testId = mapping.Key.Item2;

                    // Skip if we already have this reference point mapped
                    if (globalPointMappings.ContainsKey(refId))
                        continue;

                    // Skip if this test point is already mapped to a reference point
                    if (testPointsFixed.Contains(testId))
                        continue;

                    // Add the mapping
                    globalPointMappings[refId] = testId;
                    testPointsFixed.Add(testId);
                }

                LogDebug("Refined mappings:");
                foreach (var kvp in globalPointMappings)
                {
                    LogDebug($"  Ref({kvp.Key}) -> Test({kvp.Value})");
                }
            }

            // Create lists of correspondent points
            correlatedRefPoints = new List<PointData>();
            var correlatedTestPointsPreTolerance = new List<PointData>();

            foreach (var mapping in globalPointMappings)
            {
                PointData adjustedRefPoint = refPoints[mapping.Key];
                PointData adjustedTestPoint = testPoints[mapping.Value];

                double distance = adjustedRefPoint.Coordinates.GetDistanceTo(adjustedTestPoint.Coordinates);

                var refPoint = new PointData(adjustedRefPoint) { Residual = distance };
                var testPoint = new PointData(adjustedTestPoint) { Residual = distance };

                correlatedRefPoints.Add(refPoint);
                correlatedTestPointsPreTolerance.Add(testPoint);
            }

            // Every reference point of the chain is expected. Recovery only adds entries to
            // globalPointMappings; correlatedRefPoints is not rebuilt, so recovered points reach
            // only the outlier check.
            if (correlatedRefPoints.Count < refPoints.Count)
            {
                LogDebug("Too many points discarded");
                var discardedPoints = refPoints.Values.Where(cp => !correlatedRefPoints.Any(p => p.Id == cp.Id)).ToList();
                LogDebug("Recovery attempt for missing points: " + string.Join(",", discardedPoints.Select(p => p.Id)));
                foreach (var missingRefPoint in discardedPoints)
                {
                    Dictionary<int, int> inferredMapping = new Dictionary<int, int>();
                    foreach (var triangle in chain.Triangles)
                    {
                        Triangle refTriangle = triangle.Item1;
                        Triangle testTriangle = triangle.Item2;

                        // A missing reference point is recovered by voting: the test vertex at the
                        // same vertex slot in every chain pair that contains it gets one vote. It
                        // is accepted only if that test point is not already mapped.
                        if (refTriangle.HasPoint(missingRefPoint))
                        {
                            if (refTriangle.Point1.Id == missingRefPoint.Id)
                                AddToFrequency(inferredMapping, testTriangle.Point1.Id);
                            else if (refTriangle.Point2.Id == missingRefPoint.Id)
                                AddToFrequency(inferredMapping, testTriangle.Point2.Id);
                            else if (refTriangle.Point3.Id == missingRefPoint.Id)
                                AddToFrequency(inferredMapping, testTriangle.Point3.Id);
                        }
                    }

                    if (inferredMapping.Any())
                    {
                        var mostFrequentTestId = inferredMapping.OrderByDescending(kv => kv.Value).First().Key;
                        LogDebug($"    Potential mapping by triangle inference: Ref({missingRefPoint.Id}) -> Test({mostFrequentTestId})");

                        if (!testPointsFixed.Contains(mostFrequentTestId))
                        {
                            globalPointMappings[missingRefPoint.Id] = mostFrequentTestId;
                            testPointsFixed.Add(mostFrequentTestId);
                        }
                    }
                }
            }

            LogDebug("Verified point correspondence mappings:");
            foreach (var mapping in globalPointMappings)
            {
                LogDebug($"  Ref({mapping.Key}) -> Test({mapping.Value})");
            }

            var (refResults, correlatedTestPoints) = IdentifyAndRemoveOutliers(
                refPoints, testPoints, globalPointMappings);

            // If the distance check rejects more than 30 % of the pre-check correspondences, the
            // unfiltered lists are returned instead. For example, keeping 6 of 10 falls below 7
            // and takes this path.
            if (refResults.Count < correlatedRefPoints.Count * 0.7)
            {
                LogDebug($"Outlier removal kept only {refResults.Count} of {correlatedRefPoints.Count} points, keeping unfiltered correspondences");
                return (correlatedRefPoints, correlatedTestPointsPreTolerance);
            }

            LogDebug($"Final point correspondence count: {refResults.Count} (of {correlatedRefPoints.Count} before outlier removal)");

            return (refResults, correlatedTestPoints);
        }
        private static void AddToFrequency(Dictionary<int, int> inferredMapping, int testId)
        {
            if (inferredMapping.ContainsKey(testId))
                inferredMapping[testId]++;
            else
                inferredMapping[testId] = 1;
        }

        /// <summary>
        /// Identify outliers in point correspondences by checking that pairwise distances are preserved
        /// </summary>
        private static (List<PointData> refPoints, List<PointData> testPoints) IdentifyAndRemoveOutliers(
            Dictionary<int, PointData> refPoints,
            Dictionary<int, PointData> testPoints,
            Dictionary<int, int> pointMappings)
        {
            var refResults = new List<PointData>();
            var testResults = new List<PointData>();

            var refIds = pointMappings.Keys.ToList();
            var testIds = pointMappings.Values.ToList();

            // Pairwise distances within each point set
            var refDistances = new Dictionary<(int, int), double>();
            var testDistances = new Dictionary<(int, int), double>();

            for (int i = 0; i < refIds.Count; i++)
            {
                for (int j = i + 1; j < refIds.Count; j++)
                {
                    int idA = refIds[i];
                    int idB = refIds[j];
                    double distance = refPoints[idA].Coordinates.GetDistanceTo(refPoints[idB].Coordinates);
                    refDistances[(idA, idB)] = distance;
                    refDistances[(idB, idA)] = distance;
                }
            }

            for (int i = 0; i < testIds.Count; i++)
            {
                for (int j = i + 1; j < testIds.Count; j++)
                {
                    int idA = testIds[i];
                    int idB = testIds[j];
                    double distance = testPoints[idA].Coordinates.GetDistanceTo(testPoints[idB].Coordinates);
                    testDistances[(idA, idB)] = distance;
                    testDistances[(idB, idA)] = distance;
                }
            }

            // Keep mappings whose distances to at least half of the other mapped points are preserved
            var validMappings = new Dictionary<int, int>();
            foreach (var mapping in pointMappings)
            {
                int refId = mapping.Key;
                int testId = mapping.Value;
                int consistentCount = 0;

                foreach (var other in pointMappings)
                {
                    if (other.Key == refId)
                        continue;

                    // Both lookups rely on pointMappings being one-to-one. A test id repeated
                    // under two reference keys would have no entry in testDistances and the lookup
                    // would throw.
                    double refDistance = refDistances[(refId, other.Key)];
                    double testDistance = testDistances[(testId, other.Value)];
                    // Relative change in the pairwise distance. The 0.0001 floor keeps coincident
                    // reference points from causing a division by zero. Below 0.1, that is a
                    // change under 10 %, the pair counts as consistent.
                    double relativeDifference = Math.Abs(refDistance - testDistance) / Math.Max(refDistance, 0.0001);

                    if (relativeDifference < 0.1)
                        consistentCount++;
                }

                // Integer division halves the count of other mappings, rounding down. With 5
                // mappings a point needs at least 2 of its 4 partner distances preserved. With 1
                // or 2 mappings the threshold is 0, so every mapping is kept.
                if (consistentCount >= (pointMappings.Count - 1) / 2)
                {
                    validMappings[refId] = testId;
                }
            }

            foreach (var mapping in validMappings)
            {
                PointData refPoint = refPoints[mapping.Key];
                PointData testPoint = testPoints[mapping.Value];
                double distance = refPoint.Coordinates.GetDistanceTo(testPoint.Coordinates);

                refResults.Add(new PointData(refPoint) { Residual = distance });
                testResults.Add(new PointData(testPoint) { Residual = distance });
            }

            return (refResults, testResults);
        }

        /// <summary>
        /// Add a point to the dictionary if it doesn't already exist
        /// </summary>
        private static void AddPointIfNew(Dictionary<int, PointData> pointDict, PointData point)
        {
            if (!pointDict.ContainsKey(point.Id))
                pointDict[point.Id] = point;
        }

        /// <summary>
        /// Record a mapping between reference and test point
        /// </summary>
        private static void RecordMapping(Dictionary<(int, int), int> mappingFrequency, int refId, int testId)
        {
            var key = (refId, testId);
            if (mappingFrequency.ContainsKey(key))
                mappingFrequency[key]++;
            else
                mappingFrequency[key] = 1;
        }

        /// <summary>
        /// Removes correspondences that reuse a test point already used by an earlier correspondence
        /// </summary>
        public static (List<PointData> refPoints, List<PointData> testPoints) ValidateAndFixPointMappings(
            List<PointData> refPoints,
            List<PointData> testPoints,
            List<PointData> correlatedRefPoints,
            List<PointData> correlatedTestPoints
           )
        {

            // Make copies of the input points that we can work with
            var refCorrelations = new List<PointData>(correlatedRefPoints);
            var testCorrelations = new List<PointData>(correlatedTestPoints);

            // Build lookup dictionaries to help us work with the points
            var refDict = refPoints.ToDictionary(p => p.Id, p => p);
            var testDict = testPoints.ToDictionary(p => p.Id, p => p);
            var testPointsRemaining = new HashSet<int>(testCorrelations.Select(p => p.Id));

            // Find test points already used by an earlier correspondence
            var indicesToRemove = new List<int>();

            for (int i = 0; i < refCorrelations.Count; i++)
            {
                var refPoint = refCorrelations[i];
                var testPoint = testCorrelations[i];
                bool isDuplicate = false;

                // Only earlier entries are compared, so the first occurrence of a test id stays
                // and each later repeat is dropped, together with its reference partner.
                for (int j = 0; j < i; j++)
                {
                    if (testCorrelations[j].Id == testPoint.Id)
                    {
                        isDuplicate = true;
                        break;
                    }
                }

                if (!isDuplicate)
                    continue;

                LogDebug($"Duplicate test point in mapping ({refPoint.Id}, {testPoint.Id}), marking for removal");
                indicesToRemove.Add(i); // Remove the later occurrence
            }

            // Indices are removed from the highest down so earlier indices stay valid while both
            // lists shrink.
            for (int i = indicesToRemove.Count - 1; i >= 0; i--)
            {
                var indexToRemove = indicesToRemove[i];
                var refPoint = refCorrelations[indexToRemove];
                var testPoint = testCorrelations[indexToRemove];

                testPointsRemaining.Remove(testPoint.Id);
                refCorrelations.RemoveAt(indexToRemove);
                testCorrelations.RemoveAt(indexToRemove);

                LogDebug($"Removed duplicate term on ({refPoint.Id}, {testPoint.Id})");
            }
            return (refCorrelations, testCorrelations);
        }

        /// <summary>
        /// Calculates the average residual for a transformation using high-quality point correspondences
        /// </summary>
        public static double CalculateAverageResidual(TriangleChain chain)
        {
            var (refPoints, testPoints) = ExtractPointCorrespondences(chain);
            double totalResidual = 0;
            // The test points are measured where the transformation fitted to the pairs places them.
            var placedTestPoints = ApplyTransformation(testPoints, ComputeTransformation(refPoints, testPoints));

            for (int i = 0; i < refPoints.Count; i++)
            {
                var refPoint = refPoints[i];
                var testPoint = placedTestPoints[i];

                double distance = refPoint.Coordinates.GetDistanceTo(testPoint.Coordinates);
                totalResidual += distance;
            }

            // An empty correspondence set returns MaxValue so this chain ranks as worst in any
            // comparison.
            return refPoints.Count > 0 ? totalResidual / refPoints.Count : double.MaxValue;
        }

        /// <summary>
        /// Computes transformation parameters between corresponding point sets
        /// </summary>
        public static (double OffsetX, double OffsetY, double Scale, double Rotation)
            ComputeTransformation(List<PointData> refPoints, List<PointData> testPoints, bool applyScale = true)
        {
            // Not enough points for a transformation
            if (refPoints.Count < 2 || testPoints.Count < 2)
                return (0, 0, 1, 0);

            // Calculate centroids
            var refCentroid = CalculateCentroid(refPoints);
            var testCentroid = CalculateCentroid(testPoints);

            // Create centered point sets
            var refCentered = refPoints.Select(p => new Point2d(p.Coordinates.X - refCentroid.X, p.Coordinates.Y - refCentroid.Y)).ToList();
            var testCentered = testPoints.Select(p => new Point2d(p.Coordinates.X - testCentroid.X, p.Coordinates.Y - testCentroid.Y)).ToList();

            // Calculate scale
            double scale = 1.0;
            double rotation = 0.0;
            if (applyScale)
            {
                // Calculate the average distance from centroid for each set
                double refDistance = refCentered.Average(p => Math.Sqrt(p.X * p.X + p.Y * p.Y));
                double testDistance = testCentered.Average(p => Math.Sqrt(p.X * p.X + p.Y * p.Y));

                // Use the ratio of the average distances
                scale = refDistance / testDistance;
            }

            // Calculate rotation
            double cosSum = 0;
            double sinSum = 0;

            // Assumes refPoints[i] and testPoints[i] are a correspondence and that both lists have
            // the same length; the loop runs over the reference count, so a shorter test list
            // throws.
            for (int i = 0; i < refCentered.Count; i++)
            {
                // Cross product (for sin component)
                sinSum += testCentered[i].X * refCentered[i].Y * scale -
                         testCentered[i].Y * refCentered[i].X * scale;

                // Dot product (for cos component)
                cosSum += refCentered[i].X * testCentered[i].X * scale +
                         refCentered[i].Y * testCentered[i].Y * scale;
            }

            // Atan2 of the summed cross and dot products gives the least-squares rotation for
            // centred 2D sets. The uniform scale factor in every term cancels in the ratio and
            // does not change the angle, only the magnitudes of the sums. sinSum is test × ref, so
            // the angle turns the test set onto the reference set.
            rotation = Math.Atan2(sinSum, cosSum);

            // Calculate translation (offset)
            double cos = Math.Cos(rotation);
            double sin = Math.Sin(rotation);

            // Transform the test centroid and calculate offset
            double offsetX = refCentroid.X - (testCentroid.X * scale * cos - testCentroid.Y * scale * sin);
            double offsetY = refCentroid.Y - (testCentroid.X * scale * sin + testCentroid.Y * scale * cos);

            return (offsetX, offsetY, scale, rotation);
        }

        /// <summary>
        /// Applies transformation to points
        /// </summary>
        public static List<PointData> ApplyTransformation(
            List<PointData> points,
            (double OffsetX, double OffsetY, double Scale, double Rotation) transformation)
        {
            var (offsetX, offsetY, scale, rotation) = transformation;
            var cos = Math.Cos(rotation);
            var sin = Math.Sin(rotation);

            var result = new List<PointData>();

            foreach (var point in points)
            {
                // Apply transformation: scale, rotate, translate
                var x = point.Coordinates.X * scale;
                var y = point.Coordinates.Y * scale;

                // Scaling about the origin before rotating matches the order ComputeTransformation
                // assumed when deriving the offset, so the same tuple reproduces that fit.
                var rotX = x * cos - y * sin;
                var rotY = x * sin + y * cos;

                var newX = rotX + offsetX;
                var newY = rotY + offsetY;

                result.Add(new PointData(point.Id, new Point2d(newX, newY))
                {
                    Status = point.Status,
                    Residual = point.Residual
                });
            }

            return result;
        }

        /// <summary>
        /// Calculates the centroid of a set of points
        /// </summary>
        public static Point2d CalculateCentroid(List<PointData> points)
        {
            double sumX = 0, sumY = 0;
            foreach (var point in points)
            {
                sumX += point.Coordinates.X;
                sumY += point.Coordinates.Y;
            }
            // With an empty list the divisions by zero give NaN coordinates rather than throwing;
            // CalculatePointsCentroid guards this case, this method does not.
            return new Point2d(sumX / points.Count, sumY / points.Count);
        }
        /// <summary>
        /// Debug helper method
        /// </summary>
        private static void LogDebug(string message)
        {
            // Writes only when a document is active; with no active document, debug output is
            // dropped.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                doc.Editor.WriteMessage("\n" + $"Debug: {message}");
            }
        }
    }
}
