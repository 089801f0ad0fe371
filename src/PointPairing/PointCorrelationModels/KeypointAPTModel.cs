using Autodesk.AutoCAD.Geometry;
using Proc_Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// Implementation of keypoint detection and APT triangle matching algorithm
    /// </summary>
    public class KeypointAPTModel : IPointCorrelationModel.ILineBasedPointCorrelationModel
    {
        /// <summary>
        /// Gets the model name displayed to the user
        /// </summary>
        public string Name => "Keypoint-APT Matching";

        /// <summary>
        /// Gets a brief description of the model's algorithm
        /// </summary>
        public string Description => "Advanced point correlation using keypoint detection and APT triangle matching";

        /// <summary>
        /// Progress reporting event for long-running operations
        /// </summary>
        public event EventHandler<CorrelationUtilities.ProgressEventArgs> ProgressChanged;

        // Properties from interface
        public CorrelationUtilities.PointNumberingOption NumberingOption { get; set; } = CorrelationUtilities.PointNumberingOption.PreserveReferenceIds;
        public int AutoNumberingStartValue { get; set; } = 1;

        // Algorithm-specific properties with default values
        public double APRatioTolerance { get; set; } = 0.15;
        public double MinMatchQuality { get; set; } = 0.3;
        public bool UseTriangleChains { get; set; } = true;
        public bool ApplyScale { get; set; } = false;
        public double SideRatioWeight { get; set; } = 40.0;
        public double AngleWeight { get; set; } = 60.0;
        public int MinVoteCount { get; set; } = 25;
        public int MaxTestPerRef { get; set; } = 3;
        public int MinChainLength { get; set; } = 12;
        public bool UseKDTree { get; set; } = true;
        public double DistanceThreshold { get; set; } = 10.0;
        public double KDTreeOverlapRatio { get; set; } = 1.2;
        public int KDTreeMaxPointsToConsider { get; set; } = 0; // 0 means use all points
        public bool KDTreeUseAdaptiveRadius { get; set; } = false;
        public double KDTreeAdaptiveRadiusFactor { get; set; } = 1.5;

        // Specialized parameters for triangle binning
        public double AngleSimilarityThreshold { get; set; } = 0.85;
        public double TriangleBinSize { get; set; } = 0.05;
        public bool CheckAdjacentBins { get; set; } = true;
        public double LineLengthBinSize { get; set; } = 0.5;

        // Best chain found by the most recent triangle chain search
        private TriangleChain lastBestChain;

        // Specialized parameters for match selection
        public bool SuppressWeakMatches { get; set; } = true;
        public double MinTotalVoteWeight { get; set; } = 0.0;
        public double StrongWinnerRatio { get; set; } = 1.0;

        /// <summary>
        /// Correlate two sets of points using the keypoint and APT algorithm
        /// </summary>
        /// <param name="referencePoints">Reference point set (serving as the basis for correlation)</param>
        /// <param name="testPoints">Test point set to be correlated to the reference set</param>
        public (List<PointData>, List<PointData>) CorrelatePointSets(
            List<PointData> referencePoints,
            List<PointData> testPoints)
        {
            // For the basic method, we need to generate lines first before creating triangles
            // So we'll call the version of the method that takes lines and let it handle triangle generation
            return CorrelatePointSets(referencePoints, testPoints, null, null);
        }

        /// <summary>
        /// Correlate two sets of points using the keypoint and APT algorithm
        /// </summary>
        public (List<PointData>, List<PointData>) CorrelatePointSets(
            List<PointData> referencePoints,
            List<PointData> testPoints,
            List<PointLine> referenceLines,
            List<PointLine> testLines)
        {
            // We'll populate this result structure as we go
            (List<PointData> referenceCorrelatedPoints, List<PointData> testCorrelatedPoints) result
                = (new List<PointData>(), new List<PointData>());

            // Any exception in the stages below is logged and turned into an empty pair of lists,
            // so callers never see a throw from this method. The logger section is closed on this
            // path too.
            try
            {
                // Start the section with the logger
                Log.StartSection("KeypointAPTCorrelation");

                Log.Info($"Entered main function: reference points: {referencePoints?.Count ?? 0}, test points: {testPoints?.Count ?? 0}, reference lines: {referenceLines?.Count ?? 0}, test lines: {testLines?.Count ?? 0}", "KeypointAPTModel");
                
                // Check minimum requirements based on the input type
                if ((referencePoints == null || referencePoints.Count < 3) &&
                    (referenceLines == null || referenceLines.Count < 3))
                {
                    Log.Warning("Reference point set must have at least 3 points or pre-generated lines", "KeypointAPTModel");
                    Log.EndSection("KeypointAPTCorrelation");
                    return (new List<PointData>(), new List<PointData>());
                }

                if ((testPoints == null || testPoints.Count < 3) &&
                    (testLines == null || testLines.Count < 3))
                {
                    Log.Warning("Test point set must have at least 3 points or pre-generated lines", "KeypointAPTModel");
                    Log.EndSection("KeypointAPTCorrelation");
                    return (new List<PointData>(), new List<PointData>());
                }

                ReportProgress("STAGE 1: Starting keypoint-apt correlation", 0);
                ReportProgress("STAGE 2: Generating hashed lines...", 0);


                List<Triangle> referenceTriangles, testTriangles;
                

                // The reference and test triangle sets are built the same way. Their APRatio
                // values therefore use the same binning settings and can be compared directly.
                referenceTriangles = GenerateTriangles(referenceLines, referencePoints);
                Log.Debug($"Generated {referenceTriangles.Count} reference triangles", "KeypointAPTModel");

                ReportProgress("STAGE 3: Generating hashed triangles...", 0);
                testTriangles = GenerateTriangles(testLines, testPoints);
                Log.Debug($"Generated {testTriangles.Count} test triangles", "KeypointAPTModel");

                // Step 3: Match triangles between the two sets
                if (UseTriangleChains)
                {
                    ReportProgress("STAGE 4a: Using triangle chains...", 0);
                    result = FindMatchesUsingTriangleChains(referenceTriangles, testTriangles, referencePoints, testPoints);
                }
                else
                {
                    ReportProgress("STAGE 4a: Using legacy method...", 0);

                    // Original triangle matching approach
                    var triangleMatches = FindPotentialTriangleMatches(referenceTriangles, testTriangles);

                    // Convert triangle matches to point correspondences
                    var pointCorrespondences = CreatePointCorrespondences(triangleMatches);

                    // Resolve conflicting correspondences
                    var resolvedCorrespondences = ResolveConflicts(pointCorrespondences);

                    // Resolve test points claimed by more than one reference point
                    resolvedCorrespondences = ResolveMultiLineMappings(resolvedCorrespondences, pointCorrespondences);

                    // Create output point sets with minimal properties populated
                    var correlatedReferencePoints = new List<PointData>();
                    var correlatedTestPoints = new List<PointData>();

                    // Use dictionary for faster lookups
                    var refPointDict = referencePoints.ToDictionary(p => p.Id);
                    var testPointDict = testPoints.ToDictionary(p => p.Id);

                    foreach (var mapping in resolvedCorrespondences)
                    {
                        int refPointId = mapping.Key;
                        int testPointId = mapping.Value;

                        // Ids in the mapping that are not found in either point list are dropped
                        // silently, not reported.
                        if (refPointDict.TryGetValue(refPointId, out PointData refPoint) &&
                            testPointDict.TryGetValue(testPointId, out PointData testPoint))
                        {
                            // Calculate correlation residual (distance between correlated points)
                            double residual = refPoint.Coordinates.GetDistanceTo(testPoint.Coordinates);

                            // Create clones with residual populated
                            var refPointClone = new PointData(refPoint) { Residual = residual };
                            var testPointClone = new PointData(testPoint) { Residual = residual };
                            correlatedReferencePoints.Add(refPointClone);
                            correlatedTestPoints.Add(testPointClone);
                        }
                    }

                    result = (correlatedReferencePoints, correlatedTestPoints);

                    Log.Debug($"Multi-line mapping resolution: Found {result.Item1.Count} final correspondences", "KeypointAPTModel");
                }

                Log.Debug($"After main processing: Triangle chains={UseTriangleChains}, KD-tree={UseKDTree}", "KeypointAPTModel");

                // Step 4: Apply KD-tree refinement if requested. It searches the point lists, so
                // a call given only pre-generated lines keeps the matches found so far.
                if (UseKDTree && result.Item1.Count > 0 && referencePoints != null && testPoints != null)
                {
                    ReportProgress("STAGE 5: Refining correspondences using KD-tree spatial matching...", 0);

                    int beforeCount = result.Item1.Count;
                    var refinedResult = RefineMatchesWithKDTree(
                        referencePoints,
                        testPoints,
                        result.Item1,
                        result.Item2);

                    int afterCount = refinedResult.Item1.Count;
                    int newCorrespondences = afterCount - beforeCount;

                    Log.Debug($"KD-tree refinement found {newCorrespondences} new correspondences", "KeypointAPTModel");

                    // Update result
                    result = refinedResult;
                }


                // Average and Max throw on an empty sequence, so the summary is only computed when
                // there is at least one pair.
                if (result.Item1.Count > 0)
                {
                    // After correlation is complete
                    var residuals = result.Item1.Average(p => p.Residual);
                    var maxResidual = result.Item1.Max(p => p.Residual);

                    Log.Info($"Created {result.Item1.Count} correspondences with residuals - Avg: {residuals:F2}m, Max: {maxResidual:F2}",
                        "KeypointAPTModel");
                }
                else
                {
                    Log.Info("No correspondences created", "KeypointAPTModel");
                }

                ReportProgress($"Completed correlation with {result.Item1.Count} corresponding sets", 0);
                Log.EndSection("KeypointAPTCorrelation");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error("Error in keypoint-APT correlation: " + ex.Message, "KeypointAPTModel");

                // Add the stack trace for better debugging
                if (ex.StackTrace != null)
                {
                    Log.Error("Stack trace: " + ex.StackTrace, "KeypointAPTModel");
                }

                Log.EndSection("KeypointAPTCorrelation");
                return (new List<PointData>(), new List<PointData>());
            }
        }
        
        /// <summary>
        /// Reports progress to subscribers
        /// </summary>
        /// <param name="message">Progress message</param>
        /// <param name="percentage">Completion percentage (0-100)</param>
        private void ReportProgress(string message, int percentage = 0)
        {
            Log.Debug(message, "KeypointAPTModel");
            ProgressChanged?.Invoke(this, new CorrelationUtilities.ProgressEventArgs(message, percentage));
        }

        /// <summary>
        /// Calculates the Angle-Preserving Transformation (APT) quality between two triangles
        /// </summary>
        /// <param name="triangle1">First triangle</param>
        /// <param name="triangle2">Second triangle</param>
        /// <returns>Quality score from 0-1 where 1 is perfect match</returns>
        private double CalculateTriangleAPTQuality(Triangle triangle1, Triangle triangle2)
        {
            // Make sure keypoints are identified
            if (triangle1.KeyPoint == null)
                triangle1.IdentifyKeypoint();

            if (triangle2.KeyPoint == null)
                triangle2.IdentifyKeypoint();

            // Use the SAS quality calculation that's now in the Triangle class
            double quality = triangle1.CalculateSASQuality(
                triangle2,
                SideRatioWeight,
                AngleWeight);

            Log.Trace($"APT quality {quality:F2} between triangles {{{triangle1.Point1.Id},{triangle1.Point2.Id},{triangle1.Point3.Id}}} and {{{triangle2.Point1.Id},{triangle2.Point2.Id},{triangle2.Point3.Id}}}", "KeypointAPTModel");

            // Apply match quality threshold
            if (quality < MinMatchQuality)
            {
                Log.Trace($"Quality {quality:F2} below threshold {MinMatchQuality:F2}", "KeypointAPTModel");
                return 0;
            }

            return quality;
        }

        /// <summary>
        /// Checks if triangles match based on APT criteria
        /// </summary>
        /// <param name="triangle1">First triangle to compare</param>
        /// <param name="triangle2">Second triangle to compare</param>
        /// <param name="quality">The quality score from the comparison</param>
        /// <returns>True if triangles match sufficiently</returns>
        private bool AreTrianglesAPTMatch(Triangle triangle1, Triangle triangle2, out double quality)
        {
            // Quick pre-check based on APT ratio
            double aptRatioDiff = Math.Abs(triangle1.APRatio - triangle2.APRatio);
            if (aptRatioDiff > APRatioTolerance)
            {
                quality = 0;
                return false;
            }

            // Calculate detailed APT quality
            quality = CalculateTriangleAPTQuality(triangle1, triangle2);

            // The threshold is applied a second time here because CalculateTriangleAPTQuality
            // already maps sub-threshold scores to 0.
            return quality >= MinMatchQuality;
        }

        /// <summary>
        /// Ensures lines are available by generating them if necessary
        /// </summary>
        private List<PointLine> EnsureLinesAvailable(
            List<PointData> points = null,
            List<PointLine> existingLines = null)
        {
            // If lines are already provided, return them
            if (existingLines != null && existingLines.Count > 0)
            {
                Log.Debug($"Using {existingLines.Count} pre-computed lines", "KeypointAPTModel");
                return existingLines;
            }
            // Otherwise, generate lines from points
            else if (points?.Count > 0)
            {
                Log.Debug($"No pre-computed lines available. Generating lines from {points.Count} points", "KeypointAPTModel");
                var lineGenerator = new LineHashBin();
                return lineGenerator.GenerateLinesFromPoints(points);
            }

            Log.Warning("No points or lines available", "KeypointAPTModel");
            return new List<PointLine>();
        }

        /// <summary>
        /// Generates triangles either from provided lines or by creating them from points
        /// </summary>
        private List<Triangle> GenerateTriangles(
            List<PointLine> lines = null,
            List<PointData> points = null)
        {
            // First, ensure we have lines
            lines = EnsureLinesAvailable(points, lines);

            Log.Debug($"Generating triangles from {lines.Count} lines", "KeypointAPTModel");

            // Generate triangles from lines
            List<Triangle> triangles = new TriangleHashBin
            {
                BinningProperty = TriangleComparisonProperty.APRatio,
                BinSize = TriangleBinSize,
                CheckAdjacentBins = CheckAdjacentBins,
                AngleSimilarityThreshold = AngleSimilarityThreshold
            }.GenerateTrianglesFromLines(lines);

            // Build triangle adjacency graph if needed
            if (UseTriangleChains)
            {
                Log.Debug("Building triangle adjacency graph", "KeypointAPTModel");
                TriangleChainUtility.BuildTriangleAdjacency(triangles);
                Log.Debug($"Built adjacency graph for {triangles.Count} triangles", "KeypointAPTModel");
            }

            Log.Debug($"Generated {triangles.Count} triangles", "KeypointAPTModel");
            return triangles;
        }
        private void LogTriangleMatchingSummary(List<Triangle> triangles)
        {
            Log.Debug($"Found {triangles.Count} potential triangle matches", "KeypointAPTModel");
            ReportProgress($"Identified {triangles.Count} potential triangle pairs", 100);
        }

        private List<(Triangle, Triangle, double)> FindPotentialTriangleMatches(
            List<Triangle> referenceTriangles,
            List<Triangle> testTriangles)
        {
            Log.Debug($"Finding matches between {referenceTriangles.Count} reference triangles and {testTriangles.Count} test triangles", "KeypointAPTModel");

            // Report the size of each triangle set
            LogTriangleMatchingSummary(referenceTriangles);
            LogTriangleMatchingSummary(testTriangles);

            // First, filter triangle pairs by their binned properties
            TrianglePropertyBinner binner = new TrianglePropertyBinner
            {
                BinningProperty = TriangleComparisonProperty.APRatio,
                BinSize = TriangleBinSize,
                CheckAdjacentBins = CheckAdjacentBins,
                AngleSimilarityThreshold = AngleSimilarityThreshold
            };

            // The binner only returns candidate pairs whose APRatio falls in the same or a
            // neighbouring bin and within APRatioTolerance. Pairs outside that range are never
            // scored.
            var potentialMatches = binner.FindPotentialMatches(
                referenceTriangles,
                testTriangles,
                APRatioTolerance);

            // Score all matches with SAS quality
            var scoredMatches = new List<(Triangle, Triangle, double)>();

            foreach (var match in potentialMatches)
            {
                Triangle refTriangle = match.Item1;
                Triangle testTriangle = match.Item2;

                // Calculate the SAS-based quality 
                double quality = CalculateTriangleAPTQuality(refTriangle, testTriangle);

                // Apply minimal base quality filter
                if (quality >= MinMatchQuality)
                {
                    scoredMatches.Add((refTriangle, testTriangle, quality));
                }
            }

            // Sort by quality, best matches first
            scoredMatches.Sort((a, b) => b.Item3.CompareTo(a.Item3));

            Log.Debug($"Found {scoredMatches.Count} potential triangle matches after filtering", "KeypointAPTModel");

            return scoredMatches;
        }
        

        /// <summary>
        /// Creates point correspondences from triangle matches, accumulating the match quality per point pair
        /// </summary>
        private Dictionary<int, Dictionary<int, double>> CreatePointCorrespondences(
            List<(Triangle, Triangle, double)> triangleMatches)
        {
            Log.Debug($"Creating point correspondences from {triangleMatches.Count} triangle matches", "KeypointAPTModel");

            // Use dictionaries for faster lookups and updates
            var pointMappings = new Dictionary<int, Dictionary<int, double>>();

            foreach (var match in triangleMatches)
            {
                Triangle refTriangle = match.Item1;
                Triangle testTriangle = match.Item2;
                double matchQuality = match.Item3; // Already includes SAS-based quality

                // Each triangle match adds one vote for each vertex pair. The vertex pairing comes
                // from the reference triangle's point mapping.
                var mapping = refTriangle.CreatePointMapping(testTriangle);

                foreach (var pair in mapping)
                {
                    int refPointId = pair.Key;
                    int testPointId = pair.Value;

                    if (!pointMappings.ContainsKey(refPointId))
                    {
                        pointMappings[refPointId] = new Dictionary<int, double>();
                    }

                    if (!pointMappings[refPointId].ContainsKey(testPointId))
                    {
                        pointMappings[refPointId][testPointId] = 0;
                    }

                    // Votes are summed quality values, not counts. For example, a pair seen in
                    // three triangle matches scoring 40, 50 and 60 gets a weight of 150.
                    pointMappings[refPointId][testPointId] += matchQuality;
                }
            }

            // Log summary stats
            int totalReferencePoints = pointMappings.Count;
            int totalCorrespondences = 0;
            int maxMappingsPerPoint = 0;

            foreach (var point in pointMappings.Values)
            {
                totalCorrespondences += point.Count;
                maxMappingsPerPoint = Math.Max(maxMappingsPerPoint, point.Count);
            }

            Log.Debug($"Created point correspondences for {totalReferencePoints} reference points with {totalCorrespondences} candidates " +
                       $"(max mappings per point: {maxMappingsPerPoint})", "KeypointAPTModel");

            return pointMappings;
        }

        /// <summary>
        /// Resolves between multiple potential mappings for each reference point
        /// </summary>
        private Dictionary<int, int> ResolveConflicts(
            Dictionary<int, Dictionary<int, double>> pointCorrespondences)
        {
            Log.Debug("Resolving conflicting correspondences", "KeypointAPTModel");

            var resolvedMapping = new Dictionary<int, int>();
            // Each test point holds at most one reference point here. A later reference point with
            // higher quality takes the test point over.
            var usedTestPoints = new Dictionary<int, int>(); // Maps test point ID to reference point ID

            // Sort reference points by total vote weight (descending)
            var sortedReferencePoints = pointCorrespondences
                .OrderByDescending(p => p.Value.Values.Sum());

            foreach (var refPoint in sortedReferencePoints)
            {
                int refPointId = refPoint.Key;
                var testCorrespondences = refPoint.Value;

                // Quick out if no correspondences
                if (testCorrespondences.Count == 0)
                {
                    continue;
                }

                // Check the total vote weight first
                var voteCount = testCorrespondences.Values.Sum();
                // MinVoteCount is compared against summed quality, not a number of matches. With
                // the defaults, one triangle match at quality 30 already passes 25.
                if (voteCount < MinVoteCount)
                {
                    Log.Trace($"Skipping point {refPointId} - insufficient votes: {voteCount:F2} < threshold {MinVoteCount}", "KeypointAPTModel");
                    continue;
                }

                // Then sort by match quality
                var sortedCorrespondences = testCorrespondences
                    .OrderByDescending(c => c.Value)
                    .ToList();

                // Determine if this is a "strong winner" match or a close call
                bool isStrongWinner = sortedCorrespondences.Count == 1 ||
                                       sortedCorrespondences[0].Value > (sortedCorrespondences[1].Value * StrongWinnerRatio);

                // Nothing to do here if there's weak support
                if (SuppressWeakMatches)
                {
                    // MinTotalVoteWeight defaults to 0, so by default only the strong-winner rule
                    // suppresses matches here.
                    if (!isStrongWinner || voteCount < MinTotalVoteWeight)
                    {
                        Log.Trace($"Suppressing match for point {refPointId} - insufficient support: votes: {voteCount:F2}, strong winner: {isStrongWinner}", "KeypointAPTModel");
                        continue;
                    }
                }


                // Take the best available match
                var bestMatch = sortedCorrespondences[0];
                int bestTestPointId = bestMatch.Key;
                double bestQuality = bestMatch.Value;

                // Check if this test point is already claimed
                if (usedTestPoints.ContainsKey(bestTestPointId))
                {
                    // Compare with the existing match
                    int existingRefPointId = usedTestPoints[bestTestPointId];
                    double existingQuality = pointCorrespondences[existingRefPointId][bestTestPointId];

                    // On equal quality the earlier assignment stays. Because of the sort order,
                    // that is the reference point with more total support.
                    if (existingQuality >= bestQuality)
                    {
                        // Keep existing match
                        Log.Trace($"Skipping point {refPointId} -> {bestTestPointId}: already assigned to {existingRefPointId} with higher quality {existingQuality:F2} vs {bestQuality:F2}", "KeypointAPTModel");
                        continue;
                    }
                    else
                    {
                        // Remove the old mapping
                        resolvedMapping.Remove(existingRefPointId);
                        Log.Trace($"Replaced reference point {existingRefPointId} -> {bestTestPointId} " +
                                  $"(quality {existingQuality:F2}) with {refPointId} (quality {bestQuality:F2})", "KeypointAPTModel");
                    }
                }

                // Add or update the mapping
                resolvedMapping[refPointId] = bestTestPointId;
                usedTestPoints[bestTestPointId] = refPointId;

                Log.Trace($"Assigned reference point {refPointId} -> {bestTestPointId} " +
                          $"with quality {bestQuality:F2} ({(isStrongWinner ? "strong winner" : "close call")})", "KeypointAPTModel");

                // Stop once the assignment limit is reached
                if (usedTestPoints.Count >= MaxTestPerRef * pointCorrespondences.Count)
                {
                    Log.Debug($"Reached maximum number of test point assignments " +
                              $"({MaxTestPerRef} per reference x {pointCorrespondences.Count} references = {MaxTestPerRef * pointCorrespondences.Count})", "KeypointAPTModel");
                    break;
                }
            }

            Log.Debug($"Resolved to {resolvedMapping.Count} unique point mappings", "KeypointAPTModel");

            return resolvedMapping;
        }

        /// <summary>
        /// Keeps only the strongest reference point for each test point that several reference points map to
        /// </summary>
        private Dictionary<int, int> ResolveMultiLineMappings(
            Dictionary<int, int> mapping,
            Dictionary<int, Dictionary<int, double>> pointCorrespondences)
        {
            Log.Debug("Resolving multi-line mappings", "KeypointAPTModel");

            // Count how many reference points map to each test point
            var testPointUsage = new Dictionary<int, int>();
            // The input is keyed by reference point, so only the test side can have duplicates.
            // This pass counts them.
            foreach (int testPointId in mapping.Values)
            {
                if (!testPointUsage.ContainsKey(testPointId))
                    testPointUsage[testPointId] = 0;
                testPointUsage[testPointId]++;
            }

            var sharedTestPoints = testPointUsage
                .Where(kvp => kvp.Value > 1)
                .Select(kvp => kvp.Key)
                .ToList();

            if (sharedTestPoints.Count == 0)
            {
                Log.Debug("No multi-line mappings found", "KeypointAPTModel");
                return mapping;
            }

            Log.Debug($"Found {sharedTestPoints.Count} test points with multiple mappings", "KeypointAPTModel");

            // Removals go into a copy so the original mapping can still be scanned for
            // competitors.
            var resolvedMapping = new Dictionary<int, int>(mapping);

            foreach (int testPointId in sharedTestPoints)
            {
                var competingRefPoints = mapping
                    .Where(kvp => kvp.Value == testPointId)
                    .Select(kvp => kvp.Key)
                    .ToList();

                Log.Trace($"Test point {testPointId} is mapped from {competingRefPoints.Count} reference points: {string.Join(", ", competingRefPoints)}", "KeypointAPTModel");

                // Pick the reference point with the highest accumulated weight
                int bestRefPointId = competingRefPoints[0];
                // Starting from 0 with the first competitor as the default, the first listed
                // reference point is kept if all weights are 0. On equal weights the earlier one
                // wins.
                double bestWeight = 0;
                foreach (int refPointId in competingRefPoints)
                {
                    // Every mapping here came from pointCorrespondences, so this lookup has an
                    // entry for each competing pair.
                    double weight = pointCorrespondences[refPointId][testPointId];
                    if (weight > bestWeight)
                    {
                        bestWeight = weight;
                        bestRefPointId = refPointId;
                    }
                }

                // Drop all other mappings to this test point
                foreach (int refPointId in competingRefPoints)
                {
                    if (refPointId == bestRefPointId)
                        continue;

                    resolvedMapping.Remove(refPointId);
                    Log.Trace($"Removed mapping {refPointId} -> {testPointId} " +
                              $"(kept {bestRefPointId} with weight {bestWeight:F2})", "KeypointAPTModel");
                }
            }

            int removedCount = mapping.Count - resolvedMapping.Count;
            Log.Debug($"Removed {removedCount} conflicting mappings, {resolvedMapping.Count} mappings remain", "KeypointAPTModel");

            return resolvedMapping;
        }
      
        /// <summary>
        /// Finds matching points using triangle chain matching
        /// </summary>
        private (List<PointData>, List<PointData>) FindMatchesUsingTriangleChains(
            List<Triangle> referenceTriangles,
            List<Triangle> testTriangles,
            List<PointData> referencePoints,
            List<PointData> testPoints)
        {
            Log.Debug($"BEGIN {nameof(FindMatchesUsingTriangleChains)}", "KeypointAPTModel");

            // First, get potential triangle matches
            var triangleMatches = FindPotentialTriangleMatches(
                referenceTriangles,
                testTriangles);

            // Create simple triangle match tuples for chain building
            var simpleTriMatch = triangleMatches.Select(m => (m.Item1, m.Item2)).ToList();

            // Find consistent triangle chains
            ReportProgress("Building consistent triangle chains...");
            Log.Debug($"Building consistent triangle chains from {simpleTriMatch.Count} triangle matches", "KeypointAPTModel");
            var chains = TriangleChainUtility.FindConsistentTriangleChains(simpleTriMatch, MinChainLength);

            Log.Debug($"Found {chains.Count} consistent triangle chains", "KeypointAPTModel");

            // When no chain reaches MinChainLength, the method returns empty lists. The caller
            // then also skips KD-tree refinement, because there are no pairs to align from.
            if (chains.Count == 0)
            {
                ReportProgress("No consistent triangle chains found");
                Log.Warning("No consistent triangle chains found", "KeypointAPTModel");
                return (new List<PointData>(), new List<PointData>());
            }

            // Find the maximum quality score
            double maxQuality = chains.Max(c => c.QualityScore);

            // Filter to chains within 5% of max quality
            var qualityThreshold = maxQuality * 0.95;

            // Get the best chain - first by length, then by mapping coherence
            var bestChains = chains
                .Where(c => c.QualityScore >= qualityThreshold)
                .OrderByDescending(c => c.Length)                  // Primary: Length
                .ThenByDescending(c => c.MappingCoherence)         // Secondary: Mapping coherence
                .ToList();

            TriangleChain bestChain = bestChains.First();
            // The chosen chain is kept in a field so it can be inspected after this call.
            lastBestChain = bestChain;

            // Log the best chain quality
            Log.Info($"Chain containing {bestChain.Length} matched triangles, quality: {bestChain.QualityScore:F2}", "KeypointAPTModel");

            // Log coherence details if available
            if (bestChain.ShapeConsistency > 0)
            {
                Log.Info($"Chain coherence: shape={bestChain.ShapeConsistency:F2}, mapping={bestChain.MappingCoherence:F2}, topology={bestChain.TopologicalConsistency:F2}",
                    "KeypointAPTModel");
            }

            // Extract point correspondences from the chain
            var correspondences = TriangleChainUtility.ExtractPointCorrespondences(bestChain);

            // Ensure we never return null lists
            if (correspondences.Item1 == null)
                correspondences.Item1 = new List<PointData>();
            if (correspondences.Item2 == null)
                correspondences.Item2 = new List<PointData>();

            Log.Debug($"Created {correspondences.Item1.Count} point correspondences from best chain",
                      "KeypointAPTModel");

            return correspondences;
        }

        /// <summary>
        /// Applies KD-tree spatial indexing to refine point correspondences
        /// </summary>
        private (List<PointData>, List<PointData>) RefineMatchesWithKDTree(
            List<PointData> referencePoints,
            List<PointData> testPoints,
            List<PointData> correspondingRefPoints,
            List<PointData> correspondingTestPoints)
        {
            Log.Debug($"Refining {correspondingRefPoints.Count} initial correspondences using KD-tree", "KeypointAPTModel");

            // Set of point IDs already included in correspondences
            var usedRefPointIds = new HashSet<int>(correspondingRefPoints.Select(p => p.Id));
            var usedTestPointIds = new HashSet<int>(correspondingTestPoints.Select(p => p.Id));

            // Create copies of the initial correspondence lists to add to
            var refinedRefPoints = new List<PointData>(correspondingRefPoints);
            var refinedTestPoints = new List<PointData>(correspondingTestPoints);

            // 1. Create a transformation using existing correspondences
            Log.Debug("Computing transformation from existing correspondences", "KeypointAPTModel");
            // The alignment is fitted only from the pairs found so far. Its quality limits how far
            // the nearest-neighbour search can be trusted. Scale is fitted only when ApplyScale is
            // set.
            var transform = TriangleChainUtility.ComputeTransformation(
                correspondingRefPoints,
                correspondingTestPoints,
                ApplyScale);

            // Log the transformation found
            Log.Debug($"KD-tree transform: scale={transform.Scale:F3}, rotation={transform.Rotation:F3}, offset X={transform.OffsetX:F3}, Y={transform.OffsetY:F3}",
                      "KeypointAPTModel");

            // 2. Transform all test points
            Log.Debug("Transforming test points for KD-tree matching", "KeypointAPTModel");
            var transformedTestPoints = TriangleChainUtility.ApplyTransformation(testPoints, transform);


            // 3. Build KD-tree from all reference points for faster lookup
            var kdTree = new KdTreeUtility(referencePoints);
            
            // Choose which test points to process (all or a subset)
            var pointsToProcess = transformedTestPoints;
            // The cap keeps the transformed test points nearest the coordinate origin. Which
            // points survive therefore depends on where the aligned set lies.
            if (KDTreeMaxPointsToConsider > 0 && pointsToProcess.Count > KDTreeMaxPointsToConsider)
            {
                // Take a subset - preferring points closest to the origin
                pointsToProcess = pointsToProcess
                    .OrderBy(p => p.Coordinates.GetDistanceTo(new Point2d(0, 0)))
                    .Take(KDTreeMaxPointsToConsider)
                    .ToList();
                
                Log.Debug($"Limiting KD-tree processing from {transformedTestPoints.Count} to {pointsToProcess.Count}", 
                    "KeypointAPTModel");
            }
            
            // Calculate adaptive distance threshold if enabled
            double currentThreshold = 0;
            // The adaptive radius replaces DistanceThreshold completely. It is the mean pairwise
            // spacing of the reference points times KDTreeAdaptiveRadiusFactor.
            if (KDTreeUseAdaptiveRadius)
            {
                // Calculate adaptive threshold based on point density
                currentThreshold = CalculateAdaptiveRadius(referencePoints);
                Log.Debug($"Using adaptive KD-tree radius: {currentThreshold:F2}",
                    "KeypointAPTModel");
            }

            // 4. For each transformed test point, try to find unmatched reference points
            int newCorrespondences = 0;
            int processedCount = 0;
            // pointsToProcess is taken from the transformed list, so this lookup returns the same
            // transformed point. This keeps the lookup valid after the subset step.
            var transformedDict = transformedTestPoints.ToDictionary(p => p.Id);
            
            foreach (var testPoint in pointsToProcess)
            {
                processedCount++;
                // Skip test points that are already matched
                if (usedTestPointIds.Contains(testPoint.Id))
                    continue;

                // Find the corresponding transformed point
                var transformedPoint = transformedDict[testPoint.Id];

                // Find nearest reference point to this transformed test point
                // Use adaptive radius if enabled
                double searchThreshold = DistanceThreshold;
                if (KDTreeUseAdaptiveRadius)
                {
                    // Use adaptive threshold scaled by the factor
                    searchThreshold = currentThreshold * KDTreeAdaptiveRadiusFactor;
                }
                
                // Find nearest point within our threshold
                int nearestIndex = kdTree.FindNearestWithinDistance(
                    transformedPoint.Coordinates,
                    searchThreshold);

                // If nearest point exists and is not already matched
                if (nearestIndex != -1)
                {
                    var refPoint = kdTree.GetPointAtIndex(nearestIndex);

                    // Skip reference points that are already matched
                    if (usedRefPointIds.Contains(refPoint.Id))
                        continue;

                    // Calculate residual for quality assessment
                    double residual = transformedPoint.Coordinates.GetDistanceTo(refPoint.Coordinates);
                    
                    // Check if we've reached the overlap ratio threshold
                    if (refinedRefPoints.Count >= referencePoints.Count * KDTreeOverlapRatio)
                    {
                        Log.Debug($"Reached overlap ratio threshold {KDTreeOverlapRatio:F2}, stopping KD-tree refinement at {processedCount} points processed", 
                            "KeypointAPTModel");
                        break; // Exit the loop early once we've hit the threshold
                    }
                    
                    // Otherwise continue adding points normally
                    // Accept this as a new correspondence with no quality threshold
                    if (residual < searchThreshold)
                    {
                        // A new pair is accepted on distance alone. Triangle votes are not
                        // consulted for pairs added here.
                        refinedRefPoints.Add(refPoint);
                        refinedTestPoints.Add(testPoints.First(p => p.Id == testPoint.Id));

                        // Track that we've used this point
                        usedRefPointIds.Add(refPoint.Id);
                        usedTestPointIds.Add(testPoint.Id);

                        newCorrespondences++;
                        Log.Trace($"New KD-tree correspondence: Ref={refPoint.Id}, Test={testPoint.Id}, Residual={residual:F2}",
                            "KeypointAPTModel");
                    }
                }
            }

            Log.Debug($"KD-tree refinement added {newCorrespondences} new correspondences from {processedCount} processed points",
                      "KeypointAPTModel");
            Log.Debug($"Final correspondence count: {refinedRefPoints.Count}",
                      "KeypointAPTModel");

            return (refinedRefPoints, refinedTestPoints);
        }
        
        /// <summary>
        /// Calculates an adaptive search radius based on point density
        /// </summary>
        /// <param name="points">Points to analyze</param>
        /// <returns>Adaptive search radius</returns>
        private double CalculateAdaptiveRadius(List<PointData> points)
        {
            // With fewer than two points no spacing can be measured, so the fallback radius is 1.0
            // in drawing units.
            if (points.Count < 2)
                return 1.0; // Not enough points to calculate density
                
            // Sample a subset of points for efficiency
            int sampleSize = Math.Min(20, points.Count);
            var sample = points.Take(sampleSize).ToList();
            
            // Calculate the average pairwise distance
            double totalDistance = 0;
            int count = 0;
            
            // Sum the distances between every pair of sampled points
            for (int i = 0; i < sample.Count; i++)
            {
                for (int j = i + 1; j < sample.Count; j++)
                {
                    double dist = sample[i].Coordinates.GetDistanceTo(sample[j].Coordinates);
                    totalDistance += dist;
                    count++;
                }
            }
            
            // Return the average distance, or a default if no points
            return count > 0 ? totalDistance / count : 1.0;
        }
    }
}
