using System;
using System.Collections.Generic;
using System.Linq;
using Proc_Data;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// Point correlation model that finds, by random sample consensus, the transformation
    /// that the most point pairs agree with and returns those pairs
    /// </summary>
    public class RansacModel : IPointCorrelationModel
    {
        /// <summary>
        /// Gets the name of the model.
        /// </summary>
        public string Name => "RANSAC";

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description => "Finds the similarity transformation most point pairs agree with by random sample consensus";

        /// <summary>
        /// Occurs when [progress changed].
        /// </summary>
        public event EventHandler<ProgressEventArgs> ProgressChanged;

        /// <summary>
        /// Gets or sets the numbering option.
        /// </summary>
        public PointNumberingOption NumberingOption { get; set; } = PointNumberingOption.PreserveReferenceIds;

        /// <summary>
        /// Gets or sets the automatic numbering start value.
        /// </summary>
        public int AutoNumberingStartValue { get; set; } = 1;

        /// <summary>
        /// Gets or sets how candidate pairs are formed: by list index or by distance.
        /// </summary>
        public CorrespondenceMode CorrespondenceMode { get; set; } = CorrespondenceMode.Index;

        /// <summary>
        /// Gets or sets a value indicating whether the initial distance between the sets is used as the threshold.
        /// </summary>
        public bool UseInitialDistanceThreshold { get; set; } = false;

        /// <summary>
        /// Gets or sets the distance within which a transformed test point agrees with a reference point.
        /// </summary>
        public double DistanceThreshold { get; set; } = 1.0;

        /// <summary>
        /// Correlates the point sets.
        /// </summary>
        /// <param name="referencePoints">The reference points.</param>
        /// <param name="testPoints">The test points.</param>
        /// <returns>The pairs that agree with the best transformation, index for index.</returns>
        public (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(
            List<PointData> referencePoints, List<PointData> testPoints)
        {
            ReportProgress("RANSAC: searching for the transformation most pairs agree with...", 0);
            var referenceTree = new KdTreeUtility(referencePoints);
            var transformation = FindTransformation(referencePoints, testPoints, referenceTree,
                CorrespondenceMode, UseInitialDistanceThreshold, DistanceThreshold);
            if (transformation == null)
            {
                ReportProgress("RANSAC: no transformation found", 100);
                return (new List<PointData>(), new List<PointData>());
            }

            var pairs = IcpModel.PairClosest(referenceTree, testPoints, transformation.Value, DistanceThreshold);
            ReportProgress($"RANSAC: {pairs.Count} pairs agree with the transformation", 100);
            return IcpModel.ToResult(referencePoints, testPoints, pairs);
        }

        /// <summary>
        /// Finds the similarity transformation (test onto reference) that the most test points agree with.
        /// Each hypothesis is fitted from two test points and two reference points whose distances
        /// match. In Index mode any reference index may pair with any test index; in DistanceBased
        /// mode a test point pairs only with the reference points near it, within the distance
        /// threshold or, with <paramref name="useInitialDistanceThreshold"/>, within the initial
        /// distance between the sets (the largest distance from a test point to its closest reference point).
        /// </summary>
        internal static (double OffsetX, double OffsetY, double Scale, double Rotation)? FindTransformation(
            List<PointData> referencePoints, List<PointData> testPoints, KdTreeUtility referenceTree,
            CorrespondenceMode mode, bool useInitialDistanceThreshold, double distanceThreshold)
        {
            if (referencePoints.Count < 2 || testPoints.Count < 2)
                return null;

            bool msac = ModelRegistry.GetOption("RansacAlgorithm", "MSAC") == "MSAC";
            double confidence = ModelRegistry.GetOption("RansacMainConfidence", 0.85);

            double radius = double.MaxValue;
            if (mode == CorrespondenceMode.DistanceBased)
            {
                radius = useInitialDistanceThreshold
                    ? testPoints.Max(t => referenceTree.GetPointAtIndex(referenceTree.FindNearest(t.Coordinates)).Coordinates.GetDistanceTo(t.Coordinates))
                    : distanceThreshold;
            }
            var candidates = testPoints.Select(t => Enumerable.Range(0, referencePoints.Count)
                .Where(r => referencePoints[r].Coordinates.GetDistanceTo(t.Coordinates) <= radius).ToList()).ToList();

            // Every pair of test points, in a fixed shuffled order, is one sample.
            var random = new Random(0);
            var samples = (from a in Enumerable.Range(0, testPoints.Count)
                           from b in Enumerable.Range(a + 1, testPoints.Count - a - 1)
                           select (a, b)).OrderBy(_ => random.Next()).ToList();

            (double OffsetX, double OffsetY, double Scale, double Rotation)? best = null;
            int bestInliers = 0;
            double bestCost = double.MaxValue;
            double requiredSamples = double.MaxValue;
            for (int s = 0; s < samples.Count && s < requiredSamples; s++)
            {
                var (a, b) = samples[s];
                double testDistance = testPoints[a].Coordinates.GetDistanceTo(testPoints[b].Coordinates);
                if (testDistance <= distanceThreshold)
                    continue;

                foreach (int ra in candidates[a])
                {
                    foreach (int rb in candidates[b])
                    {
                        if (ra == rb || Math.Abs(referencePoints[ra].Coordinates.GetDistanceTo(referencePoints[rb].Coordinates) - testDistance) > 2 * distanceThreshold)
                            continue;

                        var hypothesis = TriangleChainUtility.ComputeTransformation(
                            new List<PointData> { referencePoints[ra], referencePoints[rb] },
                            new List<PointData> { testPoints[a], testPoints[b] });
                        int inliers = 0;
                        double cost = 0;
                        foreach (var placed in TriangleChainUtility.ApplyTransformation(testPoints, hypothesis))
                        {
                            int nearest = referenceTree.FindNearest(placed.Coordinates);
                            double residual = referenceTree.GetPointAtIndex(nearest).Coordinates.GetDistanceTo(placed.Coordinates);
                            if (residual <= distanceThreshold)
                                inliers++;
                            // MSAC scores each point by its truncated squared residual, plain RANSAC by the inlier count.
                            cost += msac ? Math.Min(residual * residual, distanceThreshold * distanceThreshold) : (residual <= distanceThreshold ? 0 : 1);
                        }

                        if (inliers >= 3 && cost < bestCost)
                        {
                            best = hypothesis;
                            bestCost = cost;
                            bestInliers = Math.Max(bestInliers, inliers);
                            // Samples needed to draw two agreeing test points with the configured confidence.
                            double inlierRatio = (double)bestInliers / testPoints.Count;
                            requiredSamples = inlierRatio >= 1 ? 0 : Math.Log(1 - confidence) / Math.Log(1 - inlierRatio * inlierRatio);
                        }
                    }
                }
            }

            if (best == null)
                return null;

            // Refit on all the pairs that agree with the best hypothesis.
            var pairs = IcpModel.PairClosest(referenceTree, testPoints, best.Value, distanceThreshold);
            return pairs.Count < 2 ? best : TriangleChainUtility.ComputeTransformation(
                pairs.Select(p => referencePoints[p.Ref]).ToList(), pairs.Select(p => testPoints[p.Test]).ToList());
        }

        private void ReportProgress(string message, int percentage)
        {
            ProgressChanged?.Invoke(this, new ProgressEventArgs(message, percentage));
        }
    }
}
