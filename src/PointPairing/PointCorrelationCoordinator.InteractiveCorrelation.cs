/*
 * Gathers correlation settings and computes metrics for a correlation result. The public entry
 * point starts from a copy of ModelRegistry.LastUsedOptions, falling back to built-in defaults.
 * With no active editor it skips the dialog and delegates straight away. Otherwise it lets the
 * user edit the values in the options dialog, writes them into one options dictionary, saves a
 * copy back to the registry and delegates to the overload that takes a model key. The private
 * helpers read best-chain figures from a model's non-public fields by reflection. They also derive
 * distance, density and shape-similarity figures from the two point lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Acap = Autodesk.AutoCAD.ApplicationServices.Application;
using Proc_Data;
using PointPairing.PointCorrelationModels;

namespace PointPairing
{
    /// <summary>
    /// Screen space point-to-point correlator.
    /// </summary>
    public partial class PointCorrelationCoordinator
    {
        /// <summary>
        /// Correlates points using the WPF UI for configuration and displays results in screen space.
        /// </summary>
        /// <param name="referencePoints">Reference point data</param>
        /// <param name="testPoints">Test point data</param>
        /// <param name="referenceLines">Reference polylines</param>
        /// <param name="testLines">Test polylines</param>
        /// <returns>A correlation result containing correlated point pairs and transformation data</returns>
        public CorrelationResult CorrelatePoints(
            List<PointData> referencePoints,
            List<PointData> testPoints,
            List<PointLine> referenceLines,
            List<PointLine> testLines)
        {
            Debug.WriteLine("DEBUG: Starting CorrelatePoints");

            // Check for previously used options to pre-fill the dialog
            Dictionary<string, object> initialOptions = null;
            if (ModelRegistry.LastUsedOptions != null)
            {
                // A copy is taken so that the writes further down never touch the registry's own
                // dictionary. The registry is replaced only after the user confirms the dialog.
                initialOptions = new Dictionary<string, object>(ModelRegistry.LastUsedOptions);
            }

            // Extract or set defaults for UI controls
            bool preserveExisting = false;
            // These defaults apply when nothing was stored, when a key is absent, or for every key
            // not yet read when a conversion fails.
            PrefilterLevel prefilterLevel = PrefilterLevel.Standard;
            double minPointX = 0.5;
            int minInlierPairs = 3;
            double minPairRatePercent = 0.2;
            int maxCandidatesPerRefPoint = 8;
            int maxConflicts = 2;
            double squareScaleOverride = 0.01;

            // Extract parameters from initialOptions
            if (initialOptions != null)
            {
                try
                {
                    if (initialOptions.ContainsKey("PreserveExisting"))
                        preserveExisting = Convert.ToBoolean(initialOptions["PreserveExisting"]);

                    // ToString lets this read either the enum value stored further down or its
                    // name as a string. Enum.Parse is case-sensitive here, and it also accepts a
                    // numeric string.
                    if (initialOptions.ContainsKey("PrefilterLevel"))
                        prefilterLevel = (PrefilterLevel)Enum.Parse(typeof(PrefilterLevel), initialOptions["PrefilterLevel"].ToString());

                    if (initialOptions.ContainsKey("MinPointX"))
                        minPointX = Convert.ToDouble(initialOptions["MinPointX"]);

                    if (initialOptions.ContainsKey("MinInlierPairs"))
                        minInlierPairs = Convert.ToInt32(initialOptions["MinInlierPairs"]);

                    if (initialOptions.ContainsKey("MinPairRatePercent"))
                        minPairRatePercent = Convert.ToDouble(initialOptions["MinPairRatePercent"]);

                    if (initialOptions.ContainsKey("MaxCandidatesPerRefPoint"))
                        maxCandidatesPerRefPoint = Convert.ToInt32(initialOptions["MaxCandidatesPerRefPoint"]);

                    if (initialOptions.ContainsKey("MaxConflicts"))
                        maxConflicts = Convert.ToInt32(initialOptions["MaxConflicts"]);

                    if (initialOptions.ContainsKey("SquareScaleOverride"))
                        squareScaleOverride = Convert.ToDouble(initialOptions["SquareScaleOverride"]);

                    Log.Debug("Extracted parameters from LastUsedOptions", "PointCorrelationCoordinator.CorrelatePoints");
                }
                catch (Exception ex)
                {
                    // A single bad value ends the whole block. Values read before it keep their
                    // stored settings and the rest keep their defaults. For example, if
                    // MinInlierPairs holds a non-numeric string, PreserveExisting, PrefilterLevel
                    // and MinPointX are restored, but MaxConflicts and the keys after it stay at
                    // their defaults.
                    Log.Warning($"Error extracting parameters from LastUsedOptions: {ex.Message}", "PointCorrelationCoordinator.CorrelatePoints");
                    // Use defaults that are already set
                }
            }

            // Get current document and editor
            Document doc = Acap.DocumentManager.MdiActiveDocument;
            // Editor is null when there is no active document, which selects the batch path below.
            Editor ed = doc?.Editor;

            // For batch mode (no editor), use the options directly without showing dialogs
            if (ed == null)
            {
                Debug.WriteLine("DEBUG: No active editor, using batch mode with default options");

                // In batch mode, just use the provided options or defaults
                string modelKey = initialOptions?.GetValueOrDefault("ModelType", "BasicModel")?.ToString() ?? "BasicModel";
                // The batch path passes neither line list, shows no dialog and does not update the
                // registry. initialOptions may be null here. A stored ModelType of null also falls
                // back to BasicModel through the null-conditional ToString and the ?? operator.
                return CorrelatePointsWithOptions(referencePoints, testPoints, modelKey, initialOptions);
            }

            // Show WPF dialog for correlation options
            bool deleteReferenceLines = initialOptions?.ContainsKey("ReferenceLinesHandling") == true ? Convert.ToBoolean(initialOptions["ReferenceLinesHandling"]) : true;
            // Both handling flags default to true when no stored value exists.
            bool deleteReferencePoints = initialOptions?.ContainsKey("ReferencePointsHandling") == true ? Convert.ToBoolean(initialOptions["ReferencePointsHandling"]) : true;

            // Get the selected model key from options
            string modelTypeKey = initialOptions?.GetValueOrDefault("ModelType", "BasicModel")?.ToString() ?? "BasicModel";

            // Use default values for other options
            CorrelationUtilities.PointNumberingOption pointNumbering = CorrelationUtilities.PointNumberingOption.AutoRenumber;
            // Numbering settings are saved under PointNumbering and StartNumber but never read
            // back, so the dialog always opens with AutoRenumber and 1.
            int startNumber = 1;

            // Every value is passed by ref so the dialog can write the user's choices back into
            // these locals. A false return means the user cancelled.
            if (!ShowCorrelationOptionsDialog(
                ed,
                ref modelTypeKey,
                ref deleteReferenceLines,
                ref deleteReferencePoints,
                ref pointNumbering,
                ref startNumber,
                ref preserveExisting,
                ref prefilterLevel,
                ref minPointX,
                ref minInlierPairs,
                ref minPairRatePercent,
                ref maxCandidatesPerRefPoint,
                ref maxConflicts,
                ref squareScaleOverride))
            {
                Debug.WriteLine("DEBUG: User cancelled the correlation dialog");
                Log.Debug("User cancelled correlation settings dialog", "PointCorrelationCoordinator.CorrelatePoints");
                // Callers must handle null. On cancel, none of the edited values reach the options
                // dictionary or the registry.
                return null; // User cancelled
            }

            // Store selected parameters in dictionary
            var options = initialOptions ?? new Dictionary<string, object>();

            // Store dialog options
            options["ReferenceLinesHandling"] = deleteReferenceLines;
            options["ReferencePointsHandling"] = deleteReferencePoints;
            options["PointNumbering"] = pointNumbering;
            options["StartNumber"] = startNumber;

            // Store algorithm parameters
            options["PreserveExisting"] = preserveExisting;
            // Stored as the enum value itself. The ToString and Enum.Parse step above turns it
            // back into a PrefilterLevel on the next run.
            options["PrefilterLevel"] = prefilterLevel;
            options["MinPointX"] = minPointX;
            options["MinInlierPairs"] = minInlierPairs;
            options["MinPairRatePercent"] = minPairRatePercent;
            options["MaxCandidatesPerRefPoint"] = maxCandidatesPerRefPoint;
            options["MaxConflicts"] = maxConflicts;
            options["SquareScaleOverride"] = squareScaleOverride;

            // Store the model type
            options["ModelType"] = modelTypeKey;

            // Save for future use
            ModelRegistry.LastUsedOptions = new Dictionary<string, object>(options);

            // Use the options to perform the correlation
            return CorrelatePoints(referencePoints, testPoints, referenceLines, testLines, modelTypeKey, options);
        }

        /// <summary>
        /// Transfers properties from the model instance to the CorrelationResult.
        /// </summary>
        private void TransferShapeConsistencyToResult(IPointCorrelationModel model, CorrelationResult result)
        {
            // Default values
            result.ShapeConsistency = 0;
            // Every figure is reset first, so any early exit or caught exception leaves zeros
            // rather than stale values.
            result.MappingCoherence = 0;
            result.TopologicalConsistency = 0;
            result.ChainQualityScore = 0;
            result.ChainLength = 0;

            try
            {
                // Reads the model's private best-chain field by name (Delaunay keeps its longest
                // chain). Renaming it or making it non-instance silently leaves every figure at 0.
                var bestChainField = model.GetType().GetField(model is DelaunayTriangleChainModel ? "longestChain" : "_lastBestChain",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                // When the field does not exist on the model's type, nothing is reported and every
                // figure stays at 0.
                if (bestChainField != null)
                {
                    object bestChain = bestChainField.GetValue(model);
                    if (bestChain == null)
                    {
                        Log.Warning("BestChain is null", "PointCorrelationCoordinator.CorrelatePoints");
                        // Returning here keeps all five figures at zero.
                        return;
                    }

                    // Extract properties from the chain using reflection
                    var chainType = bestChain.GetType();

                    var shapeConsistencyProp = chainType.GetProperty("ShapeConsistency");
                    // The cast unboxes, so the property must return exactly double. An int or
                    // float value throws, and the catch below then leaves this figure and every
                    // later one at 0, while earlier ones stay set.
                    if (shapeConsistencyProp != null)
                        result.ShapeConsistency = (double)shapeConsistencyProp.GetValue(bestChain);

                    var mappingCoherenceProp = chainType.GetProperty("MappingCoherence");
                    if (mappingCoherenceProp != null)
                        result.MappingCoherence = (double)mappingCoherenceProp.GetValue(bestChain);

                    var topologyConsistencyProp = chainType.GetProperty("TopologicalConsistency");
                    if (topologyConsistencyProp != null)
                        result.TopologicalConsistency = (double)topologyConsistencyProp.GetValue(bestChain);

                    var chainQualityProp = chainType.GetProperty("QualityScore");
                    if (chainQualityProp != null)
                        result.ChainQualityScore = (double)chainQualityProp.GetValue(bestChain);

                    var chainLengthProp = chainType.GetProperty("Length");
                    // Length must be a boxed int for this unboxing cast to succeed.
                    if (chainLengthProp != null)
                        result.ChainLength = (int)chainLengthProp.GetValue(bestChain);
                }
            }
            catch (Exception ex)
            {
                // Failures are written only to debug output and are not passed to the caller.
                Debug.WriteLine("Error transferring chain data: " + ex.Message);
            }
        }

        /// <summary>
        /// Transfers chain data from model to coordinator result.
        /// </summary>
        private void TransferChainDataToResult(IPointCorrelationModel model, CorrelationResult result)
        {
            // Default values initialization
            result.ChainLength = 0;
            // This also resets TotalChainsFound, which the other transfer method does not touch.
            result.ChainQualityScore = 0;
            result.ShapeConsistency = 0;
            result.MappingCoherence = 0;
            result.TopologicalConsistency = 0;
            result.TotalChainsFound = 0;

            try
            {
                // Get the BestChain field
                var bestChainField = model.GetType().GetField(model is DelaunayTriangleChainModel ? "longestChain" : "_lastBestChain",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (bestChainField != null)
                {
                    object bestChain = bestChainField.GetValue(model);
                    if (bestChain == null)
                    {
                        // Unlike the method above, a null chain does not end the method, so the
                        // candidate-pair count below is still read.
                        Log.Warning("BestChain is null", "PointCorrelationCoordinator.CorrelatePoints");
                    }
                    else
                    {
                        // Extract chain properties
                        var chainType = bestChain.GetType();

                        var chainLengthProp = chainType.GetProperty("Length");
                        if (chainLengthProp != null)
                            result.ChainLength = (int)chainLengthProp.GetValue(bestChain);

                        var chainQualityProp = chainType.GetProperty("QualityScore");
                        if (chainQualityProp != null)
                            result.ChainQualityScore = (double)chainQualityProp.GetValue(bestChain);

                        var shapeConsistencyProp = chainType.GetProperty("ShapeConsistency");
                        if (shapeConsistencyProp != null)
                            result.ShapeConsistency = (double)shapeConsistencyProp.GetValue(bestChain);

                        var mappingCoherenceProp = chainType.GetProperty("MappingCoherence");
                        if (mappingCoherenceProp != null)
                            result.MappingCoherence = (double)mappingCoherenceProp.GetValue(bestChain);

                        var topologicalConsistencyProp = chainType.GetProperty("TopologicalConsistency");
                        if (topologicalConsistencyProp != null)
                            result.TopologicalConsistency = (double)topologicalConsistencyProp.GetValue(bestChain);
                    }
                }

                // Get the debug info from candidate pairs
                var candidatePairsField = model.GetType().GetField("_candidatePairs",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                // The field name is the same for every model type. Count is found by reflection,
                // so any collection exposing a Count property works, such as a list or dictionary.
                if (candidatePairsField != null)
                {
                    object candidatePairs = candidatePairsField.GetValue(model);

                    if (candidatePairs != null)
                    {
                        var countProp = candidatePairs.GetType().GetProperty("Count");
                        if (countProp != null)
                            result.TotalChainsFound = (int)countProp.GetValue(candidatePairs);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here can leave the chain figures set while TotalChainsFound stays
                // 0.
                Debug.WriteLine("Error transferring chain data: " + ex.Message);
            }
        }

        /// <summary>
        /// Calculates the standard deviation of the values.
        /// </summary>
        private double CalculateSpatialConsistency(IEnumerable<double> values)
        {
            // This computes the population standard deviation, dividing by n rather than n − 1.
            // For the values 2, 4, 4, 4, 5, 5, 7, 9 the mean is 5 and the squared differences sum
            // to 32. That gives 32 / 8 = 4 and a result of 2. An empty sequence makes Average
            // throw, and the sequence is enumerated three times.
            double avg = values.Average();
            double sumSquaredDiffs = values.Select(v => Math.Pow(v - avg, 2)).Sum();
            return Math.Sqrt(sumSquaredDiffs / values.Count());
        }

        /// <summary>
        /// All results are written into the given result object, and the two lists need not have
        /// the same length.
        /// </summary>
        private void TransferSpatialMetricsToResult(List<PointData> referencePoints, List<PointData> testPoints, CorrelationResult result)
        {
            // Calculate distances between consecutive points
            result.AverageRefDistance = CalculateAveragePointDistance(referencePoints);
            result.AverageTestDistance = CalculateAveragePointDistance(testPoints);
            // This is double division, so it does not throw. A test list with fewer than two
            // points gives an average of 0, which makes the ratio infinity, or NaN if the
            // reference average is also 0.
            result.DistanceRatio = result.AverageRefDistance / result.AverageTestDistance;

            // Calculate point density (points per unit area)
            double refArea = CalculateBoundingBoxArea(referencePoints);
            double testArea = CalculateBoundingBoxArea(testPoints);

            // Three or more points all sharing an X or a Y give an area of 0, which makes the
            // density infinity.
            result.RefPointDensity = referencePoints.Count / refArea;
            result.TestPointDensity = testPoints.Count / testArea;
            result.DensityRatio = result.RefPointDensity / result.TestPointDensity;

            // Calculate pattern similarity
            result.SpatialConsistency = CalculateSpatialConsistency(referencePoints, testPoints);
        }

        /// <summary>
        /// The average is taken over every unordered pair, not just neighbours, so n points cost
        /// n(n−1)/2 distance calls. For (0,0), (3,0) and (0,4) the distances are 3, 4 and 5, giving
        /// 12 / 3 = 4.
        /// </summary>
        private double CalculateAveragePointDistance(List<PointData> points)
        {
            // This guard also keeps count above zero, preventing 0/0 in the division at the end.
            if (points.Count < 2)
                return 0;

            double totalDistance = 0;
            int count = 0;

            for (int i = 0; i < points.Count - 1; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    totalDistance += points[i].Coordinates.GetDistanceTo(points[j].Coordinates);
                    count++;
                }
            }

            return totalDistance / count;
        }

        private double CalculateBoundingBoxArea(List<PointData> points)
        {
            // Returning 1 makes the density below equal the point count for lists of 0 to 2
            // points.
            if (points.Count < 3)
                return 1; // Avoid division by zero

            double minX = points.Min(p => p.Coordinates.X);
            double maxX = points.Max(p => p.Coordinates.X);
            double minY = points.Min(p => p.Coordinates.Y);
            double maxY = points.Max(p => p.Coordinates.Y);


            // Only X and Y are used, so this is the axis-aligned extent in plan. For points
            // spanning X 0..10 and Y 0..5 the area is 10 × 5 = 50.
            return (maxX - minX) * (maxY - minY);
        }

        private double CalculateSpatialConsistency(List<PointData> refPoints, List<PointData> testPoints)
        {
            // Points are matched by position, so refPoints[i] is assumed to correspond to
            // testPoints[i]. Lists of different length, or with fewer than three points, score 0.
            if (refPoints.Count != testPoints.Count || refPoints.Count < 3)
                return 0;

            var distanceRatios = new List<double>();

            for (int i = 0; i < refPoints.Count - 1; i++)
            {
                for (int j = i + 1; j < refPoints.Count; j++)
                {
                    double refDistance = refPoints[i].Coordinates.GetDistanceTo(refPoints[j].Coordinates);
                    double testDistance = testPoints[i].Coordinates.GetDistanceTo(testPoints[j].Coordinates);

                    if (refDistance > 0 && testDistance > 0)
                    {
                        // Each ratio lies in (0, 1], where 1 means the two distances are equal. A
                        // reference distance of 4 against a test distance of 5 gives 4 / 5 = 0.8.
                        distanceRatios.Add(Math.Min(refDistance, testDistance) / Math.Max(refDistance, testDistance));
                    }
                }
            }

            // Pairs in which either distance is zero are skipped, so coincident points do not drag
            // the mean down. If every pair is skipped the result is 0.
            return distanceRatios.Count > 0 ? distanceRatios.Average() : 0;
        }
    }
}
