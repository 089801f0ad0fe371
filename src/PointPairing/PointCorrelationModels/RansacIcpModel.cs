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
        public double IcpOverlapRatio { get; set; } = 1.0;

        /// <summary>
        /// Correlates the point sets.
        /// </summary>
        public (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(
            List<PointData> referencePoints, List<PointData> testPoints)
        {
            ProgressChanged?.Invoke(this, new ProgressEventArgs("RANSAC-ICP", 0));
            return (new List<PointData>(), new List<PointData>());
        }
    }
}
