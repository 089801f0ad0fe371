using System;
using System.Collections.Generic;
using System.Linq;
using Proc_Data;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// Point correlation model that seeds iterative closest point with the transformation
    /// found by random sample consensus
    /// </summary>
    public class RansacIcpModel : IPointCorrelationModel
    {
        /// <summary>
        /// Gets the name of the model.
        /// </summary>
        public string Name => "RANSAC-ICP";

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description => "Finds a coarse transformation by RANSAC, then refines the pairs by ICP";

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
        /// Gets or sets how the RANSAC part forms candidate pairs: by list index or by distance.
        /// </summary>
        public CorrespondenceMode CorrespondenceMode { get; set; } = CorrespondenceMode.Index;

        /// <summary>
        /// Gets or sets a value indicating whether the RANSAC part uses the initial distance between the sets as its threshold.
        /// </summary>
        public bool UseInitialDistanceThreshold { get; set; } = false;

        /// <summary>
        /// Gets or sets the RANSAC part's agreement distance.
        /// </summary>
        public double RansacDistanceThreshold { get; set; } = 1.0;

        /// <summary>
        /// Gets or sets the share (0-1) of the closest pairs the ICP part keeps for each refit.
        /// </summary>
        public double IcpOverlapRatio { get; set; } = 0.9;

        /// <summary>
        /// Correlates the point sets.
        /// </summary>
        /// <param name="referencePoints">The reference points.</param>
        /// <param name="testPoints">The test points.</param>
        /// <returns>The closest pairs after the refined alignment, index for index.</returns>
        public (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(
            List<PointData> referencePoints, List<PointData> testPoints)
        {
            ReportProgress("RANSAC-ICP: searching for a coarse transformation...", 0);
            var referenceTree = new KdTreeUtility(referencePoints);
            var seed = RansacModel.FindTransformation(referencePoints, testPoints, referenceTree,
                CorrespondenceMode, UseInitialDistanceThreshold, RansacDistanceThreshold);
            if (seed == null)
            {
                ReportProgress("RANSAC-ICP: no transformation found", 100);
                return (new List<PointData>(), new List<PointData>());
            }

            ReportProgress("RANSAC-ICP: refining by closest points...", 50);
            var transformation = IcpModel.Refine(referencePoints, testPoints, referenceTree, seed.Value, IcpOverlapRatio);
            var pairs = IcpModel.PairClosest(referenceTree, testPoints, transformation, RansacDistanceThreshold);
            ReportProgress($"RANSAC-ICP: {pairs.Count} pairs", 100);
            return IcpModel.ToResult(referencePoints, testPoints, pairs);
        }

        private void ReportProgress(string message, int percentage)
        {
            ProgressChanged?.Invoke(this, new ProgressEventArgs(message, percentage));
        }
    }
}
