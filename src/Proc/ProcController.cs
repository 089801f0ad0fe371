using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;
using static Autodesk.AutoCAD.Windows.Window;
using Proc_Data;
using PointPairing;
using CadTransientGraphics;
using Exception = System.Exception;

#nullable enable

namespace Proc
{
    /// <summary>
    /// Controller class that manages the interaction between the UI and backend processing of Procrustes analysis
    /// </summary>
    public class ProcController
    {
        // Fields
        private List<ProcrustesResult>? iterationResults;
        private ProcAnalysis procAnalysis;
        private ResidualFilter.FilterOptions filterOptions;
        private List<TransientShape> transientShapes;
        private TransientGraphicsManager transientGraphicsManager;
        internal List<PointData>? _origRefPoints;
        internal List<PointData>? _corelRefPoints;
        internal List<PointData>? _origTestPoints;
        internal List<PointData>? _corelTestPoints;
        /// <summary>
        /// Maps a point's current Id to its original Id. IsPointStatusIncludedOrForced searches it
        /// in reverse, from original to current.
        /// </summary>
        internal Dictionary<int, int> _currentToOriginalIdMap = new Dictionary<int, int>();
        public List<PointData>? GetOrigRefPoints() => _origRefPoints;
        public List<PointData>? GetCorelRefPoints() => _corelRefPoints;
        public List<PointData>? GetOrigTestPoints() => _origTestPoints;
        public List<PointData>? GetCorelTestPoints() => _corelTestPoints;
        public List<ProcrustesResult>? GetIterationResults() => iterationResults;
        public void ClearIdMapping() => _currentToOriginalIdMap.Clear();
        public void AddIdMapping(int currentId, int originalId) => _currentToOriginalIdMap[currentId] = originalId;
        public Dictionary<int, int> GetIdMapping() => _currentToOriginalIdMap;

        // Events
        public event EventHandler<PointsUpdatedEventArgs>? PointsUpdated;
        public event EventHandler<AnalysisProgressEventArgs>? AnalysisProgress;
        public event EventHandler<AnalysisCompletedEventArgs>? AnalysisCompleted;

        private PointCorrelationCoordinator.CorrelationResult? correlationResult;

        /// <summary>
        /// Creates a controller with empty point sets and results and the default filter options
        /// </summary>
        public ProcController()
        {
            procAnalysis = new ProcAnalysis();
            transientShapes = new List<TransientShape>();
            transientGraphicsManager = TransientGraphicsManager.Instance;
            ClearAnalysisState();
        }

        /// <summary>
        /// Entry point for the PROC command
        /// </summary>
        [CommandMethod("PROC")]
        public static void RunProcCommand()
        {
            // Each PROC command builds a new controller, so point sets, results and options are
            // not carried over between commands.
            ProcController controller = new ProcController();
            controller.Run();
        }

        /// <summary>
        /// Main execution method for the controller
        /// </summary>
        public void Run()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            ed.WriteMessage("\n-- Procrustes Analysis --\n");

            bool exitLoop = false;
            while (!exitLoop)
            {
                string filterType;
                switch(filterOptions.FilterMethod)
                {
                    case ResidualFilter.FilterType.MAD:
                        filterType = "MAD";
                        break;
                    case ResidualFilter.FilterType.IQR:
                        filterType = "IQR";
                        break;
                    case ResidualFilter.FilterType.StdDev:
                    default:
                        filterType = "StdDev";
                        break;
                }
                // Shows 1.0 when the threshold is zero or negative. This affects the prompt text
                // only; the stored threshold is not changed.
                double currentThreshold = filterOptions.Threshold > 0 ? filterOptions.Threshold : 1.0;
                var keywordOptions = new PromptKeywordOptions(
                    $"\nProcrustes options [{filterType}/Threshold={currentThreshold:F}] choose an option: ");

                keywordOptions.Keywords.Add("Analyze", "Analyze", "&Analyze");
                keywordOptions.Keywords.Add("Filter", "Filter", "&Filter");
                keywordOptions.Keywords.Add("Threshold", "Threshold", "&Threshold");
                keywordOptions.Keywords.Add("Exit", "Exit", "&Exit");
                keywordOptions.Keywords.Default = "Analyze";


                PromptResult kwRes = ed.GetKeywords(keywordOptions);

                // Cancelling the top-level prompt leaves the loop just as Exit does.
                if (kwRes.Status != PromptStatus.OK)
                    break;

                switch (kwRes.StringResult)
                {
                    case "Analyze":
                        if (GetPointSets())
                            RunAnalysisWorkflow();
                        break;
                    case "Filter":
                        SetFilterTypeWorkflow();
                        break;
                    case "Threshold":
                        AdjustThresholdWorkflow();
                        break;
                    case "Exit":
                        exitLoop = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Gets point sets from user input
        /// </summary>
        public bool GetPointSets()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            ed.WriteMessage("\nSelect the reference and test point sets.\n");

            PointCorrelationCoordinator? correlator = null;
            PointCorrelationCoordinator.CorrelationResult? result = null;
            try
            {
                // Create the coordinator
                correlator = new PointCorrelationCoordinator();

                // Create a new instance of PointCorrelationCommands
                PointCorrelationCommands commands = new PointCorrelationCommands();

                // Add an option to reselect points if correlation is poor
                bool pointSelectionComplete = false;
                // Repeats picking both sets until the user accepts a correlation. The fields hold
                // the most recent picks.
                while (!pointSelectionComplete)
                {
                    // Get reference points directly from user without a preliminary preview
                    _origRefPoints = commands.GetPointsFromUser(ed, "\nSelect reference points");

                    // Get test points directly from user
                    _origTestPoints = commands.GetPointsFromUser(ed, "\nSelect test points");

                    // If either collection wasn't obtained (a cancelled prompt gives an empty list), exit immediately
                    if (_origRefPoints == null || _origTestPoints == null || _origRefPoints.Count == 0 || _origTestPoints.Count == 0)
                    {
                        ed.WriteMessage("\nMissing point sets. Procrustes analysis requires both reference and test points.\n");
                        return false;
                    }

                    // Correlate the points using PointCorrelationCoordinator
                    result = correlator.CorrelatePoints(_origRefPoints, _origTestPoints);

                    // Initial validation of correlation
                    if (result == null)
                    {
                        ed.WriteMessage("\nCannot create a valid mapping between reference and test points.\n");
                        return false;
                    }

                    // Update graphics to show identified points
                    result.UpdateGraphics();

                    // Ask user to proceed, reselect or exit
                    PromptKeywordOptions confirmOptions = new PromptKeywordOptions("\nUse these correlated points?");
                    confirmOptions.Keywords.Add("Yes", "Yes", "&Yes");
                    confirmOptions.Keywords.Add("No", "No", "&No");
                    confirmOptions.Keywords.Add("Exit", "Exit", "&Exit");
                    confirmOptions.Keywords.Default = "Yes";

                    PromptResult confirmResult = ed.GetKeywords(confirmOptions);

                    // Clear the transient graphics
                    result.GraphicsCleanup();

                    // Cancel or Exit ends the workflow with no point sets accepted.
                    if (confirmResult.Status != PromptStatus.OK || confirmResult.StringResult == "Exit")
                    {
                        ed.WriteMessage("\nOperation cancelled by user.\n");
                        return false;
                    }
                    else if (confirmResult.StringResult == "Yes")
                    {
                        pointSelectionComplete = true;
                    }
                    else
                    {
                        ed.WriteMessage("\nReselecting points...\n");
                    }
                    // Loop continues until points accepted or user cancels
                }

                // Use the correlated points instead
                _corelRefPoints = result.ReferencePoints;
                _corelTestPoints = result.TestPoints;

                // The fit pairs points by Id: number the correlated pairs 1, 2, 3... and map each new
                // Id to the picked test point's Id, as the tool window does
                ClearIdMapping();
                for (int i = 0; i < _corelTestPoints.Count; i++)
                {
                    AddIdMapping(i + 1, _corelTestPoints[i].Id);
                    _corelRefPoints[i].Id = _corelTestPoints[i].Id = i + 1;
                }

                // Log the points
                LogIDMismatch(ed, _origRefPoints, "ORIGINAL REFERENCE POINTS BEFORE ID ASSIGNMENT");
                LogIDMismatch(ed, _corelRefPoints, "CORELATED REFERENCE POINTS AFTER RE-ASSIGNING IDS");
                LogIDMismatch(ed, _origTestPoints, "ORIGINAL TEST POINTS BEFORE ID ASSIGNMENT");
                LogIDMismatch(ed, _corelTestPoints, "CORELATED TEST POINTS AFTER RE-ASSIGNING IDS");

                // Raise PointsUpdated event with correlated points
                OnPointsUpdated(new PointsUpdatedEventArgs(_corelRefPoints, _corelTestPoints));

                return true;
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nError setting point sets: " + ex.Message);
                // Ensure we clean up any graphics even if there's an error
                if (result != null)
                {
                    // Errors during cleanup are ignored so the original error message is the one
                    // reported.
                    try { result.GraphicsCleanup(); } catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// Gets a single PointSet from user input, either by selection or point digitization
        /// </summary>
        private List<PointData>? GetPointSet(Autodesk.AutoCAD.EditorInput.Editor ed, string type)
        {
            List<PointData> points = new List<PointData>();

            // Ask how to create the point set - default is Pick
            PromptKeywordOptions pko = new PromptKeywordOptions(
                "\nSpecify " + type + " point set method");
            pko.Keywords.Add("Pick");
            pko.Keywords.Add("Select");
            pko.Keywords.Default = "Pick";

            PromptResult pkr = ed.GetKeywords(pko);
            if (pkr.Status != PromptStatus.OK) return null;

            // Process based on user choice
            if (pkr.StringResult == "Pick")
            {
                // Select an existing DBPoint or block reference
                PromptEntityOptions peo = new PromptEntityOptions(
                    "\nSelect object containing " + type + " point: ");
                peo.SetRejectMessage("\nObject must be a point or a block (containing exactly one point)");
                peo.AddAllowedClass(typeof(DBPoint), false);
                peo.AddAllowedClass(typeof(BlockReference), false);

                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK) return null;

                using (Transaction tr = ed.Document.Database.TransactionManager.StartTransaction())
                {
                    Entity ent = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;

                    // Process DBPoint
                    DBPoint dbPoint = ent as DBPoint;
                    if (dbPoint != null)
                    {
                        Point3d pt = dbPoint.Position;
                        // A picked point gets an Id of one more than the current count, so the
                        // first point is Id 1.
                        points.Add(new PointData(points.Count + 1, new Point2d(pt.X, pt.Y)));
                    }
                    else
                    {
                        BlockReference br = ent as BlockReference;
                        if (br != null)
                        {
                        }
                    }

                    tr.Commit();
                }
            }
            else
            {
                // Digitize points by picking with minimum 3 points required
                int pointCount = 0;
                bool continueDigitizing = true;

                while (continueDigitizing)
                {
                    PromptPointOptions ppo = new PromptPointOptions(
                        "\nSpecify " + type + " point " + (pointCount + 1) + " (need at least 3, press Enter when done): ");

                    // Enter is accepted only from the fourth prompt onward, so a digitized set
                    // always has at least three points.
                    ppo.AllowNone = (pointCount >= 3);

                    PromptPointResult ppr = ed.GetPoint(ppo);

                    if (ppr.Status == PromptStatus.OK)
                    {
                        Point3d pt = ppr.Value;
                        // Ids follow digitizing order starting at 1.
                        points.Add(new PointData(pointCount + 1, new Point2d(pt.X, pt.Y)));
                        pointCount++;
                    }
                    else if (ppr.Status == PromptStatus.None && pointCount >= 3)
                    {
                        // User pressed Enter and has enough points (minimum 3)
                        continueDigitizing = false;
                    }
                    else
                    {
                        // User canceled or pressed Enter without minimum points
                        return null;
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Sets the residual filter method
        /// </summary>
        private void SetFilterTypeWorkflow()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptKeywordOptions pko = new PromptKeywordOptions("\nSelect residual filter method");
            pko.Keywords.Add("StdDev", "StdDev", "&Std Dev");
            pko.Keywords.Add("MAD", "MAD", "&MAD");
            pko.Keywords.Add("IQR", "IQR", "&IQR");
            pko.Keywords.Default = "StdDev";

            PromptResult pkr = ed.GetKeywords(pko);
            if (pkr.Status != PromptStatus.OK) return;

            switch (pkr.StringResult)
            {
                case "MAD":
                    filterOptions.FilterMethod = ResidualFilter.FilterType.MAD;
                    Log.Info("Filter method set to MAD", "User");
                    break;
                case "IQR":
                    filterOptions.FilterMethod = ResidualFilter.FilterType.IQR;
                    Log.Info("Filter method set to IQR", "User");
                    break;
                case "StdDev":
                default:
                    filterOptions.FilterMethod = ResidualFilter.FilterType.StdDev;
                    Log.Info("Filter method set to StdDev", "User");
                    break;
            }

            // Report the new filter method
            ed.WriteMessage("\nFilter method set to " + filterOptions.FilterMethod);
            Log.Info("Filter method set to " + filterOptions.FilterMethod + ", threshold: " + filterOptions.Threshold, "User");
        }

        /// <summary>
        /// Runs the analysis step of the PROC workflow
        /// </summary>
        public void RunAnalysisWorkflow()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            ed.WriteMessage("\nRunning analysis...\n");

            // The analysis and the whole interactive dialog run inside one transaction on the
            // active database, and it is committed when the dialog ends.
            using (Transaction tr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                // Three passes: fit, filter, fit, filter, fit.
                RunIterativeAnalysis(3);

                WorkflowDialog();

                tr.Commit();
            }
        }

        /// <summary>
        /// Performs iterative analysis with residual filtering
        /// </summary>
        public void RunIterativeAnalysis(int iterations)
        {
            Log.Info("RunAnalysisWorkflow started with " + iterations + " iterations", "User");

            // Create a copy of the analysis filter options for logging
            var safeFilterOptions = new ResidualFilter.FilterOptions
            {
                FilterMethod = procAnalysis.FilterOptions.FilterMethod,
                Threshold = procAnalysis.FilterOptions.Threshold,
                MinRequiredPoints = procAnalysis.FilterOptions.MinRequiredPoints,
                PreserveForced = procAnalysis.FilterOptions.PreserveForced
            };
            Log.Info("Filter method: " + safeFilterOptions.FilterMethod + ", threshold: " + safeFilterOptions.Threshold.ToString("F4"), "UIController");

            // Access Document safely without storing it
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;

            if (iterationResults != null && iterationResults.Count > 0)
            {
                iterationResults.Clear();
                Log.Info("Pre-existing iterations were cleared.", "User");
            }
            else
            {
                Log.Info("Pre-existing iterations exist. Count: " + iterationResults.Count + ". A fresh analysis is expected.", "User");
            }

            // A fit needs at least three points in each correlated set. Below that the method
            // returns before any iteration, and no final result is added.
            if (_corelRefPoints == null || _corelTestPoints == null ||
                _corelRefPoints.Count < 3 || _corelTestPoints.Count < 3)
            {
                Log.Error("Insufficient points for Procrustes analysis.", "UIController");
                ed?.WriteMessage("\nInsufficient points for Procrustes analysis.\n");
                return;
            }

            // Apply the controller's filter options to the analysis
            procAnalysis.FilterOptions = new ResidualFilter.FilterOptions
            {
                FilterMethod = filterOptions.FilterMethod,
                Threshold = filterOptions.Threshold,
                MinRequiredPoints = filterOptions.MinRequiredPoints,
                PreserveForced = filterOptions.PreserveForced
            };
            Log.Info("Using provided filter options - Type: " + filterOptions.FilterMethod, "UIController");

            // Run iterations
            for (int i = 0; i < iterations; i++)
            {
                if (ed != null)
                    ed.WriteMessage("\n--- Running iteration " + (i + 1) + " of " + iterations + ":\n");

                // Perform analysis
                ProcrustesResult result = procAnalysis.PerformAnalysis(_corelRefPoints, _corelTestPoints);
                if (result == null) break;
                result.IterationNumber = i + 1;
                iterationResults.Add(result);

                Log.Info("  RESULT FOR ITERATION " + result.IterationNumber + ": Analysis results obtained", "Procrustes");
                Log.Info("  Scale = " + result.Scale.ToString("F6"), "Procrustes");
                Log.Info("  ScaleUsed = " + result.ScaleUsed.ToString("F6"), "Procrustes");
                Log.Info("  Rotation = " + result.Rotation.ToString("F6") + " (" + (result.Rotation * 180.0 / Math.PI).ToString("F2") + " degrees)", "Procrustes");
                Log.Info("  Translation = (" + result.Translation.X.ToString("F6") + ", " + result.Translation.Y.ToString("F6") + ")", "Procrustes");
                Log.Info("  TranslationUser = (" + result.TranslationUser.X.ToString("F6") + ", " + result.TranslationUser.Y.ToString("F6") + ")", "Procrustes");

                // Counts Included and Forced points as taking part in the fit.
                // Removed points are left out.
                int includedCount = result.TransformedPoints?.Count(p => p.Status == PointStatus.Included || p.Status == PointStatus.Forced) ?? 0;
                int totalCount = result.TransformedPoints?.Count ?? 0;
                int removedCount = result.RemovedPoints?.Count ?? 0;
                Log.Info("  Points: " + includedCount + " included, " + removedCount + " removed, " + totalCount + " total", "Procrustes");

                Log.Info("  Mean Residual = " + result.Mean.ToString("F4") + ", Std Dev = " + result.StdDev.ToString("F4") + ", Max Residual = " + result.MaxResidual.ToString("F4"), "Procrustes");
                Log.Info("  Filter Threshold = " + result.FilterThreshold.ToString("F4"), "Procrustes");

                Log.Info("  Transformation Match Analysis:", "Procrustes");
                ed?.WriteMessage("\n" + result.GetTransformationDescription());

                var stats = ResidualFilter.GetResidualStatistics(result.TransformedPoints);
                if (ed != null)
                    ed.WriteMessage("\n  Residual Statistics: Mean=" + stats.Mean.ToString("F2") + ", StdDev=" + stats.StdDev.ToString("F2") + ", Max=" + stats.MaxResidual.ToString("F2"));
                Log.Info("Completed iteration index " + i + " of " + iterations, "Filtering");
                Log.Info("Iteration index " + i + ", last index " + (iterations - 1) + ", continue filtering: " + (i < iterations - 1), "Filtering");

                // Filtering runs only between iterations, never after the last one. The statuses
                // left by the final fit are therefore the ones the next pass starts from. With
                // iterations = 3 the filter runs twice.
                if (i < iterations - 1)
                {
                    Log.Info("Entering filtering for next iteration " + (i + 1) + " of " + iterations, "Filtering");

                    var includedPoints = _corelTestPoints.Count(p => p.Status == PointStatus.Included);
                    var removed = _corelTestPoints.Count(p => p.Status == PointStatus.Removed);
                    var forcedPoints = _corelTestPoints.Count(p => p.Status == PointStatus.Forced);

                    Log.Info("Test points before filtering: " + includedPoints + " included, " + removed + " removed, " + forcedPoints + " forced, total: " + _corelTestPoints.Count, "Filtering");
                    Log.Info("Applying filter method: " + filterOptions.FilterMethod + ", threshold: " + filterOptions.Threshold + " and min required points: " + filterOptions.MinRequiredPoints, "Filtering");

                    var includedResiduals = _corelTestPoints.Where(p => p.Status == PointStatus.Included).ToList();
                    if (includedResiduals.Count > 0)
                    {
                        double residualAvg = includedResiduals.Average(p => p.Residual);
                        double residualMax = includedResiduals.Max(p => p.Residual);
                        Log.Info("Included points: " + includedResiduals.Count + ", Avg residual: " + residualAvg.ToString("F2") + ", Max Residual = " + residualMax.ToString("F2"), "Filtering");
                    }

                    Log.Info("Running residual filter", "Filtering");

                    // FilterPoints changes statuses directly on _corelTestPoints. The next
                    // PerformAnalysis call reads those statuses, which is how filtering feeds into
                    // the next fit.
                    int transformedCount = ResidualFilter.FilterPoints(_corelTestPoints, filterOptions);
                    Log.Info("Applied filter to " + transformedCount + " points", "Filtering");
                    if (ed != null)
                        ed.WriteMessage("\nUpdated statuses: " + transformedCount + " points were updated by the filter.\n");

                    var remainingPoints = _corelTestPoints.Where(p => p.Status == PointStatus.Removed).Select(p => p.Id).ToList();
                    if (remainingPoints.Count > 0)
                    {
                        Log.Info("Test points removed in this iteration: " + string.Join(", ", remainingPoints), "User");

                        var lastResult = iterationResults.Count > 0 ? iterationResults[iterationResults.Count - 1] : null;
                        if (lastResult != null)
                        {
                            // Except keeps Ids already recorded as removed from being added again,
                            // so RemovedPoints holds each Id once even across repeated passes.
                            List<int> newRemoved = remainingPoints.Except(lastResult.RemovedPoints).ToList();
                            lastResult.RemovedPoints.AddRange(newRemoved);
                            // CalculatedThreshold is read after FilterPoints has run, so it
                            // reflects the threshold of this filtering pass.
                            lastResult.FilterThreshold = filterOptions.CalculatedThreshold;
                            Log.Info("  Set FilterThreshold; newly removed test points: " + newRemoved.Count + " added to the last result", "User");
                        }
                    }

                    // Included and forced points both count towards the minimum. With
                    // MinRequiredPoints = 3 and one forced plus one included point, iteration
                    // stops.
                    int min = filterOptions.MinRequiredPoints;
                    int final = _corelTestPoints.Count(p => p.Status == PointStatus.Included || p.Status == PointStatus.Forced);
                    if (ed != null)
                        ed.WriteMessage("\n" + final + " test points remaining after filtering\n");

                    // Stops iterating once fewer test points remain than MinRequiredPoints. The
                    // final transformation is still computed from the last fit.
                    if (final < min)
                    {
                        if (ed != null)
                            ed.WriteMessage("\nInsufficient test points remaining for next iteration\n");
                        break;
                    }
                }
            }

            // CalculateFinalTransformation returns the last iteration result itself. Appending it
            // puts the same object in the list twice, and GetCurrentTransform then returns that
            // object.
            ProcrustesResult? finalResult = CalculateFinalTransformation();

            // The final result is only added when at least one iteration was recorded. It is also
            // skipped when fewer than two included or forced points remain.
            if (finalResult != null && iterationResults.Count > 0)
            {
                iterationResults.Add(finalResult);
            }
        }

        /// <summary>
        /// Presents a dialog to the user after analysis is complete
        /// </summary>
        private void WorkflowDialog()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            bool exitDialog = false;

            while (!exitDialog)
            {
                // Statuses and graphics are redrawn at the top of each pass, so the refit done at
                // the end of the previous pass is what the user sees.
                ShowTestPointsStatus();
                RefreshGraphics();

                PromptKeywordOptions keywordOptions = new PromptKeywordOptions("\nProcrustes Analysis Options (or enter a point ID to remove)");
                keywordOptions.Keywords.Add("Forced", "Forced", "&Forced");
                keywordOptions.Keywords.Add("Results", "Results", "&Results");
                keywordOptions.Keywords.Add("Exit", "Exit", "&Exit");
                keywordOptions.Keywords.Add("Auto", "Auto", "&Auto");
                keywordOptions.AllowArbitraryInput = true;

                PromptResult kwRes = ed.GetKeywords(keywordOptions);

                // Cancelling the prompt leaves the dialog as Exit does.
                if (kwRes.Status != PromptStatus.OK)
                    break;

                if (kwRes.StringResult == "Forced")
                {
                    ForcePointWorkflow();
                }
                else if (kwRes.StringResult == "Results")
                {
                    ShowResults();
                }
                else if (kwRes.StringResult == "Exit")
                {
                    ClearTransientGraphics();
                    exitDialog = true;
                }
                else if (kwRes.StringResult == "Auto")
                {
                    IncludePointWorkflow();
                }
                else
                {
                    int pointId;
                    // AllowArbitraryInput lets a bare number reach this branch. Any integer is
                    // taken as a point Id to remove.
                    if (int.TryParse(kwRes.StringResult, out pointId))
                    {
                        RemovePoint(pointId);
                    }
                    else
                    {
                        ed.WriteMessage("\nInvalid input. Enter an option or a point ID.\n");
                    }
                }

                // Every choice except Results and Exit refits with one iteration. This includes
                // invalid text and Ids that were not found, so the display always reflects the
                // current statuses.
                if (kwRes.StringResult != "Results" && kwRes.StringResult != "Exit")
                {
                    RunIterativeAnalysis(1);
                }
            }

            ClearTransientGraphics();
        }

        /// <summary>
        /// Shows the current status of each test point
        /// </summary>
        private void ShowTestPointsStatus()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;

            ed.WriteMessage("\nCurrent Test Point Status:");

            foreach (var point in _corelTestPoints)
            {
                ed.WriteMessage("\n PointData ID " + point.Id + ": Status=" + point.Status + ", Residual=" + point.Residual.ToString("F2"));
            }
        }

        /// <summary>
        /// Sets a test point to Forced
        /// </summary>
        private void ForcePointWorkflow()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // Ids start at 1, so zero and negative values are rejected at the prompt.
            var idOption = new PromptIntegerOptions("\nEnter point ID to force: ");
            idOption.AllowNegative = false;
            idOption.AllowZero = false;

            var idResult = ed.GetInteger(idOption);
            if (idResult.Status != PromptStatus.OK) return;

            // Find the test point with this ID in our cumulative collection
            var pointToModify = _corelTestPoints.FirstOrDefault(p => p.Id == idResult.Value);

            if (pointToModify != null)
            {
                pointToModify.Status = PointStatus.Forced;
                ed.WriteMessage("\n PointData ID " + idResult.Value + " status set to Forced.\n");
            }
            else
            {
                ed.WriteMessage("\nPoint ID " + idResult.Value + " not found.\n");
            }
        }

        /// <summary>
        /// Sets a test point to Removed
        /// </summary>
        private void RemovePoint(int pointId)
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            // Only the first point with this Id is changed if Ids repeat.
            var pointToModify = _corelTestPoints.FirstOrDefault(p => p.Id == pointId);

            if (pointToModify != null)
            {
                pointToModify.Status = PointStatus.Removed;
                ed.WriteMessage("\n PointData ID " + pointId + " status set to Removed.\n");
            }
            else
            {
                ed.WriteMessage("\nPoint ID " + pointId + " not found.\n");
            }
        }

        /// <summary>
        /// Sets a test point to Included
        /// </summary>
        private void IncludePointWorkflow()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // Ids start at 1, so zero and negative values are rejected at the prompt.
            var idOption = new PromptIntegerOptions("\nEnter point ID to include: ");
            idOption.AllowNegative = false;
            idOption.AllowZero = false;

            var idResult = ed.GetInteger(idOption);
            if (idResult.Status != PromptStatus.OK) return;

            // Find the test point with this ID in our cumulative collection
            var pointToModify = _corelTestPoints.FirstOrDefault(p => p.Id == idResult.Value);

            if (pointToModify != null)
            {
                pointToModify.Status = PointStatus.Included;
                ed.WriteMessage("\n PointData ID " + idResult.Value + " status set to Included for future iterations.\n");
            }
            else
            {
                ed.WriteMessage("\nPoint ID " + idResult.Value + " not found.\n");
            }
        }

        /// <summary>
        /// Shows the results of the latest iteration
        /// </summary>
        private void ShowResults()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            ed.WriteMessage("\n--- Current Results ---");

            // With no iterations only the hint lines are printed.
            if (iterationResults.Count > 0)
            {
                ProcrustesResult result = iterationResults.Last();
                ShowTransformationResults(result);
            }

            ed.WriteMessage("\nType a point ID to mark it as removed.");
            ed.WriteMessage("\nUse Forced or Auto to change a point's status.\n");
        }

        /// <summary>
        /// Calculates the final transformation
        /// </summary>
        public ProcrustesResult? CalculateFinalTransformation()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            List<PointData> includedOriginalTestPoints = _origTestPoints.Where(p => IsPointStatusIncludedOrForced(p)).ToList();
            List<PointData> transformedTestPoints = _corelTestPoints.Where(p => p.Status == PointStatus.Included || p.Status == PointStatus.Forced).ToList();

            // Requires at least two points in both the original set, checked through the Id
            // mapping, and the correlated set. Otherwise no transformation is returned.
            if (includedOriginalTestPoints.Count < 2 || transformedTestPoints.Count < 2)
            {
                ed.WriteMessage("\nInsufficient points for transformation calculation.\n");
                return null;
            }

            ProcrustesResult? lastResult = iterationResults.Count > 0 ? iterationResults.Last() : null;

            if (lastResult != null)
            {
                Log.Info("TRANSFORMATION CALCULATION STARTING:", "Debug");
                Log.Info("Using " + includedOriginalTestPoints.Count + " original and " + transformedTestPoints.Count, "Debug");

                double totalDistance = 0;
                int count = 0;
                int minCount = Math.Min(includedOriginalTestPoints.Count, transformedTestPoints.Count);
                // Pairs the two filtered lists by position and counts a pair only when the Ids
                // match at the same index. The average is used for logging only and does not
                // affect the returned result.
                for (int i = 0; i < minCount; i++)
                {
                    var origPt = includedOriginalTestPoints[i];
                    var transPt = transformedTestPoints[i];
                    if (origPt.Id == transPt.Id)
                    {
                        double dist = Math.Sqrt(Math.Pow(origPt.Coordinates.X - transPt.Coordinates.X, 2) +
                                              Math.Pow(origPt.Coordinates.Y - transPt.Coordinates.Y, 2));
                        totalDistance += dist;
                        count++;
                    }
                }

                if (count > 0)
                {
                    Log.Info("Average point correspondence distance: " + (totalDistance / count).ToString("F4"), "Debug");
                }
            }

            ShowTransformationResults(lastResult);

            return lastResult;
        }

        private void ShowTransformationResults(ProcrustesResult? result)
        {
            // With no result there is nothing to show, and the call does nothing.
            if (result == null) return;

            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            ed.WriteMessage("\nTRANSFORMATION RESULTS:");
            ed.WriteMessage("\n  Scale: " + result.Scale.ToString("F4"));
            ed.WriteMessage("\n  Scale used: " + result.ScaleUsed.ToString("F4"));
            ed.WriteMessage("\n  Rotation: " + (result.Rotation * 180.0 / Math.PI).ToString("F4") + " degrees");
            ed.WriteMessage("\n  Translation X: " + result.Translation.X.ToString("F4"));
            ed.WriteMessage("\n  Translation Y: " + result.Translation.Y.ToString("F4"));

            int includedCount = _corelTestPoints.Count(p => p.Status == PointStatus.Included);
            int forcedCount = _corelTestPoints.Count(p => p.Status == PointStatus.Forced);
            int removedCount = _corelTestPoints.Count(p => p.Status == PointStatus.Removed);

            ed.WriteMessage("\n  Test points:");
            ed.WriteMessage("\n    Included: " + includedCount);
            ed.WriteMessage("\n    Forced: " + forcedCount);
            ed.WriteMessage("\n    Removed: " + removedCount);
            ed.WriteMessage("\n");
        }


        private void LogIDMismatch(Autodesk.AutoCAD.EditorInput.Editor ed, List<PointData> pointList, string label)
        {
            ed.WriteMessage("\n" + label + ":\n");
            foreach (var pt in pointList)
            {
                ed.WriteMessage("\n" + pt);
            }
        }

        private void RefreshGraphics()
        {
            ClearTransientGraphics();

            foreach (var point in _corelTestPoints)
            {
                TransientShape shape = null;
                Point3d center = new Point3d(point.Coordinates.X, point.Coordinates.Y, 0);

                // Colours are AutoCAD index colours: 3 is green for Included, 2 is yellow for
                // Removed, and 5 is blue for Forced (drawn as a diamond). Any other status gets no
                // shape.
                switch (point.Status)
                {
                    case PointStatus.Included:
                        // Radius and text height are fixed drawing units, not scaled to the view.
                        shape = transientGraphicsManager.AddCircle(center, 0.01, (short)3,
                            point.Id.ToString(),
                            CadTransientGraphics.TextPosition.Bottom, 0.01);
                        break;
                    case PointStatus.Removed:
                        shape = transientGraphicsManager.AddCircle(center, 0.01, (short)2, // YELLOW circle for removed points
                            point.Id.ToString(),
                            CadTransientGraphics.TextPosition.Bottom, 0.01);
                        break;
                    case PointStatus.Forced:
                        shape = transientGraphicsManager.AddDiamond(center, 0.01, (short)5,
                            point.Id.ToString(),
                            CadTransientGraphics.TextPosition.Bottom, 0.01);
                        break;
                }

                if (shape != null) transientShapes.Add(shape);
            }
        }

        /// <summary>
        /// Clears transient graphics only, without a full regen
        /// </summary>
        private void ClearTransientGraphics()
        {
            // Shapes are looked up by index because the manager removes by index. A shape it no
            // longer holds returns a negative index and is skipped.
            foreach (var shape in transientShapes)
            {
                int index = transientGraphicsManager.GetShapeIndex(shape);
                if (index >= 0)
                {
                    transientGraphicsManager.RemoveShapeAt(index);
                }
            }

            transientShapes.Clear();
        }

        protected virtual void OnPointsUpdated(PointsUpdatedEventArgs e)
        {
            PointsUpdated?.Invoke(this, e);
        }

        protected virtual void OnAnalysisProgress(AnalysisProgressEventArgs e)
        {
            AnalysisProgress?.Invoke(this, e);
        }

        protected virtual void OnAnalysisCompleted(AnalysisCompletedEventArgs e)
        {
            AnalysisCompleted?.Invoke(this, e);
        }

        /// <summary>
        /// Sets a pre-calculated correlation result
        /// </summary>
        public void SetCorrelationResult(PointCorrelationCoordinator.CorrelationResult result)
        {
            try
            {
                Log.Info("SetCorrelationResult called with result: " + (result?.ReferencePoints?.Count ?? 0) + " points", "ProcController");
                // Stored before the state is cleared, so ClearAnalysisState does not touch it.
                correlationResult = result;

                // Clear any existing analysis
                ClearAnalysisState();

                Log.Info("SetCorrelationResult completed successfully", "ProcController");
            }
            catch (Exception ex)
            {
                Log.Error("Error in SetCorrelationResult: " + ex.Message, "ProcController");
                throw;
            }
        }




        /// <summary>
        /// Gets the current transformation parameters
        /// </summary>
        public ProcrustesResult? GetCurrentTransform()
        {
            return iterationResults?.LastOrDefault();
        }

        /// <summary>
        /// Transform objects from selection set based on current analysis
        /// </summary>
        public void TransformObjects(bool testToReference, string targetType)
        {
            var result = GetCurrentTransform();
            if (result != null)
            {
                Log.Info("DEBUG: TransformObjects called with current transformation", "ObjectTransformOverrule");
                Log.Info("DEBUG: Transform direction: " + (testToReference ? "Test to Reference" : "Reference to Test"), "ObjectTransformOverrule");
                Log.Info("DEBUG: Target type: " + targetType, "ObjectTransformOverrule");
                Log.Info("DEBUG: Using iteration result: " + result.IterationNumber, "ObjectTransformOverrule");
                Log.Info("  Scale = " + result.Scale.ToString("F6"), "ObjectTransformOverrule");
                Log.Info("  ScaleUsed = " + result.ScaleUsed.ToString("F6"), "ObjectTransformOverrule");
                Log.Info("  Rotation = " + result.Rotation.ToString("F6") + " (" + (result.Rotation * 180.0 / Math.PI).ToString("F2") + " degrees)", "ObjectTransformOverrule");
                Log.Info("  Translation = (" + result.Translation.X.ToString("F6") + ", " + result.Translation.Y.ToString("F6") + ")", "ObjectTransformOverrule");
                Log.Info("  TranslationUser = (" + result.TranslationUser.X.ToString("F6") + ", " + result.TranslationUser.Y.ToString("F6") + ")", "ObjectTransformOverrule");

                int includedCount = result.TransformedPoints?.Count(p => p.Status == PointStatus.Included || p.Status == PointStatus.Forced) ?? 0;
                int totalCount = result.TransformedPoints?.Count ?? 0;
                Log.Info("  Points: " + includedCount + " included, " + totalCount + " total", "ObjectTransformOverrule");
                Log.Info("DEBUG: Mean Residual = " + result.Mean.ToString("F4") + ", Std Dev = " + result.StdDev.ToString("F4") + ", Max Residual = " + result.MaxResidual.ToString("F4"), "ObjectTransformOverrule");

                Log.Info("DEBUG: Transformation Match Analysis:", "ObjectTransformOverrule");
            }

            // The check comes after the logging block, which is skipped entirely when there is no
            // result.
            if (result == null)
            {
                throw new InvalidOperationException("No transformation available. Run Procrustes analysis first.");
            }

            // Grabbing editor again for this method
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;

            if (ed == null)
            {
                throw new InvalidOperationException("No active editor available.");
            }

            // Only "Dynamic" changes drawing objects. "Blocks" and "XRefs" only print a message,
            // and any other string throws.
            switch (targetType)
            {
                case "Dynamic":
                    TransformObjectsDynamic(result, testToReference, ed);
                    break;
                case "Blocks":
                    ed.WriteMessage("\nBlock transformation not yet implemented.\n");
                    break;
                case "XRefs":
                    ed.WriteMessage("\nXRef transformation not yet implemented.\n");
                    break;
                default:
                    throw new ArgumentException("Unknown target type: " + targetType);
            }
        }

        private void TransformObjectsDynamic(ProcrustesResult result, bool testToReference, Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            var selRes = ed.GetSelection();
            if (selRes.Status != PromptStatus.OK) return;

            // Writes to the database need the document lock when they are not made from inside a
            // command context, such as from a dialog.
            using (DocumentLock docLock = doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        Matrix3d transformMatrix = GetTransformMatrix(result, testToReference);
                        foreach (ObjectId id in selRes.Value.GetObjectIds())
                        {
                            // Objects that are not entities are skipped but still counted in the
                            // success message.
                            Entity ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            if (ent != null)
                            {
                                ent.TransformBy(transformMatrix);
                            }
                        }
                        tr.Commit();
                        ed.WriteMessage("\nTransformed " + selRes.Value.Count + " objects successfully.\n");
                        Log.Info("Transformed " + selRes.Value.Count + " objects successfully.", "Procrustes");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Dynamic transformation failed: " + ex.Message, "Procrustes");
                        // The transaction is disposed without Commit, so no selected object keeps
                        // a partial transform.
                        throw new InvalidOperationException("Dynamic transformation failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the matrix that is applied to drawing objects. It uses ScaleUsed rather than
        /// Scale, so the value applied is whatever the analysis settled on for the scale term, not
        /// the raw fitted scale.
        /// </summary>
        private Matrix3d GetTransformMatrix(ProcrustesResult result, bool testToReference)
        {
            var scale = result.ScaleUsed;
            var rotation = result.Rotation;
            var translation = result.Translation;

            // The reference-to-test direction flips the fit: the scale becomes its reciprocal and
            // the rotation is negated. The translation is then rebuilt from the forward
            // translation using the new cosine, sine and scale.
            if (!testToReference)
            {
                scale = 1.0 / scale;
                rotation = -rotation;

                // The cosine and sine here are taken after the rotation was negated. cos(-θ)
                // equals cos θ, but sin(-θ) equals -sin θ, so the signs in the next two lines
                // depend on that order.
                var cos = Math.Cos(rotation);
                var sin = Math.Sin(rotation);
                var x = -translation.X * cos * scale + translation.Y * sin * scale;
                var y = -translation.X * sin * scale - translation.Y * cos * scale;
                translation = new Vector2d(x, y);
            }


            Matrix3d transformMatrix = Matrix3d.Identity;
            // Matrix3d products apply the rightmost factor first. A point is therefore scaled
            // about the origin, then rotated about the Z axis through the origin, then displaced.
            // Reordering the factors changes the result unless scale is 1 and rotation is 0.
            transformMatrix = Matrix3d.Displacement(new Vector3d(translation.X, translation.Y, 0)) *
                              Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin) *
                              Matrix3d.Scaling(scale, Point3d.Origin);

            return transformMatrix;
        }

        /// <summary>
        /// Adjusts the residual filter threshold
        /// </summary>
        private void AdjustThresholdWorkflow()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptDoubleOptions pdo = new PromptDoubleOptions("\nEnter new threshold (current: " + filterOptions.Threshold.ToString("F") + ")");
            pdo.DefaultValue = filterOptions.Threshold;
            pdo.UseDefaultValue = true;
            // The threshold must be strictly positive. Pressing Enter keeps the current value.
            pdo.AllowZero = false;
            pdo.AllowNegative = false;

            PromptDoubleResult pdr = ed.GetDouble(pdo);

            if (pdr.Status == PromptStatus.OK)
            {
                filterOptions.Threshold = pdr.Value;
                ed.WriteMessage("\nThreshold set to " + filterOptions.Threshold.ToString("F"));
            }
        }

        /// <summary>
        /// Sets the residual filter threshold directly (used by UI)
        /// </summary>
        /// <param name="threshold">The new threshold value</param>
        public void SetFilterThreshold(double threshold)
        {
            try
            {
                // Update both controller's filter options AND the procAnalysis object's filter options
                filterOptions.Threshold = threshold;

                Log.Info("SetFilterThreshold called with threshold: " + threshold, "User");
                // Keeps procAnalysis in step for callers that run it directly.
                // RunIterativeAnalysis copies the controller's options over these anyway.
                if (procAnalysis != null && procAnalysis.FilterOptions != null)
                {
                    procAnalysis.FilterOptions.Threshold = threshold;
                    Log.Info("Updated procAnalysis.FilterOptions with new threshold", "User");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in SetFilterThreshold: " + ex.Message, "User");
                throw;
            }
        }

        /// <summary>
        /// Sets the residual filter method (used by UI)
        /// </summary>
        /// <param name="filterMethod">The new filter method</param>
        public void SetFilterMethod(ResidualFilter.FilterType filterMethod)
        {
            try
            {
                // Update both controller's filter options AND the procAnalysis object's filter options
                filterOptions.FilterMethod = filterMethod;

                Log.Info("SetFilterMethod called with method: " + filterMethod, "User");
                if (procAnalysis != null && procAnalysis.FilterOptions != null)
                {
                    procAnalysis.FilterOptions.FilterMethod = filterMethod;
                    Log.Info("Updated procAnalysis.FilterOptions with new method", "User");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in SetFilterMethod: " + ex.Message, "User");
                throw;
            }
        }

        /// <summary>
        /// Returns current ResidualFilter options
        /// </summary>
        public ResidualFilter.FilterOptions GetFilterOptions()
        {
            // Returns a copy, so a caller changing the returned options does not change the
            // controller's options.
            return new ResidualFilter.FilterOptions
            {
                FilterMethod = filterOptions.FilterMethod,
                Threshold = filterOptions.Threshold,
                MinRequiredPoints = filterOptions.MinRequiredPoints,
                PreserveForced = filterOptions.PreserveForced
            };
        }

        /// <summary>
        /// Sets whether scale is included in the analysis
        /// </summary>
        /// <param name="includeScale">Whether to include scale</param>
        public void SetIncludeScale(bool includeScale)
        {
            this.procAnalysis.IncludeScale = includeScale;
            Log.Info("SetIncludeScale called with value: " + includeScale, "User");

        }

        /// <summary>
        /// Clears the actual result state variables that store analysis information
        /// </summary>
        public void ClearAnalysisState()
        {
            try
            {
                Log.Info("Clearing analysis state variables", "ClearAnalysisState");

                // Clear point lists
                _corelRefPoints?.Clear();
                // The lists are cleared in place. Anyone still holding these list objects, such as
                // earlier event subscribers, sees them empty.
                _corelTestPoints?.Clear();

                // Initialize to empty lists if null
                if (_corelRefPoints == null) _corelRefPoints = new List<PointData>();
                if (_corelTestPoints == null) _corelTestPoints = new List<PointData>();

                // Clear analysis results
                iterationResults?.Clear();
                if (iterationResults == null) iterationResults = new List<ProcrustesResult>();

                // Reset filter options to default
                filterOptions = new ResidualFilter.FilterOptions
                {
                    FilterMethod = ResidualFilter.FilterType.MAD,
                    Threshold = 1.0,
                    MinRequiredPoints = 3,
                    PreserveForced = true
                };

                Log.Info("Analysis state variables cleared successfully", "ClearAnalysisState");
            }
            catch (Exception ex)
            {
                Log.Error("Error cleaning up state variables: " + ex.Message, "ClearAnalysisState");
                throw;
            }
        }

        /// <summary>
        /// Sets the correlated reference points selected by the user
        /// </summary>
        public void SetCorelRefPoints(List<PointData> points)
        {
            // A null argument becomes an empty list, so later counts do not see null from this
            // setter.
            _corelRefPoints = points ?? new List<PointData>();
        }

        /// <summary>
        /// Sets the correlated test points selected by the user
        /// </summary>
        public void SetCorelTestPoints(List<PointData> points)
        {
            _corelTestPoints = points ?? new List<PointData>();
            // Copies keep the Ids as given; the tool window renumbers the points afterwards and maps
            // the new Ids back to these through AddIdMapping.
            _origTestPoints = _corelTestPoints.Select(p => new PointData(p)).ToList();
        }

        public void ValidateTransformationWithTestData()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            try
            {
                // Create test data with a known transformation
                var refPoints = new List<PointData>
                {
                    new PointData(1, new Point2d(0, 0)) { Status = PointStatus.Included },
                    new PointData(2, new Point2d(2, 0)) { Status = PointStatus.Included },
                    new PointData(3, new Point2d(0, 2)) { Status = PointStatus.Included }
                };

                // Apply a known transformation: Scale 1.1, Rotation 15° (0.2618 rad), Translation (1,1)
                double testScale = 1.1;
                double testRotation = 15.0 * Math.PI / 180.0; // 15 degrees in radians
                Vector2d testTranslation = new Vector2d(1.0, 1.0);

                var testPoints = new List<PointData>();

                foreach (var point in refPoints)
                {
                    // Apply scale, rotation, and translation
                    double cos = Math.Cos(testRotation);
                    double sin = Math.Sin(testRotation);

                    // Test point = scale × rotation × reference + translation. For reference (2,
                    // 0) with cos 15° ≈ 0.9659 and sin 15° ≈ 0.2588, this gives x ≈ 1.1 × 1.9319 +
                    // 1 ≈ 3.1250 and y ≈ 1.1 × 0.5176 + 1 ≈ 1.5694.
                    double newX = (testScale * (cos * point.Coordinates.X - sin * point.Coordinates.Y)) + testTranslation.X;
                    double newY = (testScale * (sin * point.Coordinates.X + cos * point.Coordinates.Y)) + testTranslation.Y;

                    testPoints.Add(new PointData(point.Id, new Point2d(newX, newY)) { Status = PointStatus.Included });
                }

                // Run analysis and get the result: the fit maps its second set onto its first, so
                // the reference points go second to give the parameters applied above
                ProcrustesResult? result = procAnalysis.PerformAnalysis(testPoints, refPoints);

                if (result != null)
                {
                    ed.WriteMessage("\n\nTransformation Validation Test:");
                    ed.WriteMessage("\n  Expected Scale: " + testScale.ToString("F4") + ", Rotation: " + (testRotation * 180 / Math.PI).ToString("F") + "°, Translation: (" + testTranslation.X.ToString("F3") + ", " + testTranslation.Y.ToString("F3") + ")");
                    // This compares Scale, not ScaleUsed, with the scale used to build the data.
                    ed.WriteMessage("\n  Actual Scale: " + result.Scale.ToString("F4") + ", Rotation: " + (result.Rotation * 180 / Math.PI).ToString("F") + "°, Translation: (" + result.Translation.X.ToString("F3") + ", " + result.Translation.Y.ToString("F3") + ")");

                    // Check if values are close to expected
                    double scaleDiff = Math.Abs(result.Scale - testScale);
                    // The rotation difference is a plain subtraction converted to degrees, with no
                    // wrapping. Angles that differ by a full turn show about 360.
                    double rotationDiff = Math.Abs(result.Rotation - testRotation) * 180 / Math.PI;
                    double translationDiff = Math.Sqrt(Math.Pow(result.Translation.X - testTranslation.X, 2) +
                                                     Math.Pow(result.Translation.Y - testTranslation.Y, 2));

                    ed.WriteMessage("\n  Difference: Scale: " + scaleDiff.ToString("F6") + ", Rotation: " + rotationDiff.ToString("F2") + "°, Translation: " + translationDiff.ToString("F4"));
                    ed.WriteMessage("\n  (Small differences are expected due to noise and convergence limits)");
                }
                else
                {
                    ed.WriteMessage("\nValidation test failed - no results from analysis.");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nValidation test error: " + ex.Message);
                Log.Error("Validation error: " + ex.Message, "Debug");
            }
        }

        /// <summary>
        /// Command to run the transformation validation test
        /// </summary>
        [CommandMethod("PROCVALIDATE")]
        public static void ValidateTransformCommand()
        {
            try
            {
                Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage("\nStarting transformation validation test...\n");

                // A new controller is used, so the check runs apart from any PROC session.
                ProcController controller = new ProcController();
                controller.ValidateTransformationWithTestData();

                ed.WriteMessage("\nValidation test completed.\n");
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage("\nError during validation test: " + ex.Message);
                Log.Error("Error in validation test: " + ex.Message, "TRANSFORM_VALIDATE");
            }
        }

        private bool IsPointStatusIncludedOrForced(PointData p)
        {
            // If no mapping has this original Id as its value, FirstOrDefault returns the default
            // pair, whose Key is 0. The lookup below then only matches a test point with Id 0. If
            // several current Ids map to the same original Id, only the first pair found is used.
            int mappedCurrentId = GetIdMapping().FirstOrDefault(kvp => kvp.Value == p.Id).Key;
            PointData tp = _corelTestPoints.FirstOrDefault(candidate => candidate.Id == mappedCurrentId);
            // Included counts together with Forced. This is the same test
            // used for included counts elsewhere in this class.
            return (tp != null && (tp.Status == PointStatus.Included || tp.Status == PointStatus.Forced));
        }

    }
}
