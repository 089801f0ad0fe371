/*
 * Runs a correlation between a reference and a test point set and reports the outcome in the
 * AutoCAD editor. Input is checked first. The models are registered if the registry is empty. With
 * an editor, the user picks a model by keyword and sets its common options; without one,
 * "APTriangleChain" is used. A progress handler is attached only while the chosen model runs, and
 * the paired count and residual figures are printed afterwards. A helper builds the unique lines
 * between all reference point pairs, and a result class holds the metrics and can draw or clear
 * debug-only transient graphics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using PointPairing.PointCorrelationModels;
using Acad = Autodesk.AutoCAD;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;
using Proc_Data;
using CadTransientGraphics;

namespace PointPairing
{
    /// <summary>
    /// Main entry point for the point correlation system
    /// </summary>
    public partial class PointCorrelationCoordinator
    {
        public (List<PointData> ReferencePoints, List<PointData> TestPoints) PerformCorrelationAnalysis(
            List<PointData> referencePoints, List<PointData> testPoints)
        {
            // With no active document, doc and ed are null, so the run skips every prompt and
            // message and falls back to the default model.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;

            try
            {
                // Each set needs at least 3 points. Fewer, or a null list, throws
                // ArgumentException, which the catch below prints and rethrows.
                if (referencePoints == null || referencePoints.Count < 3)
                    throw new ArgumentException("Reference points must contain at least 3 points");
                if (testPoints == null || testPoints.Count < 3)
                    throw new ArgumentException("Test points must contain at least 3 points");

                IPointCorrelationModel selectedModel;

                // Registration happens only while the registry is empty. LastUsedOptions is seeded
                // only when null, so options set by earlier runs are kept.
                if (ModelRegistry.AvailableModels.Count == 0)
                {
                    // Register models if none are available
                    Log.Info("Registering point correlation models...", nameof(PointCorrelationCoordinator));
                    ModelInitializer.EnsureInitialized();

                    // Initialize basic options
                    if (ModelRegistry.LastUsedOptions == null)
                    {
                        ModelRegistry.LastUsedOptions = new Dictionary<string, object>
                        {
                            { "ModelType", "APTriangleChain" },
                            { "RequireMinimumConfidence", true },
                            { "AutoAdjust", false },
                            { "ShowProgress", true },
                            { "VisualizeOutput", true }
                        };
                    }

                    Log.Debug("Models registered successfully", nameof(PointCorrelationCoordinator));
                }

                if (ed != null)
                {
                    ed?.WriteMessage("\nAvailable correlation models:");
                    foreach (var model in ModelRegistry.AvailableModels)
                    {
                        ed?.WriteMessage($"\n- {model.Name}: {model.Description}");
                    }

                    PromptKeywordOptions keywordOptions = new PromptKeywordOptions("\nSelect correlation model:");

                    foreach (var model in ModelRegistry.AvailableModels)
                    {
                        keywordOptions.Keywords.Add(model.Name);
                    }

                    // The default keyword is the name of the model registered under
                    // "APTriangleChain", so pressing Enter selects it.
                    keywordOptions.Keywords.Default = ModelRegistry.GetModel("APTriangleChain").Name;
                    keywordOptions.AllowNone = false;

                    PromptResult modelResult = ed.GetKeywords(keywordOptions);

                    // Any status other than OK, such as the user pressing Esc, becomes an
                    // OperationCanceledException, which the outer catch reports and rethrows.
                    if (modelResult.Status != PromptStatus.OK)
                        throw new OperationCanceledException("Operation cancelled");


                    // StringResult holds the chosen keyword, which is one of the model names added
                    // above, and it is resolved back to the model by name.
                    selectedModel = ModelRegistry.GetModel(modelResult.StringResult);
                    if (selectedModel == null)
                        throw new InvalidOperationException($"Selected model '{modelResult.StringResult}' was not found in registry");

                    // Common options are prompted only on this interactive path. The
                    // non-interactive path runs the default model as it stands.
                    PromptForCommonModelOptions(selectedModel, ed);
                }
                else
                {
                    selectedModel = ModelRegistry.GetModel("APTriangleChain");
                    if (selectedModel == null)
                        throw new InvalidOperationException("Default model 'APTriangleChain' was not found in registry");
                }

                // The handler is removed after the run, as the registered model is reused by
                // later calls.
                EventHandler<ProgressEventArgs> reportProgress = (sender, e) =>
                {
                    // The handler captures ed, so without an editor the progress messages are
                    // dropped.
                    ed?.WriteMessage($"\n{e.Message}");
                };
                selectedModel.ProgressChanged += reportProgress;

                (List<PointData> ReferencePoints, List<PointData> TestPoints) result;
                try
                {
                    result = selectedModel.CorrelatePointSets(referencePoints, testPoints);
                }
                finally
                {
                    // Sitting in finally, the unsubscribe also runs when CorrelatePointSets
                    // throws, so no handler is left on the reused model.
                    selectedModel.ProgressChanged -= reportProgress;
                }


                if (ed is not null)
                {
                    ed?.WriteMessage($"\nPaired {result.ReferencePoints.Count} points");

                    // Average and Max throw on an empty sequence. A result with no reference
                    // points therefore ends in the catch block instead of printing figures. Only
                    // the reference side's Residual values are used.
                    double avgResidual = result.ReferencePoints.Average(p => p.Residual);
                    double maxResidual = result.ReferencePoints.Max(p => p.Residual);

                    ed?.WriteMessage($"\nAverage residual: {avgResidual:F3}");
                    ed?.WriteMessage($"\nMaximum residual: {maxResidual:F3}");
                }


                return result;
            }
            catch (Exception ex)
            {
                // The message is printed with a prefix, and the bare throw passes the original
                // exception and its stack trace to the caller.
                ed?.WriteMessage($"\nError in correlation analysis: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Builds every unordered pair i &lt; j of reference points, so n points give n(n-1)/2
        /// candidates; for example, 4 points give 6 lines. A line whose Hash matches an earlier
        /// line is dropped, and the first one is kept. A list with fewer than 2 points yields an
        /// empty list.
        /// </summary>
        private List<PointLine> GenerateLines(List<PointData> referencePoints)
        {
            Log.Debug($"GenerateLines: processing {referencePoints.Count} reference points", nameof(PointCorrelationCoordinator));

            var lines = new List<PointLine>();
            // The dictionary only records which hashes have been seen. The list keeps the lines in
            // the order they were generated.
            var processedLines = new Dictionary<string, PointLine>();

            for (int i = 0; i < referencePoints.Count - 1; i++)
            {
                for (int j = i + 1; j < referencePoints.Count; j++)
                {
                    var line = new PointLine(referencePoints[i], referencePoints[j]);

                    if (!processedLines.ContainsKey(line.Hash))
                    {
                        processedLines.Add(line.Hash, line);
                        lines.Add(line);
                    }
                }
            }

            Log.Debug($"GenerateLines: generated {lines.Count} unique lines", nameof(PointCorrelationCoordinator));
            return lines;
        }

        /// <summary>
        /// Contains results of correlation analysis
        /// </summary>
        public class CorrelationResult
        {
            // Shape metrics
            public double ShapeConsistency { get; set; }
            public double MappingCoherence { get; set; }
            public double TopologicalConsistency { get; set; }
            public double ChainQualityScore { get; set; }

            public int ChainLength { get; set; }
            public int TotalChainsFound { get; set; }

            public double AverageRefDistance { get; set; }
            public double AverageTestDistance { get; set; }
            public double DistanceRatio { get; set; }
            public double RefPointDensity { get; set; }
            public double TestPointDensity { get; set; }
            public double DensityRatio { get; set; }
            public double SpatialConsistency { get; set; }

            // Point lists
            public List<PointData> ReferencePoints { get; set; }
            public List<PointData> TestPoints { get; set; }

            // Derived properties
            public double AverageResidual { get; set; }
            public double MaximumResidual { get; set; }
            public double ResidualStdDev { get; set; }

            // Model used
            public IPointCorrelationModel UsedModel { get; set; }

            // Comparison figures shown by the tool window
            public List<(PointData Reference, PointData Test)> Matches { get; set; }
            public string ModelId { get; set; }
            public long ExecutionTimeMs { get; set; }
            public string StatusMessage { get; set; }
            public double MatchConfidence { get; set; }

            // Visualization elements
            private List<CadTransientGraphics.TransientShape> _graphicsElements;

            public CorrelationResult()
            {
                // The list is created up front, so GraphicsCleanup finds an empty list rather than
                // null on a fresh result.
                _graphicsElements = new List<CadTransientGraphics.TransientShape>();
            }

            /// <summary>
            /// Does nothing unless Global.DebugMode is set. Shapes from any earlier call are
            /// removed before drawing. ReferencePoints[i] is paired with TestPoints[i], so the two
            /// lists must be aligned by index, and TestPoints must be at least as long as
            /// ReferencePoints.
            /// </summary>
            public void UpdateGraphics()
            {
                if (!Global.DebugMode) return;

                GraphicsCleanup();

                // Create visualization elements based on reference and test points
                for (int i = 0; i < ReferencePoints.Count; i++)
                {
                    var refPoint = ReferencePoints[i];
                    var testPoint = TestPoints[i];

                    // Each reference point is drawn as a circle labelled with its Id, and each
                    // test point as a diamond. The connecting line carries the reference point's
                    // residual to three decimals, for example 0.12345 shows as "0.123".
                    var refCircle = TransientGraphicsManager.Instance.AddCircle(
                        new Acad.Geometry.Point3d(refPoint.Coordinates.X, refPoint.Coordinates.Y, 0), 0.01, 1,
                        refPoint.Id.ToString(), TextPosition.Bottom, 0.01 // Small circle for reference points
                        );

                    var testPointDiamond = TransientGraphicsManager.Instance.AddDiamond(
                        new Acad.Geometry.Point3d(testPoint.Coordinates.X, testPoint.Coordinates.Y, 0), 0.01, 2,
                        testPoint.Id.ToString(), TextPosition.Bottom, 0.01 // Small diamond for test points
                        );

                    // Create line between points
                    var connectionLine = TransientGraphicsManager.Instance.AddLine(
                        new Acad.Geometry.Point3d(refPoint.Coordinates.X, refPoint.Coordinates.Y, 0),
                        new Acad.Geometry.Point3d(testPoint.Coordinates.X, testPoint.Coordinates.Y, 0), 3,
                        refPoint.Residual.ToString("F3"), TextPosition.Top, 0.01 // Connection line
                        );


                    // All three shapes are recorded, so GraphicsCleanup can later remove exactly
                    // the shapes this result added.
                    _graphicsElements.Add(refCircle);
                    _graphicsElements.Add(testPointDiamond);
                    _graphicsElements.Add(connectionLine);
                }
            }

            /// <summary>
            /// Also a no-op outside debug mode. When nothing has been recorded, it returns before
            /// the regen.
            /// </summary>
            public void GraphicsCleanup()
            {
                if (!Global.DebugMode) return;

                if (_graphicsElements == null || _graphicsElements.Count == 0) return;

                foreach (var element in _graphicsElements)
                {
                    // The index is looked up at removal time instead of being stored. A negative
                    // index means the manager no longer holds the shape, and the shape is skipped.
                    int index = TransientGraphicsManager.Instance.GetShapeIndex(element);
                    if (index >= 0)
                        TransientGraphicsManager.Instance.RemoveShapeAt(index);
                }

                // Clearing the list stops a later cleanup or UpdateGraphics call from trying to
                // remove the same shapes again.
                _graphicsElements.Clear();

                // Redraw to update
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.Regen();
            }
        }
    }
}
