/*
 * Runs one point correlation from start to finish. It checks that each side has at least three
 * points or lines, registers default models when none exist, and resolves the model by name. It
 * derives lines from points where none were given and can prefilter the lines or points. It then
 * applies the caller's options to the model and runs line-based or point-based matching. The
 * matched reference points' residuals become summary statistics on a CorrelationResult. Triangle
 * chain models, bare or inside a prefilter decorator, also get chain, spatial and shape metrics. A
 * second overload prompts on the active editor for the model before delegating.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PointPairing.PointCorrelationModels;
using Proc_Data;

namespace PointPairing
{
    public partial class PointCorrelationCoordinator
    {
        /// <summary>
        /// Returns matched reference and test points plus residual statistics. It throws
        /// ArgumentException when either side lacks enough data or the model name is unknown. Later
        /// steps may replace the local list and model variables, but the caller's lists are only
        /// passed on, not reassigned.
        /// </summary>
        public CorrelationResult CorrelatePoints(List<PointData> referencePoints, List<PointData> testPoints, List<PointLine> referenceLines, List<PointLine> testLines, string modelName, Dictionary<string, object> options = null)
        {
            const string category = nameof(PointCorrelationCoordinator);

            Log.StartSection("Point Correlation");
            Log.Info("Correlating points using model: " + modelName, category);
            Log.Debug($"Reference points: {referencePoints?.Count}, test points: {testPoints?.Count}", category);
            if (referenceLines != null)
            {
                Log.Debug($"Reference lines: {referenceLines.Count}, test lines: {testLines?.Count}", category);
            }

            // Either source is enough for each side: two reference points with five reference
            // lines passes, while two points and null lines throws.
            if ((referencePoints == null || referencePoints.Count < 3) && (referenceLines == null || referenceLines.Count < 3))
            {
                const string message = "At least 3 reference points or lines are required for correlation.";
                Log.Error(message, category);
                throw new ArgumentException(message);
            }

            if ((testPoints == null || testPoints.Count < 3) && (testLines == null || testLines.Count < 3))
            {
                const string message = "At least 3 test points or lines are required for correlation.";
                Log.Error(message, category);
                throw new ArgumentException(message);
            }

            if (options != null)
            {
                Log.Debug("Correlation options:", category);
                foreach (KeyValuePair<string, object> option in options)
                {
                    Log.Debug($"  {option.Key}: {option.Value}", category);
                }
            }

            // Defaults are registered only when the registry is empty, so the model lookup below
            // can find the default models on a first call.
            if (ModelRegistry.AvailableModels.Count == 0)
            {
                Log.Info("No models registered, registering default models", category);
                ModelInitializer.EnsureInitialized();
                // These defaults are merged into the stored options only; they do not feed the
                // options argument of this call.
                ModelRegistry.SaveOptions(new Dictionary<string, object>
                {
                    { "ModelType", "KeypointAPT" },
                    { "UseLineMatching", true },
                    { "VerboseLogging", false },
                    { "UsePrefilter", true },
                    { "UseChainMetrics", true }
                });
                Log.Debug("Default models registered", category);
            }

            // The lookup also refreshes ModelRegistry.LastUsedOptions from the base registry.
            IPointCorrelationModel model = ModelRegistry.GetModel(modelName);
            if (model == null)
            {
                Log.Error("Model '" + modelName + "' not found", category);
                throw new ArgumentException("Model '" + modelName + "' not found");
            }
            Log.Info("Using model: " + model.GetType().Name, category);

            // Lines are derived only when the list is null; an empty list supplied by the caller
            // is kept as it is.
            if (referenceLines == null && referencePoints != null && referencePoints.Count >= 3)
            {
                var lineHashBin = new LineHashBin();
                referenceLines = lineHashBin.GenerateLinesFromPoints(referencePoints);
                Log.Info($"Generated {referenceLines.Count} lines from reference points", category);
            }

            if (testLines == null && testPoints != null && testPoints.Count >= 3)
            {
                var lineHashBin = new LineHashBin();
                testLines = lineHashBin.GenerateLinesFromPoints(testPoints);
                Log.Info($"Generated {testLines.Count} lines from test points", category);
            }

            // UsePrefilter is tried first, so if that key is present with false, ApplyPrefilter is
            // never consulted. A value that is not a boxed bool, such as the string "true", also
            // skips prefiltering.
            if (options != null && (options.TryGetValue("UsePrefilter", out object usePrefilterValue) || options.TryGetValue("ApplyPrefilter", out usePrefilterValue)) && usePrefilterValue is bool usePrefilter && usePrefilter)
            {
                Log.Info("Applying prefilter", category);
                var prefilter = new PrefilterCoordinator();

                // PrefilterLevel may be the enum itself or its name as a string; an unparsable
                // string leaves the prefilter's own level unchanged.
                if (options.TryGetValue("PrefilterLevel", out object levelValue))
                {
                    if (levelValue is PrefilterLevel level)
                    {
                        prefilter.FilterLevel = level;
                        Log.Debug($"Prefilter level set to: {level}", category);
                    }
                    else if (levelValue is string levelText && Enum.TryParse(levelText, out PrefilterLevel parsedLevel))
                    {
                        prefilter.FilterLevel = parsedLevel;
                        Log.Debug($"Prefilter level set to: {parsedLevel}", category);
                    }
                }

                // These pattern checks need the exact boxed type: an int 2 given for
                // PrefilterBinSize is not a double and is silently ignored, as is a double given
                // for an int setting.
                if (options.TryGetValue("PrefilterBinSize", out object binSizeValue) && binSizeValue is double binSize)
                {
                    prefilter.BinSize = binSize;
                    Log.Debug($"Prefilter bin size set to: {binSize}", category);
                }

                if (options.TryGetValue("PrefilterMinMatches", out object minMatchesValue) && minMatchesValue is int minMatches)
                {
                    prefilter.MinMatchesRequired = minMatches;
                    Log.Debug($"Minimum matches set to: {minMatches}", category);
                }

                if (options.TryGetValue("PrefilterDistanceTolerance", out object toleranceValue) && toleranceValue is double tolerance)
                {
                    prefilter.DistanceTolerance = tolerance;
                    Log.Debug($"Distance tolerance set to: {tolerance}", category);
                }

                if (options.TryGetValue("PrefilterMinPoints", out object minPointsValue) && minPointsValue is int minPoints)
                {
                    prefilter.MinPointsForFiltering = minPoints;
                    Log.Debug($"Minimum points for filtering set to: {minPoints}", category);
                }

                // This is used when PrefilterLineTolerance is absent or is not a double.
                double lineTolerance = 0.01;
                if (options.TryGetValue("PrefilterLineTolerance", out object lineToleranceValue) && lineToleranceValue is double lineToleranceOption)
                {
                    lineTolerance = lineToleranceOption;
                    Log.Debug($"Line prefilter tolerance set to: {lineToleranceOption}", category);
                }

                // Lines win over points whenever both sides have a non-empty line list. Since
                // lines were derived above from any side with three or more points, the point
                // branch runs only when that did not happen.
                if (referenceLines != null && referenceLines.Count > 0 && testLines != null && testLines.Count > 0)
                {
                    Log.Info("Applying prefilter to lines", category);
                    (referenceLines, testLines) = prefilter.ApplyPrefilterToLines(referenceLines, testLines, lineTolerance);
                }
                else if (referencePoints != null && referencePoints.Count > 0 && testPoints != null && testPoints.Count > 0)
                {
                    // A KeypointAPTModel is wrapped so filtering happens inside its correlation.
                    // Other models get their point sets filtered up front instead.
                    if (model is KeypointAPTModel)
                    {
                        model = new PrefilterModelDecorator(model, prefilter);
                        Log.Info("Wrapped model with prefilter decorator", category);
                    }
                    else
                    {
                        (referencePoints, testPoints) = prefilter.ApplyPrefilterToModel(model, referencePoints, testPoints);
                        // Lines are rebuilt only if both filtered sets keep at least three points;
                        // otherwise the earlier line lists stay in place.
                        if (referencePoints.Count >= 3 && testPoints.Count >= 3)
                        {
                            var lineHashBin = new LineHashBin();
                            referenceLines = lineHashBin.GenerateLinesFromPoints(referencePoints);
                            testLines = lineHashBin.GenerateLinesFromPoints(testPoints);
                            Log.Info($"Regenerated lines after prefilter: reference {referenceLines.Count}, test {testLines.Count}", category);
                        }
                    }
                }
            }

            // This runs after any wrapping, so when the model was wrapped the decorator, not the
            // inner model, receives the options.
            if (options != null)
            {
                Log.Info("Applying model options", category);
                UpdateModelParameters(model, options);
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            Log.Info("Starting correlation", category);

            List<PointData> matchedReference;
            List<PointData> matchedTest;
            // Line-based matching needs both a model implementing the line interface and non-empty
            // line lists on both sides; any other case falls back to points only.
            if (model is IPointCorrelationModel.ILineBasedPointCorrelationModel lineModel && referenceLines != null && referenceLines.Count > 0 && testLines != null && testLines.Count > 0)
            {
                Log.Info("Using line-based correlation", category);
                (matchedReference, matchedTest) = lineModel.CorrelatePointSets(referencePoints, testPoints, referenceLines, testLines);
            }
            else
            {
                Log.Info("Using point-based correlation", category);
                (matchedReference, matchedTest) = model.CorrelatePointSets(referencePoints, testPoints);
            }

            Log.Info($"Correlation returned {matchedReference?.Count ?? 0} reference and {matchedTest?.Count ?? 0} test matches", category);

            // A null result becomes an empty list so the Count, Average and Max calls below do not
            // throw.
            if (matchedReference == null)
            {
                Log.Warning("Model returned no reference matches, using an empty list", category);
                matchedReference = new List<PointData>();
            }

            if (matchedTest == null)
            {
                Log.Warning("Model returned no test matches, using an empty list", category);
                matchedTest = new List<PointData>();
            }

            stopwatch.Stop();
            Log.Info($"Correlation completed in {stopwatch.ElapsedMilliseconds} ms", category);

            // Statistics come only from the reference matches' Residual values, and are zero when
            // there are none. For residuals 1, 2 and 3, the average is 2 and the maximum is 3.
            double averageResidual = matchedReference.Count > 0 ? matchedReference.Average(p => p.Residual) : 0d;
            double maximumResidual = matchedReference.Count > 0 ? matchedReference.Max(p => p.Residual) : 0d;
            // The value that CalculateSpatialConsistency returns for the residual sequence is
            // stored as ResidualStdDev.
            double residualStdDev = matchedReference.Count > 0 ? CalculateSpatialConsistency(matchedReference.Select(p => p.Residual)) : 0d;

            Log.Info($"Average residual: {averageResidual:F4}", category);
            Log.Info($"Maximum residual: {maximumResidual:F4}", category);
            Log.Info($"Residual std dev: {residualStdDev:F4}", category);

            var result = new CorrelationResult
            {
                ReferencePoints = matchedReference,
                TestPoints = matchedTest,
                AverageResidual = averageResidual,
                MaximumResidual = maximumResidual,
                ResidualStdDev = residualStdDev,
                UsedModel = model
            };

            Log.FinalMatchSummary(result.ReferencePoints.Count, result.AverageResidual, result.MaximumResidual, category);

            // Chain data is read from the chain model itself, or from the model inside the
            // prefilter decorator, so wrapping does not lose these metrics.
            if (model is APTriangleChainModel aptModel)
            {
                TransferChainDataToResult(aptModel, result);
                Log.Debug("Extracted chain metrics from AP triangle chain model", category);
            }
            else if (model is DelaunayTriangleChainModel delaunayModel)
            {
                TransferChainDataToResult(delaunayModel, result);
                Log.Debug("Extracted chain metrics from Delaunay triangle chain model", category);
            }
            else if (model is PrefilterModelDecorator decorator && (decorator.DecoratedModel is APTriangleChainModel || decorator.DecoratedModel is DelaunayTriangleChainModel))
            {
                TransferChainDataToResult(decorator.DecoratedModel, result);
                Log.Debug("Extracted chain metrics from decorated triangle chain model", category);
            }

            // This test covers the same three cases as the chain-data transfer above.
            bool usesTriangleChain = model is APTriangleChainModel
                || model is DelaunayTriangleChainModel
                || (model is PrefilterModelDecorator prefilterDecorator && (prefilterDecorator.DecoratedModel is APTriangleChainModel || prefilterDecorator.DecoratedModel is DelaunayTriangleChainModel));

            if (usesTriangleChain)
            {
                TransferSpatialMetricsToResult(matchedReference, matchedTest, result);
                Log.Debug("Calculated mapping metrics", category);

                // Shape consistency is read from the unwrapped model, because the chain state
                // belongs to the inner model and not to the decorator.
                IPointCorrelationModel baseModel = model;
                if (model is PrefilterModelDecorator wrapper)
                {
                    baseModel = wrapper.DecoratedModel;
                }
                TransferShapeConsistencyToResult(baseModel, result);
                Log.Debug("Calculated quality metrics", category);

                // This logs the values that the transfer calls above wrote into the result.
                Log.ChainMetrics(result.ChainQualityScore, result.ShapeConsistency, result.MappingCoherence, result.TopologicalConsistency, category);
            }

            Log.EndSection("Point Correlation");
            return result;
        }

        /// <summary>
        /// Asks for the model and its options on the active document's editor (RANSAC without
        /// one), then correlates with no lines and no options dictionary.
        /// </summary>
        public CorrelationResult CorrelatePoints(List<PointData> referencePoints, List<PointData> testPoints)
        {
            // The models are initialized before prompting so the prompt can offer registered
            // models.
            ModelInitializer.EnsureInitialized();
            // The editor is null when there is no active document, and it is passed on in that
            // state to both prompts.
            var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            IPointCorrelationModel model = PromptForModelType(editor);
            PromptForCommonModelOptions(model, editor);
            // The chosen model is passed by name, with no options dictionary.
            return CorrelatePointsWithOptions(referencePoints, testPoints, model.Name, null);
        }
    }
}
