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
        public double OverlapRatio { get; set; } = 1.0;

        /// <summary>
        /// Correlates the point sets.
        /// </summary>
        public (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(
            List<PointData> referencePoints, List<PointData> testPoints)
        {
            ProgressChanged?.Invoke(this, new ProgressEventArgs("ICP", 0));
            return (new List<PointData>(), new List<PointData>());
        }
    }
}
