using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Proc_Data;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// Point correlation model based on constructing a Delaunay triangulation
    /// for matched point sets and then using a sliding triangle chain to identify consistent matches
    /// </summary>
    public class DelaunayTriangleChainModel : IPointCorrelationModel
    {
        private TriangleChain longestChain;

        /// <summary>
        /// Gets the name of the model.
        /// </summary>
        /// <value>
        /// The name of the model.
        /// </value>
        public string Name => "Delaunay Pattern Recognition";

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description => "Matches points using triangulation patterns to find correspondences across similar point distributions";

        /// <summary>
        /// Occurs when [progress changed].
        /// </summary>
        public event EventHandler<ProgressEventArgs> ProgressChanged;

        /// <summary>
        /// Gets or sets the numbering option.
        /// </summary>
        /// <value>
        /// The numbering option.
        /// </value>
        public PointNumberingOption NumberingOption { get; set; } = PointNumberingOption.PreserveReferenceIds;

        /// <summary>
        /// Gets or sets the automatic numbering start value.
        /// </summary>
        /// <value>
        /// The automatic numbering start value.
        /// </value>
        public int AutoNumberingStartValue { get; set; } = 1;

        /// <summary>
        /// Gets or sets the quality tolerance.
        /// </summary>
        /// <value>
        /// The quality tolerance.
        /// </value>
        public double QualityTolerance { get; set; } = 0.01;

        /// <summary>
        /// Gets or sets the minimum length of the chain.
        /// </summary>
        /// <value>
        /// The minimum length of the chain.
        /// </value>
        public int MinChainLength { get; set; } = 3;


        /// <summary>
        /// Gets or sets a value indicating whether to use circumcircle
        /// </summary>
        /// <value>
        ///  Triangle matching should use circumcircle
        ///  as the metric instead of areas
        ///  </value>
        public bool UseCircumcircle { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether [triangle Chains].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [triangle chains]; otherwise, <c>false</c>.
        /// </value>
        public bool UseTriangleChains { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether [k-D tree] should be used.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [k-D tree]; otherwise, <c>false</c>.
        /// </value>
        public bool UseKDTree { get; set; } = false;

        /// <summary>
        /// Gets or sets the minimum mapping occurrences.
        /// </summary>
        /// <value>
        /// The minimum mapping occurrences.
        /// </value>
        public int MinMappingOccurrences { get; set; } = 3;

        /// <summary>
        /// Gets or sets the relative frequency threshold.
        /// </summary>
        /// <value>
        /// The relative frequency threshold.
        /// </value>
        public double RelativeFrequencyThreshold { get; set; } = 0.30;

        /// <summary>
        /// Gets the Kd tree distance threshold.
        /// </summary>
        /// <value>
        /// The kd tree distance threshold.
        /// </value>
        public double KDTreeDistanceThreshold { get; set; } = 0.10;

        /// <summary>
        /// Correlates the point sets.
        /// </summary>
        /// <param name="referencePoints">The reference points.</param>
        /// <param name="testPoints">The test points.</param>
        /// <returns></returns>
        public (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(
            List<PointData> referencePoints, List<PointData> testPoints)
        {
            ReportProgress("Constructing Delaunay triangulation...");

            ReportProgress("Computing triangulation for reference points...");
            // Compute Delaunay triangulation for both point sets
            List<Triangle> referenceTriangles = ComputeDelaunayTriangulation(referencePoints);

            ReportProgress("Computing triangulation for test points...");
            List<Triangle> testTriangles = ComputeDelaunayTriangulation(testPoints);

            // Build adjacency information
            TriangleChainUtility.BuildTriangleAdjacency(referenceTriangles);
            // Adjacency must be built before matching and chain search, which walk neighbouring
            // triangles.
            TriangleChainUtility.BuildTriangleAdjacency(testTriangles);

            ReportProgress("Comparing reference triangulation to test triangulation...");
            // Circumcircle radius is the default comparison metric; planar area is used only when
            // UseCircumcircle is false.
            var triangleProperty = UseCircumcircle
                                    ? TriangleComparisonProperty.CircumcircleRadius
                                    : TriangleComparisonProperty.AreaPlanar;

            var triangleMatches = TriangleChainUtility.MatchTriangles(
                referenceTriangles,
                testTriangles,
                triangleProperty,  // comparison metric 
                QualityTolerance,
                0.85,              // similarity index threshold
                0.001,             // min area's
                true);             // steepest descent at match time

            // Extract point correspondences
            List<PointData> matchedReference;
            List<PointData> matchedTest;

            if (UseTriangleChains)
            {
                // Find chains of consistent triangle matches
                ReportProgress("Searching for triangle chains in given triangulations...");
                var chains = TriangleChainUtility.FindConsistentTriangleChains(
                    triangleMatches, MinChainLength);

                ReportProgress("Identifying point pairing from chain...");

                // Check if we found any chains
                if (chains.Count == 0)
                {
                    ReportProgress("No triangle chains found, falling back to triangle matching");
                    (matchedReference, matchedTest) = DeriveCorrespondenceFromTriangles(
                        triangleMatches, this.MinMappingOccurrences, this.RelativeFrequencyThreshold);
                }
                else
                {
                    // Use the first/longest chain for deriving point correspondences
                    var bestChain = chains[0];
                    // Only the first chain is used; this relies on FindConsistentTriangleChains
                    // ordering its result with the preferred chain first.
                    this.longestChain = bestChain;
                    (matchedReference, matchedTest) = TriangleChainUtility.ExtractPointCorrespondences(bestChain);
                }
            }
            else
            {
                // Alternative approach: Extract point correspondences directly from triangle matches
                ReportProgress("Identifying point pairing from matching triangles...");
                (matchedReference, matchedTest)=
                        DeriveCorrespondenceFromTriangles(
                            triangleMatches, this.MinMappingOccurrences, this.RelativeFrequencyThreshold);
            }
            // Apply KD-Tree transform and residual filtering if enabled
            if (this.UseKDTree)
            {
                ReportProgress("Computing initial transformation matrix from matching point pairs...");
                // Compute initial transformation from matched pairs
                var xform = TriangleChainUtility.ComputeTransformation(
                        matchedReference, matchedTest, true);

                ReportProgress("Applying optimal transformation matrix to the test points...");
                // Apply transformation to test points for KD-Tree
                var transformedTest = TriangleChainUtility.ApplyTransformation(testPoints, xform);

                ReportProgress("Validating point pairing within threshold distances...");
                // Apply KD-Tree mapping with residual filtering
                (matchedReference, matchedTest) = ApplyKDTreeMapping(
                    referencePoints, transformedTest, matchedReference, matchedTest);
                // Pairs added by the K-d search get back their original test coordinates.
                matchedTest = matchedTest.Select(p => new PointData(testPoints.First(t => t.Id == p.Id)) { Residual = p.Residual }).ToList();
            }


            ReportProgress($"Returning {matchedReference.Count} identified matching point pairs\r\n");
            return (matchedReference, matchedTest);
        }

        /// <summary>
        /// Derives the correspondence from triangle.
        /// </summary>
        /// <param name="triangleMatches">The triangle matches.</param>
        /// <param name="minOccurrences">The minimum occurrences.</param>
        /// <param name="relativeFrequencyThreshold">the minimum percentage of the most prominent match criteria.</param>
        /// <returns></returns>
        private (List<PointData> matchedReference, List<PointData> matchedTest)
                 DeriveCorrespondenceFromTriangles(List<(Triangle ReferenceTriangle, Triangle TestTriangle)> triangleMatches,
                                                    int minOccurrences, double relativeFrequencyThreshold)
        {
            if (triangleMatches.Count == 0)
            {
                ReportProgress("No triangle matches found for correspondence finding.");
                return (new List<PointData>(), new List<PointData>());
            }

            // We need to extract unique pairs of corresponding points
            var pointMapping = new Dictionary<int, PointData>();
            var pointMappingSecond = new Dictionary<int, PointData>();
            var mappingFrequency = new Dictionary<(int refId, int testId), int>();

            // Track how many times each point pair appears as a correspondence
            foreach (var match in triangleMatches)
            {
                var refTriangle = match.ReferenceTriangle;
                var testTriangle = match.TestTriangle;
                // Add all vertices of both triangles to the point mapping
                AddPointToMapping(pointMapping, refTriangle.Point1);
                AddPointToMapping(pointMapping, refTriangle.Point2);
                AddPointToMapping(pointMapping, refTriangle.Point3);

                AddPointToMapping(pointMappingSecond, testTriangle.Point1);
                AddPointToMapping(pointMappingSecond, testTriangle.Point2);
                AddPointToMapping(pointMappingSecond, testTriangle.Point3);


                //Track frequency of this mapping
                TrackMapping(mappingFrequency, refTriangle.Point1.Id, testTriangle.Point1.Id);
                TrackMapping(mappingFrequency, refTriangle.Point2.Id, testTriangle.Point2.Id);
                TrackMapping(mappingFrequency, refTriangle.Point3.Id, testTriangle.Point3.Id);
            }

            // Find the maximum frequency
            int maxFrequency = mappingFrequency.Values.Max();

            // Apply the more sophisticated threshold:
            // Either the minOccurrences or a percentage of maxFrequency
            int frequencyThreshold = Math.Max(minOccurrences, (int)(maxFrequency * relativeFrequencyThreshold));

            ReportProgress($"Maximum pair frequency found across triangles: {maxFrequency}, using threshold: {frequencyThreshold}");

            // Get all mappings meeting the threshold, sorted by frequency
            var frequentMappings = mappingFrequency
                .Where(kv => kv.Value >= frequencyThreshold)
                .OrderByDescending(kv => kv.Value)
                .ToList();


            // Create greedy one-to-one mapping:
            // Assign mappings in order of frequency, skipping conflicts
            var finalMapping = new Dictionary<int, int>(); // ReferenceId -> TestId
            var usedTestIds = new HashSet<int>();

            // Processing in descending frequency makes the greedy choice keep the best-supported
            // pair when two candidates compete for the same point; ties keep dictionary
            // enumeration order.
            foreach (var mapping in frequentMappings)
            {
                int refId = mapping.Key.refId;
                int testId = mapping.Key.testId;

                // Skip if either point is already used in the final mapping
                if (finalMapping.ContainsKey(refId))
                {
                    continue;
                }

                if (usedTestIds.Contains(testId))
                {
                    continue;
                }

                // Add to final mapping and track that these points are used
                finalMapping[refId] = testId;
                usedTestIds.Add(testId);

                ReportProgress($"Confirmed higher-probability matching, reference point {refId} to test point {testId} with frequency {mapping.Value}");

            }

            // Convert the final one-to-one mapping back to point pair lists
            var matchedRef = new List<PointData>();
            var matchedTest = new List<PointData>();

            foreach (var mapping in finalMapping)
            {
                // Both lookups always succeed because every id in finalMapping came from a vertex
                // added to the matching dictionary.
                var refPoint = pointMapping[mapping.Key];
                var testPoint = pointMappingSecond[mapping.Value];

                // Calculate and assign residual
                var residual = refPoint.Coordinates.GetDistanceTo(testPoint.Coordinates);

                // Copies are returned with the residual set, leaving the triangulated input points
                // unchanged.
                var refPointWithResidual = new PointData(refPoint) { Residual = residual };
                var testPointWithResidual = new PointData(testPoint) { Residual = residual };

                matchedRef.Add(refPointWithResidual);
                matchedTest.Add(testPointWithResidual);
            }

            return (matchedRef, matchedTest);
        }

        /// <summary>
        /// Adds the mapped point to mapping.
        /// </summary>
        /// <param name="mapping">The mapping.</param>
        /// <param name="point">The point.</param>
        private void AddPointToMapping(Dictionary<int, PointData> mapping, PointData point)
        {
            if (!mapping.ContainsKey(point.Id))
                mapping[point.Id] = point;
        }

        /// <summary>
        /// Tracks the mapping.
        /// </summary>
        /// <param name="mappingFrequency">The mapping frequency.</param>
        /// <param name="refId">The reference identifier.</param>
        /// <param name="testId">The test identifier.</param>
        private void TrackMapping(Dictionary<(int refId, int testId), int> mappingFrequency, int refId, int testId)
        {
            var key = (refId, testId);
            if (mappingFrequency.ContainsKey(key))
                mappingFrequency[key]++;
            else
                mappingFrequency[key] = 1;
        }

        /// <summary>
        /// Generates the triangulation for visualization.
        /// </summary>
        /// <param name="points">The points.</param>
        /// <returns></returns>
        public List<Triangle> GenerateTriangulationForVisualization(List<PointData> points)
        {
            // Use the same triangulation method as the main algorithm
            return ComputeDelaunayTriangulation(points);
        }


        /// <summary>
        /// Computes the delaunay triangulation.
        /// </summary>
        /// <param name="points">The points.</param>
        /// <returns></returns>
        private List<Triangle> ComputeDelaunayTriangulation(List<PointData> points)
        {
            // Super triangle that contains all points
            var superTriangle = CreateSuperTriangle(points);

            // Start with the super triangle in our triangulation
            var triangles = new List<Triangle> { superTriangle };

            // Incrementally insert each point
            foreach (var point in points)
            {
                // Find all triangles whose circumcircles contain this point
                var badTriangles = FindBadTriangles(triangles, point);

                // Find the edges of the polygonal hole created by the removed triangles
                var boundaryEdges = FindBoundaryEdges(badTriangles);

                // Remove the triangles that will be retriangulated
                foreach (var triangle in badTriangles)
                {
                    // Bad triangles must be removed before the new fan is added, otherwise the new
                    // triangles would overlap the old ones sharing the cavity.
                    triangles.Remove(triangle);
                }

                // Create new triangles from the point to all edges of the boundary
                foreach (var edge in boundaryEdges)
                {
                    // Each new triangle computes its circumcircle immediately so later insertions
                    // can test it without recalculating.
                    var newTriangle = new Triangle(edge.Item1, edge.Item2, point, createCircumcircle: true);
                    triangles.Add(newTriangle);
                }
            }

            // Remove triangles connected to the super triangle vertices
            triangles.RemoveAll(t =>
                t.HasPoint(superTriangle.Point1) ||
                t.HasPoint(superTriangle.Point2) ||
                t.HasPoint(superTriangle.Point3));

            return triangles;
        }

        /// <summary>
        /// Creates the super triangle.
        /// </summary>
        /// <param name="points">The points.</param>
        /// <returns></returns>
        private Triangle CreateSuperTriangle(List<PointData> points)
        {
            // Find the bounding box of all points
            double minX, minY, maxX, maxY;

            // Min and Max throw on an empty list, so triangulating an empty point set fails here
            // rather than returning no triangles.
            minX = points.Min(p => p.Coordinates.X);
            minY = points.Min(p => p.Coordinates.Y);
            maxX = points.Max(p => p.Coordinates.X);
            maxY = points.Max(p => p.Coordinates.Y);
            var dx = maxX - minX;
            var dy = maxY - minY;
            var maxDelta = Math.Max(dx, dy);

            var midX = (minX + maxX) / 2;
            var midY = (minY + maxY) / 2;

            // Create a large triangle that contains all points
            var p1 = new PointData(-1, new Point2d(midX - 20 * maxDelta, midY - maxDelta));
            // The super triangle spans about 40 times the larger bounding-box side so every input
            // point lies well inside it; e.g. a 100 x 50 extent gives vertices 2000 units left,
            // right and above the midpoint. If all points coincide, maxDelta is zero and the super
            // triangle collapses to a point, so no real triangles survive.
            var p2 = new PointData(-2, new Point2d(midX, midY + 20 * maxDelta));
            var p3 = new PointData(-3, new Point2d(midX + 20 * maxDelta, midY - maxDelta));

            return new Triangle(p1, p2, p3, true);
        }


        /// <summary>
        /// Finds the bad triangles.
        /// </summary>
        /// <param name="triangles">The triangles.</param>
        /// <param name="point">The point.</param>
        /// <returns></returns>
        private List<Triangle> FindBadTriangles(List<Triangle> triangles, PointData point)
        {
            var badTriangles = new List<Triangle>();

            foreach (var triangle in triangles)
            {
                // Make sure the triangle has a circumcircle
                if (!triangle.HasCircumcircle)
                {
                    triangle.CalculateCircumcircle();
                }

                // Check if the point is inside the circumcircle
                if (triangle.IsPointInCircumcircle(point.Coordinates))
                {
                    badTriangles.Add(triangle);
                }
            }

            return badTriangles;
        }

        /// <summary>
        /// Finds the boundary edges.
        /// </summary>
        /// <param name="badTriangles">The bad triangles.</param>
        /// <returns></returns>
        private List<(PointData, PointData)> FindBoundaryEdges(List<Triangle> badTriangles)
        {
            var edgeCounts = new Dictionary<string, int>();

            // Count how many times each edge appears
            foreach (var triangle in badTriangles)
            {
                var edges = triangle.GetEdges();
                foreach (var edge in edges)
                {
                    // Counting happens in a first pass over all bad triangles because a single
                    // pass cannot know whether a later triangle shares the edge.
                    var edgeHash = Triangle.GetEdgeHash(edge.Item1, edge.Item2);
                    if (edgeCounts.ContainsKey(edgeHash))
                    {
                        edgeCounts[edgeHash]++;
                    }
                    else
                    {
                        edgeCounts[edgeHash] = 1;
                    }
                }
            }

            // Boundary edges appear only once (not shared with another bad triangle)
            var boundaryEdges = new List<(PointData, PointData)>();

            foreach (var triangle in badTriangles)
            {
                var edges = triangle.GetEdges();
                foreach (var edge in edges)
                {
                    var edgeHash = Triangle.GetEdgeHash(edge.Item1, edge.Item2);
                    // An edge shared by two bad triangles lies inside the cavity and is discarded;
                    // only edges seen once form the hole boundary that the new point is fanned to.
                    // The hash is expected to be order-independent so both windings of a shared
                    // edge collide.
                    if (edgeCounts[edgeHash] == 1)
                    {
                        boundaryEdges.Add(edge);
                    }
                }
            }

            return boundaryEdges;
        }

        /// <summary>
        /// Applies the kd tree mapping.
        /// </summary>
        /// <param name="referencePoints">The reference points.</param>
        /// <param name="transformedTest">The transformed test.</param>
        /// <param name="initialRef">The initial reference.</param>
        /// <param name="initialTest">The initial test.</param>
        /// <returns></returns>
        private (List<PointData> matchedReference, List<PointData> matchedTest)
                                              ApplyKDTreeMapping(
                                               List<PointData> referencePoints,
                                               List<PointData> transformedTest,
                                               List<PointData> initialRef,
                                               List<PointData> initialTest)
        {
            // Ids, not indices, track use, so reference and test ids are assumed unique within
            // each set.
            var usedReferencePoints = new HashSet<int>(initialRef.Select(p => p.Id));
            var usedTestPoints = new HashSet<int>(initialTest.Select(p => p.Id));

            // Create copies of the initial point pairs
            var matchedRef = new List<PointData>(initialRef);
            var matchedTest = new List<PointData>(initialTest);

            // Create spatial index from the reference points
            var kdTree = new KdTreeUtility(referencePoints);

            // For each transformed test point, find the nearest unused reference point
            foreach (var testPoint in transformedTest)
            {
                // Test points already paired by triangle matching are skipped, so each test id is
                // used at most once.
                if (usedTestPoints.Contains(testPoint.Id))
                    continue;

                int nearestRefIndex =
                         kdTree.FindNearestWithinDistance(testPoint.Coordinates, QualityTolerance * 10);
                if (nearestRefIndex == -1)
                    continue; // No reference point within the distance
                var nearestRef = kdTree.GetPointAtIndex(nearestRefIndex);

                // Skip if this reference point is already used in a triangle match
                if (usedReferencePoints.Contains(nearestRef.Id))
                    continue;

                // Add this new match
                var refPointWithResidual = new PointData(nearestRef) { Residual = testPoint.Coordinates.GetDistanceTo(nearestRef.Coordinates) };
                var testPointWithResidual = new PointData(testPoint) { Residual = testPoint.Coordinates.GetDistanceTo(nearestRef.Coordinates) };

                matchedRef.Add(refPointWithResidual);
                matchedTest.Add(testPointWithResidual);

                // Mark these points as used
                usedReferencePoints.Add(nearestRef.Id);
                usedTestPoints.Add(testPoint.Id);
            }

            return (matchedRef, matchedTest);
        }


        /// <summary>
        /// Reports the progress.
        /// </summary>
        /// <param name="message">The message.</param>
        private void ReportProgress(string message)
        {
            // Progress is reported with a fixed value of zero; only the message carries
            // information, and nothing is raised when no handler is attached.
            ProgressChanged?.Invoke(this, new ProgressEventArgs(message, 0));
        }
    }
}
