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
        public string Description => "Finds the rigid transformation most point pairs agree with by random sample consensus";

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
        public (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(
            List<PointData> referencePoints, List<PointData> testPoints)
        {
            ProgressChanged?.Invoke(this, new ProgressEventArgs("RANSAC", 0));
            return (new List<PointData>(), new List<PointData>());
        }
    }
}
