using System;
using System.Collections.Generic;
using Proc_Data;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// How thoroughly the distance-hash prefilter removes unlikely points before correlation.
    /// </summary>
    public enum PrefilterLevel
    {
        None,
        Basic,
        Standard,
        Comprehensive
    }

    /// <summary>
    /// A model that pairs the points of a test set with those of a reference set.
    /// </summary>
    public interface IPointCorrelationModel
    {
        string Name { get; }
        string Description { get; }
        event EventHandler<CorrelationUtilities.ProgressEventArgs> ProgressChanged;
        CorrelationUtilities.PointNumberingOption NumberingOption { get; set; }
        int AutoNumberingStartValue { get; set; }

        /// <summary>
        /// Returns the matched reference and test points, index for index.
        /// </summary>
        (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(List<PointData> referencePoints, List<PointData> testPoints);

        /// <summary>
        /// A model that also uses the lines between points.
        /// </summary>
        public interface ILineBasedPointCorrelationModel : IPointCorrelationModel
        {
            (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(List<PointData> referencePoints, List<PointData> testPoints, List<PointLine> referenceLines, List<PointLine> testLines);
        }
    }
}
