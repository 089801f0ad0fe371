using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;


using Microsoft.Win32;

using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Proc;
using Proc_Data;

using AcadApp = Autodesk.AutoCAD.ApplicationServices;

using Application = System.Windows.Application;
using Exception = System.Exception;
using System.Reflection.Metadata;
using static PointPairing.PointCorrelationCoordinator;
using PointPairing;
using System.Diagnostics;
using System.Linq;

namespace ProcUI
{
    /// <summary>
    /// Interaction logic for ProcMainControl.xaml
    /// </summary>
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// Handler for the Clear Rejections button click
        /// </summary>
        private void btnClearRejections_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_correlationResult == null)
                {
                    return;
                }

                // Count currently rejected points
                int rejectedCount = _correlationResult.ReferencePoints.Zip(_correlationResult.TestPoints, (r, t) => r.Status == PointStatus.Removed || t.Status == PointStatus.Removed).Count(x => x);

                if (rejectedCount == 0)
                {
                    MessageBox.Show("No rejected points to reinstate.",
                                  "Information",
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Information);
                    return;
                }

                // Ask for confirmation
                MessageBoxResult result = MessageBox.Show(
                    $"This will reinstate {rejectedCount} rejected point pairs and re-run the correlation algorithm. Continue?",
                    "Confirm Clear Rejections",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Reset all rejected points
                    foreach (var point in _correlationResult.ReferencePoints.Where(p => p.Status == PointStatus.Removed))
                    {
                        point.Status = PointStatus.Included;
                    }

                    // Test points are reset separately so that a pair whose test point alone was
                    // Removed is also reinstated.
                    foreach (var point in _correlationResult.TestPoints.Where(p => p.Status == PointStatus.Removed))
                    {
                        point.Status = PointStatus.Included;
                    }

                    Log.Info($"Clearing {rejectedCount} rejected points by user request", "ProcMainControl");

                    PopulateCorelRefPoints();

                    // Update residuals with newly added points
                    RefreshPointData();

                    // Show the updated point count
                    UpdateStatus($"Correlation reloaded with point pairs: {_correlationResult.ReferencePoints.Count}");

                    // Refresh the point display
                    RefreshPointData();

                    // Reset the iteration count to indicate this is a fresh start
                    ResetIterationCount();

                    // Update the UI button state
                    UpdateClearRejectionsButtonState();

                    // Show confirmation
                    MessageBox.Show($"Reinstated {rejectedCount} points and reloaded the correlation algorithm.",
                                  "Points Reinstated",
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported to the user and not rethrown, so a partial status reset
                // can stay in place.
                Log.Error($"Error clearing rejected points: {ex.Message}", "ProcMainControl");
                MessageBox.Show($"Error clearing rejected points: {ex.Message}",
                               "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Updates the state of the Clear Rejections button based on rejected points
        /// </summary>
        private void UpdateClearRejectionsButtonState()
        {
            try
            {
                // Check if the button exists
                if (btnClearRejections == null || _correlationResult == null)
                {
                    if (btnClearRejections != null)
                        btnClearRejections.IsEnabled = false;
                    return;
                }

                // Count rejected points
                int rejectedCount = _correlationResult.ReferencePoints.Zip(_correlationResult.TestPoints, (r, t) => r.Status == PointStatus.Removed || t.Status == PointStatus.Removed).Count(x => x);

                // Enable/disable based on whether there are rejected points
                btnClearRejections.IsEnabled = rejectedCount > 0;

                // Update tooltip with rejection count
                if (rejectedCount > 0)
                {
                    btnClearRejections.ToolTip = $"Reinstate {rejectedCount} rejected point pairs and refresh the algorithm";
                }
                else
                {
                    btnClearRejections.ToolTip = "No rejected points to reinstate";
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error updating clear rejections button: {ex.Message}", "ProcMainControl");
            }
        }

        private bool PopulateCorelRefPoints()
        {
            try
            {
                Log.Info("=== POPULATING CORRELATION POINTS ===", "ProcMainControl");
                UpdateClearRejectionsButtonState();

                // Clear any existing data in the processor
                _procController.SetCorelRefPoints(new List<PointData>());
                _procController.SetCorelTestPoints(new List<PointData>());
                _procController.ClearIdMapping();

                // Check that we have valid correlation results
                if (_correlationResult == null ||
                    _correlationResult.ReferencePoints == null ||
                    _correlationResult.TestPoints == null)
                {
                    Log.Warning("Cannot populate points - no valid correlation results available", "ProcMainControl");
                    return false;
                }

                // Check that we have valid point lists
                if (_referencePoints == null || _testPoints == null ||
                    _referencePoints.Count == 0 || _testPoints.Count == 0)
                {
                    Log.Warning("Cannot populate points - no valid point dictionaries available", "ProcMainControl");
                    return false;
                }

                // Create lists to hold the original points with their original coordinates
                var originalRefPoints = new List<PointData>();
                var originalTestPoints = new List<PointData>();

                // Track point counts
                int successCount = 0;
                int errorCount = 0;

                // Iterate through matched points to extract the original points with original coordinates
                for (int i = 0; i < _correlationResult.ReferencePoints.Count; i++)
                {
                    var corrRef = _correlationResult.ReferencePoints[i];
                    var corrTest = _correlationResult.TestPoints[i];

                    // Skip points that have been removed from analysis
                    if (corrRef.Status == PointStatus.Removed || corrTest.Status == PointStatus.Removed)
                    {
                        Log.Debug($"Skipping removed point pair: RefId={corrRef.Id}, TestId={corrTest.Id}", "ProcMainControl");
                        continue;
                    }

                    // Find the corresponding original points
                    var origRef = _referencePoints.FirstOrDefault(p => p.Id == corrRef.Id);
                    var origTest = _testPoints.FirstOrDefault(p => p.Id == corrTest.Id);

                    if (origRef != null && origTest != null)
                    {
                        // Add them to our tracking lists with ORIGINAL coordinates
                        originalRefPoints.Add(new PointData(corrRef.Id, origRef.Coordinates));
                        // New PointData objects carry the correlation IDs but the untransformed
                        // original coordinates. Later renumbering therefore never touches the
                        // source lists.
                        originalTestPoints.Add(new PointData(corrTest.Id, origTest.Coordinates));
                        // Pairs are kept in lock-step, so index i in the reference list and index
                        // i in the test list always describe the same matched pair.
                        // ApplyNumberingOption depends on this.
                        successCount++;
                    }
                    else
                    {
                        Log.Warning($"Could not find original data for points: RefId={corrRef.Id}, TestId={corrTest.Id}", "ProcMainControl");
                        errorCount++;
                    }
                }

                if (errorCount > 0)
                {
                    Log.Warning($"Couldn't find original data for {errorCount} point pairs", "ProcMainControl");

                    // If all points failed, return immediately
                    if (originalRefPoints.Count == 0)
                    {
                        Log.Error("Failed to populate any point pairs - aborting operation", "ProcMainControl");

                        // Notify user
                        MessageBox.Show(
                            "Failed to populate points. Could not find original data for any points.",
                            "Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        return false;
                    }
                }

                // Now set the correlation points in the processor with ORIGINAL coordinates
                _procController.SetCorelRefPoints(originalRefPoints);
                _procController.SetCorelTestPoints(originalTestPoints);

                // Apply numbering option to start with updated point IDs
                ApplyNumberingOption();

                // Count points by status
                int finalIncluded = _procController.GetCorelTestPoints().Count(p => p.Status == PointStatus.Included);
                int finalRejected = _procController.GetCorelTestPoints().Count(p => p.Status == PointStatus.Rejected);
                int finalDiscard = _procController.GetCorelTestPoints().Count(p => p.Status == PointStatus.Discard);

                Log.Info($"Populated ProcController with {_procController.GetCorelRefPoints().Count} points using ORIGINAL coordinates (success: {successCount}, errors: {errorCount})", "ProcMainControl");
                Log.Info($"Points by status: Included={finalIncluded}, Rejected={finalRejected}, Discard={finalDiscard}", "ProcMainControl");

                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Error populating correlation points: {ex.Message}", "ProcMainControl");
                return false;
            }
        }


        /// <summary>
        /// Apply the selected numbering option to the point IDs
        /// </summary>
        private void ApplyNumberingOption()
        {
            Log.Info("ApplyNumberingOption: Preserving original point IDs", "ProcMainControl");

            // Clear any existing mappings
            _procController.ClearIdMapping();

            // Register all original point IDs as mappings from themselves for consistency
            // GetCorelTestPoints is used here because we need to get points Index as Holders of ID
            for (int i = 0; i < _procController.GetCorelTestPoints().Count; i++)
            {
                int originalId = _procController.GetCorelTestPoints()[i].Id;
                _procController.AddIdMapping(originalId, originalId);
            }

            // Get selected numbering option
            int selectedIndex = cboNumberingOption.SelectedIndex;

            // If no selection or not initialized yet, use the model's default
            if (selectedIndex < 0)
            {
                // Get the default numbering option from the model registry
                PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();
                string defaultOption = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<string>("NumberingOption");

                // Convert the option name to an index
                selectedIndex = defaultOption switch
                {
                    "FromOne" => 1,
                    "Custom" => 2,
                    _ => 0 // Default to Preserve
                };

                Log.Info($"Using model default numbering option: {defaultOption} (index {selectedIndex})", "ProcMainControl");
            }
            else
            {
                Log.Info($"Using UI selected numbering option: {selectedIndex}", "ProcMainControl");
            }

            // Handle different numbering options
            switch (selectedIndex)
            {
                // Despite its label, this option discards the original IDs and numbers pairs 1, 2,
                // 3… by position. The original test ID survives only through the ID mapping.
                case 0: // Preserve - Sequentially number all points starting from 1
                    // Both lists were filled in parallel by PopulateCorelRefPoints, so they have
                    // the same length. Iterating over the reference count is therefore also safe
                    // for indexing the test list.
                    for (int i = 0; i < _procController.GetCorelRefPoints().Count; i++)
                    {
                        // The original ID is read before either list is overwritten below. The
                        // mapping then records newId to original; for example, a test point with
                        // ID 57 at index 0 is mapped as 1 → 57.
                        int originalId = _procController.GetCorelTestPoints()[i].Id;
                        int newId = i + 1;

                        // Update the IDs in the points
                        _procController.GetCorelRefPoints()[i].Id = newId;
                        _procController.GetCorelTestPoints()[i].Id = newId;

                        // Map from new ID to original ID
                        _procController.AddIdMapping(newId, originalId);
                    }
                    Log.Info("Applied Preserve numbering option", "ProcMainControl");
                    break;

                // Reference IDs are left untouched here. Each test point takes its partner's
                // reference ID, so the mapping key is the reference ID and the value is the
                // original test ID.
                case 1: // FromOne - Give the test points the IDs of their reference points
                    for (int i = 0; i < _procController.GetCorelRefPoints().Count; i++)
                    {
                        int originalId = _procController.GetCorelTestPoints()[i].Id;
                        int newId = _procController.GetCorelRefPoints()[i].Id;

                        // Update the ID in the test point to match the reference point
                        _procController.GetCorelTestPoints()[i].Id = newId;

                        // Map from new ID to original ID
                        _procController.AddIdMapping(newId, originalId);
                    }
                    Log.Info("Applied FromOne numbering option", "ProcMainControl");
                    break;

                case 2: // Custom - Start from a custom number
                    // Default to 1 if parsing fails
                    int startNumber = 1;

                    // Try to parse the custom start number
                    if (int.TryParse(txtCustomStartNumber.Text, out int customStart))
                    {
                        startNumber = customStart;
                    }

                    for (int i = 0; i < _procController.GetCorelRefPoints().Count; i++)
                    {
                        int originalId = _procController.GetCorelTestPoints()[i].Id;
                        // Example: a start of 100 with three pairs gives IDs 100, 101 and 102. A
                        // start near int.MaxValue wraps to negative values in the default
                        // unchecked context.
                        int newId = startNumber + i;

                        // Update the IDs in the points
                        _procController.GetCorelRefPoints()[i].Id = newId;
                        _procController.GetCorelTestPoints()[i].Id = newId;

                        // Map from new ID to original ID
                        _procController.AddIdMapping(newId, originalId);
                    }
                    Log.Info($"Applied Custom numbering option starting at {startNumber}", "ProcMainControl");
                    break;
            }
        }

        private void btnApplyTransform_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Apply Transform button clicked", "ProcMainControl");

            try
            {
                // Save the current settings before applying
                if (!ApplyCorrelationSettings())
                    return;

                // 1. Get the acquired result from processor
                var iterationResults = _procController.GetIterationResults();
                // The integrated-cohort flag chooses which residual builder runs. Exactly one of
                // the two builders runs on each click.
                bool canIntegrateWithCohort = IsRunWithIntegratedCohort();

                // Clear the information TextBoxes once we have results
                txtCurrentResiduals.Clear();
                txtCurrentTransform.Clear();

                // Check if we're working with integrated cohort data and should show applicable candidates
                if (!canIntegrateWithCohort)
                {
                    // Standard case - build residuals with applicable candidates 
                    BuildResidualsWithApplicableCandidates();
                }
                else
                {
                    // Integrated cohort case - build residuals with applicable candidates of the sub-cohort
                    BuildResidualsWithApplicableCandidatesSubCohort();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Unexpected error applying transform: {ex.Message}", "ProcMainControl");
                // Any failure while building residuals is reported as fatal through the error
                // console, not through a message box.
                WriteToErrorConsoleLine(ex, "Error processing transformation", isFatal: true);
            }
        }
    }
}
