/*
 * Takes extracted point sets into the active Civil 3D drawing and drives a benchmark-building
 * step. A push first gets a tolerance from the set type and a text box, and warns about points
 * already standing within that tolerance. It then asks for a nonzero point group ID and only then
 * creates the points under a document lock, retrying once. Cancelling at either prompt ends the
 * push with no changes. The benchmark path asks for confirmation, clears cached model options,
 * reinitializes models and then updates the controller's filter settings; most failures are logged
 * and shown in message boxes instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using C3DUtil;
using System.Linq;
using PointPairing;
using PointPairing.PointCorrelationModels;
using Proc_Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ProcUI
{
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// Compares every proposed point with every COGO point in the drawing, so the work grows as
        /// proposed count times drawing point count, and a proposed point near two existing points
        /// yields two entries. The test is a square box on X and Y only, and elevation is ignored:
        /// with tolerance 0.05, a new point at (100.00, 200.00) matches an existing one at (100.04,
        /// 199.97) but not one at (100.06, 200.00).
        /// </summary>
        public static List<C3DUtil.Civil3DPointUtilities.ConflictingPoint> CheckForExistingPoints(List<PointData> points, double tolerance)
        {
            var conflictingPoints = new List<C3DUtil.Civil3DPointUtilities.ConflictingPoint>();

            try
            {
                var civilDoc = CivilApplication.ActiveDocument;
                // If no document is open, reading Database throws, and that exception lands in the
                // catch below.
                var autocadDocument = Application.DocumentManager.MdiActiveDocument.Database;
                
                // With no Civil document or no point collection there is nothing to compare, so an
                // empty list is returned before any transaction is opened.
                if (civilDoc?.CogoPoints == null)
                    return conflictingPoints;

                using (var tr = autocadDocument.TransactionManager.StartTransaction())
                {
                    // For each proposed point
                    foreach (var point in points)
                    {
                        // Check against each existing Civil 3D point in the drawing
                        foreach (ObjectId cogoPointId in civilDoc.CogoPoints)
                        {
                            // Objects that are not a CogoPoint are skipped by the type pattern.
                            if (tr.GetObject(cogoPointId, OpenMode.ForRead) is CogoPoint existingPoint)
                            {
                                var existingLocation = existingPoint.Location;

                                // Check if coordinates match within tolerance
                                if (Math.Abs(existingLocation.X - point.Coordinates.X) <= tolerance &&
                                    Math.Abs(existingLocation.Y - point.Coordinates.Y) <= tolerance)
                                {
                                    // The entry keeps the proposed point's coordinates, not the
                                    // existing point's, together with the existing point number
                                    // cast to int.
                                    conflictingPoints.Add(new C3DUtil.Civil3DPointUtilities.ConflictingPoint
                                    {
                                        NewPointCoordinates = point.Coordinates,
                                        ExistingPointNumber = (int)existingPoint.PointNumber
                                    });
                                }
                            }
                        }
                    }

                    // Committing a read-only transaction changes nothing in the drawing; it closes
                    // the transaction normally instead of letting disposal abort it.
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null list, is logged, and the conflicts
                // gathered up to that point are still returned.
                Log.Error($"Error checking for existing points: {ex.Message}", "Civil3D");
            }

            return conflictingPoints;
        }
        /// <summary>
        /// The parameter pointSetType selects the tolerance source. Only "EG" uses the reference tolerance
        /// box; every other value falls through to the test tolerance.
        /// </summary>
        private void PushPointsToCivil3D(List<PointData> points, string pointSetType)
        {
            try
            {
                // Ensure models are loaded
                PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();

                // Small delay
                System.Threading.Thread.Sleep(100);

                Log.Info($"Pushing {points.Count} {pointSetType} points to Civil 3D", "Civil3D");

                // Calculate tolerance based on point type
                var tolerance = EntityPointExtraction.GetToleranceForPointSet(
                    pointSetType == "EG" ? txtRefTolerance?.Text : txtTestTolerance?.Text,
                    pointSetType == "EG" ? "proc" : "t1");

                // Check for existing points
                var existingPoints = Civil3DPointUtilities.CheckForExistingPoints(points, tolerance);

                if (existingPoints.Count > 0)
                {
                    Log.Warning($"Found {existingPoints.Count} existing points at same location", "Civil3D");
                    // Each conflict becomes one line with the new point's coordinates to three
                    // decimals, for example "Point #12 at (100.000, 200.000)".
                    var existingList = string.Join("\n", existingPoints.Select(dp => $"Point #{dp.ExistingPointNumber} at ({dp.NewPointCoordinates.X:F3}, {dp.NewPointCoordinates.Y:F3})"));

                    var answer = MessageBox.Show(
                        $"The following point locations already have points assigned:\n\n{existingList}\n\nDo you want to continue creating duplicate points?",
                        "Duplicate Points Warning",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    // Only an explicit No stops the push; Yes goes on to create points even where
                    // points already exist.
                    if (answer == MessageBoxResult.No)
                    {
                        Log.Info("User cancelled due to existing points", "Civil3D");
                        return;
                    }
                }

                // Bring this window to foreground
                this.Focus();
                // Activate is skipped when the control has no parent window.
                Window.GetWindow(this)?.Activate();
                System.Threading.Thread.Sleep(100);

                // Get group ID
                var groupId = GetGroupIdFromUser(points.Count);
                // Zero doubles as the cancel signal, because GetGroupIdFromUser returns it for an
                // empty entry, for invalid input and for its own errors, so a group ID of zero can
                // never be used.
                if (groupId == 0)
                {
                    Log.Info("User cancelled group selection", "Civil3D");
                    return;
                }

                // Lock the document for modification
                var doc = Application.DocumentManager.MdiActiveDocument;

                // The drawing is written only under a document lock, and disposal releases the
                // lock even when creation fails.
                using (doc.LockDocument())
                {
                    try
                    {
                        // EG sets get the GROUND description and every other type gets FEATURE.
                        Civil3DPointUtilities.CreatePointsAndGroup(points, pointSetType == "EG" ? "GROUND" : "FEATURE", groupId);
                    }
                    catch (Exception ex2)
                    {
                        // There is one retry after a 500 ms pause. If that also fails, the user is
                        // told and the method returns normally, so the outer handler never sees
                        // this failure.
                        Log.Warning($"First attempt failed: {ex2.Message}. Retrying...", "Civil3D");
                        try
                        {
                            // Short delay and retry
                            System.Threading.Thread.Sleep(500);
                            Civil3DPointUtilities.CreatePointsAndGroup(points, pointSetType == "EG" ? "GROUND" : "FEATURE", groupId);
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Retry also failed: {ex.Message}", "Civil3D");
                            MessageBox.Show("Failed to create points. Please ensure a Civil 3D project is loaded and try again.", "Point Creation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex3)
            {
                // Errors outside the creation block, such as from the tolerance lookup or the
                // duplicate check, are logged and rethrown to the caller.
                Log.Error($"Fatal error in PushPointsToCivil3D: {ex3.Message}", "Civil3D");
                throw;
            }
        }

        /// <summary>
        /// createdCount is the number of points created, movedCount the number moved to a new group,
        /// and pointSetType the point set type. A nonzero movedCount switches to the warning form of the summary.
        /// </summary>
        private void ShowPointSummary(int createdCount, int movedCount, string pointSetType)
        {
            // Both branches name the set the same way, with EG shown as Existing Ground and
            // anything else as Proposed, and both echo the counts to the command line.
            if (movedCount == 0)
            {
                var setName = pointSetType == "EG" ? "Existing Ground" : "Proposed";
                var message = $"✔️ Success!\n\n{createdCount} {setName} points created";

                // Show a message box
                MessageBox.Show(message, "Job Complete", MessageBoxButton.OK, MessageBoxImage.Information);

                // Also write to command line
                var commandMessage = $"{createdCount} {setName} points created in Civil 3D";
                WriteCommandMessage(commandMessage);
            }
            else
            {
                var setName = pointSetType == "EG" ? "Existing Ground" : "Proposed";
                var message = $"⚠️ Attention!\n\n{createdCount} {setName} points created\n{movedCount} points moved to a new Group.";

                // Show a message box
                MessageBox.Show(message, "Job Complete With Warnings", MessageBoxButton.OK, MessageBoxImage.Warning);

                // Also write to command line
                var commandMessage = $"{createdCount} {setName} points created, {movedCount} points moved to new Group";
                WriteCommandMessage(commandMessage);
            }
        }
        /// <summary>
        /// An exception thrown while reading ActiveDocument is treated like a null document: it is
        /// logged at info level and the method returns false.
        /// </summary>
        private bool HasActiveProject()
        {
            try
            {
                var doc = CivilApplication.ActiveDocument;
                return doc != null;
            }
            catch (Exception ex)
            {
                Log.Info("CivilApplication.ActiveDocument not available: " + ex.Message, "Civil3D");
                return false;
            }
        }
        
        /// <summary>
        /// Returns either a positive group ID or 0, and callers treat 0 as a cancel.
        /// </summary>
        private uint GetGroupIdFromUser(int pointCount)
        {
            try
            {
                var title = "Full project metadata has not been captured!";
                var prompt = $"Creating {pointCount} points.\n\nPlease enter a Point Group ID number:";
                var defaultResponse = "";

                // The VisualBasic InputBox returns an empty string when cancelled, so a cancel and
                // an OK with an empty field are handled alike.
                var input = Microsoft.VisualBasic.Interaction.InputBox(prompt, title, defaultResponse);

                if (string.IsNullOrEmpty(input))
                {
                    Log.Info("User cancelled Group ID entry", "Civil3D");
                    return 0;
                }

                // uint.TryParse rejects negative numbers, decimals, text and values above
                // uint.MaxValue, so inputs such as "-5", "3.5" or "0" all reach the warning below.
                if (uint.TryParse(input, out var groupId) && groupId != 0)
                {
                    Log.Info($"User entered Group ID: {groupId}", "Civil3D");
                    return groupId;
                }
                else
                {
                    MessageBox.Show("Please enter a positive number for the Group ID.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to get Group ID from user: " + ex.Message, "Civil3D");
                return 0;
            }
        }


        /// <summary>
        /// Cached options are cleared before the models are initialized, and the filter threshold
        /// is read from the registry only after both steps have run.
        /// </summary>
        private void CreateAndSaveBenchmark()
        {
            try
            {
                Log.Info("User initiated model training", "CmdCreateTestPointModel");

                // Clear the cached options
                ModelRegistry.LastUsedOptions = null;

                // Ensure models are loaded
                ModelInitializer.EnsureInitialized();

                UpdateMeasurementOptions();
                UpdateFixedPointStatus();

                // Update filter settings
                _procController.SetFilterMethod(Proc.ResidualFilter.FilterType.MAD);
                // The filter type is set to MAD here, with the threshold taken from the
                // AdvancedRefinementThreshold option.
                _procController.SetFilterThreshold(ModelRegistry.GetOption<double>("AdvancedRefinementThreshold"));

                Log.Info("Advanced model loaded successfully", "CmdCreateTestPointModel");
                MessageBox.Show("✔️ Advanced model loaded successfully!\n\nMetadata and benchmark have been saved.", "Job Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure in the steps above is shown with its message and not rethrown, so
                // the caller sees no error.
                Log.Error("Failed to build model: " + ex.Message, "CmdCreateTestPointModel");
                MessageBox.Show("Failed to build model: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only a Yes answer runs the build. CreateAndSaveBenchmark handles its own errors, so this
        /// handler mainly covers a failure of the confirmation dialog itself.
        /// </summary>
        private void ConfirmAndCreateBenchmark()
        {
            try
            {
                var confirmResult = MessageBox.Show("This will compare City and State topo against each other and process residuals.\n\nDo you want to proceed with benchmark creation?", "Create Benchmark", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (confirmResult == MessageBoxResult.Yes)
                {
                    CreateAndSaveBenchmark();
                }
                else
                {
                    Log.Info("User cancelled benchmark creation", "CmdCreateTestPointModel");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to create benchmark: " + ex.Message, "CmdCreateTestPointModel");
                MessageBox.Show("Benchmark creation failed: " + ex.Message, "Benchmark Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
