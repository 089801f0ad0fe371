/*
 * Lets the user change which correlation test points are used and keeps the results panel,
 * analysis button and threshold box in step with that state. Point statuses live on the PointData
 * objects that _procController returns, and the grid shows them. The toggle button resets statuses
 * and refreshes at once. UpdatePointStatus only marks the filter state as changed, so results are
 * recomputed later through the analysis button. UpdateResults and ClearPreviousStatus fill or wipe
 * the shared text boxes, and each method first checks ErrorHandler.ShouldSkipExecution and returns
 * at once when it says to skip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Proc;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using WpfPoint = System.Windows.Point;
using AcGeometry = Autodesk.AutoCAD.Geometry;
using Proc_Data;
using System.Windows.Media;
using static PointPairing.PointCorrelationCoordinator;
using PointPairing.PointCorrelationModels;

namespace ProcUI
{
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// Despite the name, this is a one-way reset: any selected point that is Removed or Forced
        /// becomes Included, and Included points are left as they are. Grid rows are matched to the
        /// controller's points by Id. The views are refreshed only when at least one status really
        /// changed. Errors end here in a message box instead of being rethrown.
        /// </summary>
        private void btnToggleStatus_Click(object sender, RoutedEventArgs e)
        {
            // When execution should be skipped, the click does nothing at all, not even logging.
            if (ErrorHandler.ShouldSkipExecution()) return;

            try
            {
                Log.Info("Toggle Status button clicked");

                // Get selected items from DataGrid
                var selectedItems = dgPoints.SelectedItems;
                Log.Info($"Selected items count: {selectedItems.Count}");

                // Track if any updates were made
                bool hasUpdates = false;

                // Get correlation test points with validation
                var points = _procController.GetCorelTestPoints();
                // A null list ends the handler with only a log entry, so the user sees no message
                // box in this case.
                if (points == null)
                {
                    Log.Error("Failed to get correlation test points - points list is null");
                    return;
                }

                // Update status for all selected items
                foreach (var item in selectedItems)
                {
                    try
                    {
                        // Grid rows are read through dynamic, so a row without an int "Id" throws
                        // here. That error is caught per item, and the rest of the selection is
                        // still processed.
                        int pointId = ((dynamic)item).Id;
                        Log.Info($"Processing point ID: {pointId}");

                        // Find returns the first point with this Id, so if two points share an Id
                        // only the first one is reset.
                        var point = points.Find(p => p.Id == pointId);
                        if (point != null)
                        {
                            Log.Info($"Found point {pointId} with current status: {point.Status}");

                            // Set Removed or Forced points back to Included
                            if (point.Status == PointStatus.Removed || point.Status == PointStatus.Forced)
                            {
                                // The controller's point is the source of truth; the grid row is
                                // written as well so it shows the new value before the refresh.
                                // That write is best-effort, and if it fails the model change
                                // still counts as an update.
                                point.Status = PointStatus.Included;
                                // Also update the DataGrid item's status
                                try
                                {
                                    ((dynamic)item).Status = PointStatus.Included;
                                }
                                catch { /* DataGrid item might be a different object type */ }

                                // A selection made up only of Included points leaves this false,
                                // so no refresh happens and the warning below is logged.
                                hasUpdates = true;
                                Log.Info($"Updated point {pointId} status to Included");
                            }
                        }
                        else
                        {
                            Log.Warning($"Point {pointId} not found in points list");
                        }
                    }
                    catch (Exception itemEx)
                    {
                        Log.Error($"Error updating point status: {itemEx.Message}");
                    }
                }

                Log.Info("Status update process completed");

                // Log the state of points before refresh
                int includedCount = 0, removedCount = 0, forcedCount = 0;
                // These counts are written to the log only and take no part in control flow.
                foreach (var point in points)
                {
                    if (point.Status == PointStatus.Included) includedCount++;
                    else if (point.Status == PointStatus.Removed) removedCount++;
                    else if (point.Status == PointStatus.Forced) forcedCount++;
                }
                Log.Info($"Point counts - Included: {includedCount}, Removed: {removedCount}, Forced: {forcedCount}");

                // If any updates were made, refresh the views
               if (hasUpdates)
                {
                    Log.Info("Refreshing views due to status updates");
                    // The point data is refreshed before the correlation results list is rebuilt.
                    RefreshPointData();
                    UpdateCorrelationResultsList();
                }
                else
                {
                    Log.Warning("No point statuses were updated");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error in Toggle Status button handler: {ex.Message}");
                Log.Error($"Stack trace: {ex.StackTrace}");
                // Because this is a top-level click handler, errors are reported to the user
                // instead of being rethrown as the other methods here do.
                System.Windows.MessageBox.Show(
                    $"Error toggling point status: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Chooses one of three display states. With no correlation, it clears the boxes. With an
        /// invalid correlation, it shows placeholder initial text. With a valid one, it only checks
        /// that the residual and transform boxes were already filled by other code, and sets the
        /// tooltip to match.
        /// </summary>
        private void UpdateResults()
        {
            if (ErrorHandler.ShouldSkipExecution()) return;

            try
            {
                Log.Info("Updating results display");

                // This path returns before RefreshPointData, so the point grid is left as it was
                // while the result boxes are cleared.
                if (_correlationResult == null)
                {
                    // Clear all results if no correlation exists
                    txtInitialResults.Clear();
                    txtCurrentResiduals.Clear();
                    txtCurrentTransform.Clear();
                    txtAccuracyMetrics.Text = string.Empty;
                    SetButtonTooltip("No correlation created yet");
                    return;
                }

                // Update correlation points info
                RefreshPointData();

                // iteration results from controller
                var iterationResults = _procController.GetIterationResults();

                // Check if correlation is valid
                bool isValid = CanStartAnalysis();

                if (!isValid)
                {
                    // Only show initial results when correlation is invalid
                    if (txtInitialResults.Text.Length == 0)
                    {
                        // The placeholder is written only into an empty box, so initial results
                        // that are already shown are not overwritten.
                        txtInitialResults.Text = @"Correlation is invalid. Only initial results are available.

You can:
 Keep buttons disabled until they provide a valid correlation 
Provide another option for threshold and filter.";
                    }
                    SetButtonTooltip("Cannot create selection box with current correlation. Only initial results available.");
                }
                else
                {
                    // Validate that results are actually updated
                    if (string.IsNullOrEmpty(txtCurrentResiduals.Text) ||
                        string.IsNullOrEmpty(txtCurrentTransform.Text))
                    {
                        // Either box being empty counts as incomplete; the analysis button is
                        // re-enabled so the user can run the analysis again.
                        SetButtonTooltip("Results incomplete. Please try analyzing again.");
                        btnStartAnalysis.IsEnabled = true; // Ensure button is enabled when there are issues
                    }
                    else
                    {
                        // Both boxes have text, so the tooltip is reset through the overload that
                        // takes no argument.
                        SetButtonTooltip();
                    }
                }

                Log.Info("Finished updating results display");
            }
            catch (Exception ex)
            {
                Log.Error($"Error updating results: {ex.Message}");
                // Rethrown after logging, so the caller decides how the error is shown.
                throw;
            }
        }

        /// <summary>
        /// Writes newStatus straight onto the given PointData objects, with Forced taking priority.
        /// Any point can be made Forced, and a Forced point can only go back to Included. For
        /// example, asking for Removed on a Forced point leaves it Forced and does not count as an
        /// update. When something changed, the filter state is marked changed and the grid is
        /// refreshed, but results are not recomputed here.
        /// </summary>
        private void UpdatePointStatus(PointStatus newStatus, List<PointData> selectedItems)
        {
            if (ErrorHandler.ShouldSkipExecution()) return;

            try
            {
                Log.Info($"Starting UpdatePointStatus with newStatus={newStatus}");

                bool hasUpdates = false;

                // Update model points first

                foreach (var point in selectedItems)
                {
                    // Skip if status is already set to newStatus
                    if (point.Status == newStatus) continue;

                    // Forced status handling - highest priority
                    if (newStatus == PointStatus.Forced)
                    {
                        // Included to Forced, or Removed to Forced, always applies, because Forced
                        // is checked first.
                        point.Status = PointStatus.Forced;
                        hasUpdates = true;
                    }
                    // Forced points can be reset to Included
                    else if (point.Status == PointStatus.Forced && newStatus == PointStatus.Included)
                    {
                        point.Status = PointStatus.Included;
                        hasUpdates = true;
                    }
                    // Regular status updates for non-Forced points
                    else if (point.Status != PointStatus.Forced)
                    {
                        // Reached only for points that are not Forced. A Forced point asked to
                        // become Removed falls through every branch unchanged.
                        point.Status = newStatus;
                        hasUpdates = true;
                    }
                }

                // Only the grid is refreshed here; recomputing the correlation waits for the
                // user's Apply Changes action.
                if (hasUpdates)
                {
                    // Mark filter state as changed - correlation remains valid
                    MarkFilterStateChanged(isChanged: true);

                    // Update results if needed
                    RefreshPointData();

                    // user needs to click "Apply Changes" button
                    Log.Info($"Filter state changed: {hasUpdates}");
                }
                else
                {
                    Log.Info("No updates were necessary");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error in UpdatePointStatus: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Reacts to a new filter choice. It enables the analysis button when CanStartAnalysis
        /// allows it and sets the threshold box tooltip for the chosen filter. When the check
        /// fails, the button's enabled state is left as it was.
        /// </summary>
        private void HandleFilterSelectionChanged(string filterName)
        {
            if (ErrorHandler.ShouldSkipExecution()) return;

            try
            {
                Log.Info($"Filter selection changed: {filterName}");

                // Store original filter state for comparison
                string previousFilter = cboFilterModel.Text;

                // Nothing happens unless the combo box holds a ComboBoxItem as its selection.
                if (cboFilterModel.SelectedItem is ComboBoxItem selectedItem)
                {
                    // Ensure it stays selected
                    selectedItem.IsSelected = true;
                    var points = _procController.GetIterationResults();

                    // Check if the selection box is valid
                    bool isValid = CanStartAnalysis();

                    if (isValid)
                    {
                        btnStartAnalysis.IsEnabled = true;

                        SetButtonTooltip($"Selection box valid. Using {filterName} filter for analysis.");
                    }

                    // Update tooltips based on filter selection
                    switch (filterName)
                    {
                        // Each filterName is matched exactly against these strings. Any other name
                        // leaves the threshold tooltip unchanged.
                        case "System.Windows.Controls.ComboBoxItem":
                            txtThreshold.ToolTip = "Analysis including all points";
                            break;
                        case "RESIDUAL":
                            txtThreshold.ToolTip = "Maximum residual distance in points ( current scale )";
                            break;
                        case "CORRELATION":
                            txtThreshold.ToolTip = "Minimum acceptable correlation coefficient";
                            break;
                    }

                    Log.Info($"Filter selection changed from {previousFilter} to {filterName}");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error in HandleFilterSelectionChanged: {ex.Message}");
                // After a failure the selection falls back to the first item, if there is one,
                // before the error is rethrown.
                if (cboFilterModel.Items.Count > 0)
                {
                    cboFilterModel.SelectedIndex = 0;  // Reset to default first item
                }
                throw;
            }
        }

        /// <summary>
        /// Wipes the grid, the result boxes, the status bar and the accuracy text, and restores the
        /// tab header to "Points". Each control is null-checked, so the method can run when any of
        /// them is absent. Tooltips and button states are not touched.
        /// </summary>
        private void ClearPreviousStatus()
        {
            if (ErrorHandler.ShouldSkipExecution()) return;
            try
            {
                Log.Info("Starting ClearPreviousStatus");

                // Clear the points DataGrid
                if (dgPoints != null)
                {
                    // Setting ItemsSource to null detaches the grid from its point collection
                    // instead of clearing that collection.
                    dgPoints.ItemsSource = null;
                }

                // Clear results
                if (txtInitialResults != null) txtInitialResults.Clear();
                if (txtCurrentResiduals != null) txtCurrentResiduals.Clear();
                if (txtCurrentTransform != null) txtCurrentTransform.Clear();
                if (txtStatusBar != null) txtStatusBar.Text = string.Empty;

                // Clear last pair if exists
                if (txtAccuracyMetrics != null) txtAccuracyMetrics.Text = string.Empty;

                // Reset the points tab header
                if (tabPointAnalysis != null)
                {
                    tabPointAnalysis.Header = "Points";
                }

                Log.Info("Completed ClearPreviousStatus");
            }
            catch (Exception ex)
            {
                Log.Error($"Error in ClearPreviousStatus: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Checks the threshold text and then hands it to the controller. Text that doesn't parse
        /// is replaced with the model's SignificanceLevel default, and the method returns without
        /// calling SetFilterThreshold. Numbers are clamped to 0–100 and shown with two decimals.
        /// For example, "150" becomes "100.00", "-3" becomes "0.00", and "12.5" becomes "12.50".
        /// </summary>
        private void TextBox_LostFocus(TextBox sender)
        {
            // The guard is inverted here, so the whole body runs only when execution is not
            // skipped.
            if (!ErrorHandler.ShouldSkipExecution())
            {
                try
                {
                    Log.Info("TextBox lost focus");

                    // Parse the value
                    if (!double.TryParse(sender.Text, out double value))
                    {
                        // Fall back to the default threshold of the current model
                        PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();
                        try
                        {
                            // An exception rethrown from this read is caught by the outer handler
                            // below. That handler tries the same read once more, without calling
                            // EnsureInitialized, and rethrows if it fails again.
                            double defaultValue = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<double>("SignificanceLevel");
                            sender.Text = defaultValue.ToString("F2");
                            Log.Info($"Invalid value replaced with default from current model: {defaultValue}");
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Failed to get default threshold: {ex.Message}");
                            throw; // Propagate error instead of using fallback
                        }
                        // Returning here means that a default written back into the box is not
                        // passed to the controller as the threshold.
                        return;
                    }

                    // Validate range (0-100)
                    if (value < 0)
                    {

                        sender.Text = "0.00";
                        value = 0;
                        Log.Warning("Value below minimum, set to 0");
                    }
                    else if (value > 100)
                    {
                        sender.Text = "100.00";
                        value = 100;
                        Log.Warning("Value above maximum, set to 100");
                    }

                    // Ensure proper decimal formatting
                    sender.Text = value.ToString("F2");

                    // Update filter threshold
                    _procController.SetFilterThreshold(value);
                    Log.Info($"Filter threshold updated to: {value:F2}");

                    // Enable analysis so the changed threshold can be applied
                    if (CanStartAnalysis())
                    {
                        btnStartAnalysis.IsEnabled = true;
                        SetButtonTooltip("Filter threshold changed. Click Apply Changes to update results.");
                    }

                    Log.Info($"Text updated to final value: {value:F2}");
                }
                catch (Exception ex)
                {
                    Log.Error($"Error in TextBox_LostFocus: {ex.Message}");
                    // Fall back to the default value of the current model
                    try
                    {
                        // If setting the threshold fails, the box is reset to the model default,
                        // but the controller keeps whatever threshold it had before.
                        double lastValid = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<double>("SignificanceLevel");
                        sender.Text = lastValid.ToString("F2");
                        Log.Info($"Invalid value replaced with default from current model: {lastValid}");
                    }
                    catch (Exception resetEx)
                    {
                        Log.Error($"Failed to get default threshold: {resetEx.Message}");
                        throw;
                    }
                }
            }
        }
    }
}
