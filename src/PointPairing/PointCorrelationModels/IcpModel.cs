using System;
using System.Collections.Generic;
using System.Linq;
using Proc_Data;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// Point correlation model that iterates closest points and refits the transformation
    /// from the current alignment (iterative closest point)
    /// </summary>
    public class IcpModel : IPointCorrelationModel
    {
        /// <summary>
        /// Gets the name of the model.
        /// </summary>
        public string Name => "ICP";

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description => "Aligns nearly aligned point sets by iterating closest points and refitting";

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
        /// Gets or sets the largest distance between a transformed test point and its closest reference point that still pairs.
        /// </summary>
        public double DistanceThreshold { get; set; } = 1.0;

        /// <summary>
        /// Gets or sets the share (0-1) of the closest pairs kept for each refit.
        /// </summary>
        public double OverlapRatio { get; set; } = 0.9;

        /// <summary>
        /// Correlates the point sets.
        /// </summary>
        /// <param name="referencePoints">The reference points.</param>
        /// <param name="testPoints">The test points, already close to their reference points.</param>
        /// <returns>The closest pairs after alignment, index for index.</returns>
        public (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(
            List<PointData> referencePoints, List<PointData> testPoints)
        {
            if (referencePoints.Count < 2 || testPoints.Count < 2)
                return (new List<PointData>(), new List<PointData>());

            ReportProgress("ICP: iterating closest points...", 0);
            var referenceTree = new KdTreeUtility(referencePoints);
            var transformation = Refine(referencePoints, testPoints, referenceTree, (0, 0, 1, 0), OverlapRatio);
            var pairs = PairClosest(referenceTree, testPoints, transformation, DistanceThreshold);
            ReportProgress($"ICP: {pairs.Count} pairs within the distance threshold", 100);
            return ToResult(referencePoints, testPoints, pairs);
        }

        /// <summary>
        /// Iterates closest points from the given transformation (test onto reference): each pass
        /// pairs every placed test point with its closest reference point, keeps the overlap ratio
        /// of the closest pairs and refits the transformation from them.
        /// </summary>
        internal static (double OffsetX, double OffsetY, double Scale, double Rotation) Refine(
            List<PointData> referencePoints, List<PointData> testPoints, KdTreeUtility referenceTree,
            (double OffsetX, double OffsetY, double Scale, double Rotation) transformation, double overlapRatio)
        {
            int maxIterations = ModelRegistry.GetOption("IcpMaxIterations", 50);
            double convergenceThreshold = ModelRegistry.GetOption("IcpConvergenceThreshold", 0.0001);
            int keep = Math.Max(2, (int)Math.Ceiling(testPoints.Count * overlapRatio));
            double lastError = double.MaxValue;
            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                var pairs = PairClosest(referenceTree, testPoints, transformation, double.MaxValue).Take(keep).ToList();
                if (pairs.Count < 2)
                    break;

                double error = pairs.Average(p => p.Distance);
                transformation = TriangleChainUtility.ComputeTransformation(
                    pairs.Select(p => referencePoints[p.Ref]).ToList(), pairs.Select(p => testPoints[p.Test]).ToList());
                if (Math.Abs(lastError - error) < convergenceThreshold)
                    break;
                lastError = error;
            }
            return transformation;
        }

        /// <summary>
        /// Pairs each test point, placed by the transformation, with its closest reference point
        /// within <paramref name="maxDistance"/>; a reference point keeps only its closest test point.
        /// The pairs come sorted by distance.
        /// </summary>
        internal static List<(int Ref, int Test, double Distance)> PairClosest(KdTreeUtility referenceTree, List<PointData> testPoints,
            (double OffsetX, double OffsetY, double Scale, double Rotation) transformation, double maxDistance)
        {
            return TriangleChainUtility.ApplyTransformation(testPoints, transformation)
                .Select((placed, test) =>
                {
                    int nearest = referenceTree.FindNearest(placed.Coordinates);
                    return (Ref: nearest, Test: test, Distance: referenceTree.GetPointAtIndex(nearest).Coordinates.GetDistanceTo(placed.Coordinates));
                })
                .Where(p => p.Distance <= maxDistance)
                .GroupBy(p => p.Ref)
                .Select(g => g.OrderBy(p => p.Distance).First())
                .OrderBy(p => p.Distance)
                .ToList();
        }

        /// <summary>
        /// Copies the paired points into two index-aligned lists, in test order; test points keep
        /// their own coordinates and both copies carry the pair's distance after alignment as residual.
        /// </summary>
        internal static (List<PointData> ReferencePoints, List<PointData> TestPoints) ToResult(
            List<PointData> referencePoints, List<PointData> testPoints, List<(int Ref, int Test, double Distance)> pairs)
        {
            var ordered = pairs.OrderBy(p => p.Test).ToList();
            return (ordered.Select(p => new PointData(referencePoints[p.Ref]) { Residual = p.Distance }).ToList(),
                    ordered.Select(p => new PointData(testPoints[p.Test]) { Residual = p.Distance }).ToList());
        }

        private void ReportProgress(string message, int percentage)
        {
            ProgressChanged?.Invoke(this, new ProgressEventArgs(message, percentage));
        }
    }
}
