using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Proc_Data; // For PointData

namespace PointPairing
{
    /// <summary>
    /// Coordinates point correlation operations with various configuration options.
    /// </summary>
    public partial class PointCorrelationCoordinator
    {
        /// <summary>
        /// Performs point correlation with configurable options.
        /// </summary>
        /// <param name="referencePoints">The reference point set to correlate from.</param>
        /// <param name="testPoints">The test point set to correlate to.</param>
        /// <param name="modelName">The model name for group naming and reporting.</param>
        /// <param name="options">Configuration options for the correlation logic.</param>
        /// <returns>The correlation results.</returns>
        public CorrelationResult CorrelatePointsWithOptions(
            List<PointData> referencePoints,
            List<PointData> testPoints,
            string modelName,
            Dictionary<string, object>? options = null)
        {
            // Passes null for the two arguments that sit between the test points and the model
            // name, so only the options dictionary changes matching here. A null options value is
            // forwarded as is, not swapped for an empty dictionary.
            return CorrelatePoints(referencePoints, testPoints, null, null, modelName, options);
        }
    }
}
