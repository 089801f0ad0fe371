using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Proc;
using Proc_Data;
using System.Text;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace ProcUI
{
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// Updates iteration results display for ProcMainControl
        /// </summary>
        private void UpdateMainResults()
        {
            try
            {
                // The iteration list is the source for every display below; with no results
                // nothing is touched, so earlier text stays on screen.
                var iterationResults = _procController.GetIterationResults();
                if (iterationResults == null || !iterationResults.Any()) return;

                // The last entry is the current state; earlier entries only feed the iteration
                // history.
                var lastResult = iterationResults.Last();
                Log.Debug($"Updating iteration results with {iterationResults.Count} results", "UI");

                // Debug output
                foreach (var result in iterationResults)
                {
                    Log.Debug($"Iteration {result.IterationNumber}: Mean={result.Mean:F4}, " +
                        $"StdDev={result.StdDev:F4}, Max={result.MaxResidual:F4}, " +
                        $"Removed={result.RemovedPoints.Count}", "UI");
                }

                // Update iteration results display
                if (txtInitialResults != null)
                {
                    var sb = new StringBuilder();

                    // Get the maximum iterations setting
                    int maxIterations = 3; // Default
                    // Non-numeric, zero or negative input falls back to 3 instead of hiding all
                    // iterations or failing.
                    if (int.TryParse(txtIterations.Text, out int userSetting) && userSetting > 0)
                    {
                        maxIterations = userSetting;
                    }

                    // Display results up to the max iterations setting
                    Log.Info($"Displaying {Math.Min(iterationResults.Count, maxIterations)} iterations (user setting: {maxIterations})", "UI");
                    // RemovedPoints on each result is cumulative, so each line shows only the
                    // difference from the previous shown iteration. Example: {4} then {4, 9}
                    // prints "4" for the first and "9" for the second.
                    var previousRemovedPoints = new List<int>();
                    // Take limits the display only; iterations beyond the setting are still logged
                    // above and exported in full.
                    foreach (var result in iterationResults.Take(maxIterations))
                    {
                        Log.Info($"Adding iteration {result.IterationNumber} with {result.RemovedPoints.Count} removed points to display", "UI");
                        // Format threshold with 2 decimal places
                        string formattedThreshold = $" | {result.FilterThreshold:F2}";

                        // Find points removed in this iteration (compared to previous)
                        var removedPointsInThisIteration = new List<int>();
                        foreach (var pointId in result.RemovedPoints)
                        {
                            // Contains on a list is linear per lookup, which is acceptable for
                            // control-point counts.
                            if (!previousRemovedPoints.Contains(pointId))
                            {
                                removedPointsInThisIteration.Add(pointId);
                            }
                        }

                        // Format removed points as a comma-separated list
                        string removedPointsList = removedPointsInThisIteration.Count > 0
                            ? $" - {string.Join(", ", removedPointsInThisIteration)}"
                            : " - None";

                        sb.AppendLine($"Iteration {result.IterationNumber}: Mean={result.Mean:F4}, " +
                            $"StdDev={result.StdDev:F4}, Max={result.MaxResidual:F4}" +
                            $"{formattedThreshold}{removedPointsList}");

                        // Store current removed points for next iteration comparison
                        previousRemovedPoints = new List<int>(result.RemovedPoints);
                    }

                    txtInitialResults.Text = sb.ToString();
                }

                // Display current residuals
                if (txtCurrentResiduals != null)
                {
                    // Uses the last result overall, even when the history above is cut short by
                    // the iteration setting.
                    txtCurrentResiduals.Text = $"Current Residuals:\r\n" +
                        $"Mean: {lastResult.Mean:F4}\r\n" +
                        $"StdDev: {lastResult.StdDev:F4}\r\n" +
                        $"Max: {lastResult.MaxResidual:F4}";
                }

                // Update transform values display
                var transform = _procController.GetCurrentTransform();
                // A null transform means no fit exists yet; the statistics display and button
                // state below still run so they can reflect that.
                if (transform != null)
                {
                    Log.Info($"Transform calculated: Scale={transform.Scale:F8} (Used={transform.ScaleUsed:F8}), Rotation={transform.Rotation:F8}, " +
                        $"Translation=({transform.Translation.X:F8}, {transform.Translation.Y:F8})", "UI");
                }

                // Update statistics display
                UpdateTransformationResultForMethod(transform);

                // Initialize dgPoints if not already set
                if (dgPoints != null && dgPoints.ItemsSource == null)
                {
                    // The grid is bound only once; later updates rely on the existing binding
                    // instead of rebinding.
                    RefreshPointData();
                }

                // Update transform button state
                UpdateTransformButtonState();

                Log.Info("Results update completed successfully", "UI");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so a display failure does not interrupt the
                // calling workflow.
                Log.Error($"Error updating results: {ex.Message}", "UI");
            }
        }

        /// <summary>
        /// Opens a file dialog and exports iteration results to the selected file.
        /// </summary>
        private void ExportResults()
        {
            // Nothing is exported until at least one iteration exists.
            var existingResults = _procController.GetIterationResults();
            if (existingResults == null || !existingResults.Any()) return;

            // Create a save file dialog
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
                DefaultExt = "txt",
                Title = "Save Iteration Results"
            };

            // Show the dialog and check if user clicked OK
            if (saveFileDialog.ShowDialog() == true)
            {
                // Open the file for writing
                using (StreamWriter writer = new StreamWriter(saveFileDialog.FileName))
                {
                    // Write header
                    writer.WriteLine("ProcCALC Iteration Results");
                    // The file is overwritten if it already exists, since StreamWriter is opened
                    // without append.
                    writer.WriteLine("--------------------------");
                    writer.WriteLine();

                    // Export iteration results
                    var iterationResults = _procController.GetIterationResults();
                    // Unlike the panel, every iteration is written regardless of the iteration
                    // setting, and RemovedPoints is written cumulatively.
                    writer.WriteLine("Iteration Results:");
                    foreach (var result in iterationResults)
                    {
                        writer.WriteLine($"Iteration {result.IterationNumber}");
                        writer.WriteLine($"  Mean={result.Mean:F4}, StdDev={result.StdDev:F4}, Max={result.MaxResidual:F4}");
                        if (result.RemovedPoints.Count > 0)
                            writer.WriteLine($"  Removed Points: {string.Join(", ", result.RemovedPoints)}");
                        writer.WriteLine();
                    }

                    // Export final transform parameters
                    var finalResult = iterationResults.Last();
                    writer.WriteLine("Final Transformation Parameters:");
                    writer.WriteLine($"Scale: {finalResult.Scale:F8}");
                    writer.WriteLine($"Scale Used: {finalResult.ScaleUsed:F8}");
                    // Rotation is stored in radians; both forms are written. Example: 0.01745329
                    // rad is 1.00000000 degrees.
                    writer.WriteLine($"Rotation: {finalResult.Rotation * 180 / Math.PI:F8} degrees");
                    writer.WriteLine($"Rotation (radians): {finalResult.Rotation:F8}");
                    writer.WriteLine($"Translation X: {finalResult.Translation.X:F8}");
                    writer.WriteLine($"Translation Y: {finalResult.Translation.Y:F8}");
                    writer.WriteLine("Scale Used is the scale applied in the transformation.");
                    writer.WriteLine();

                    // Export point details
                    writer.WriteLine("Point Details:");
                    writer.WriteLine("PointID, Status, Residual");
                    // Point details come from the current point list, so statuses reflect user
                    // edits made after the last iteration.
                    var points = _procController.GetCorelTestPoints();
                    foreach (var point in points)
                    {
                        writer.WriteLine($"{point.Id}, {point.Status}, {point.Residual:F4}");
                    }
                }
            }
        }

        /// <summary>
        /// Helper method to enable/disable controls by updating their IsEnabled property only.
        /// This version does not modify any color or background.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            try
            {
                // Update IsEnabled state for all controls
                btnStartAnalysis.IsEnabled = enabled && CanStartAnalysis();
                // Only IsEnabled changes here; appearance is left to the controls' own styles.
                chkIncludeScale.IsEnabled = enabled;
                cboFilterModel.IsEnabled = enabled;
                txtThreshold.IsEnabled = enabled;

                // Update point editing button state
                bool canEditPoints = enabled && HasIterationResults();
                // Include, Remove and Force additionally need a grid selection; SelectedItems is
                // read on dgPoints, so dgPoints must exist before this runs.
                btnInclude.IsEnabled = canEditPoints && dgPoints.SelectedItems.Count > 0;
                btnRemove.IsEnabled = canEditPoints && dgPoints.SelectedItems.Count > 0;
                btnForce.IsEnabled = canEditPoints && dgPoints.SelectedItems.Count > 0;

                // Update view controls
                dgPoints.IsEnabled = canEditPoints;

                // Log the state change
                Log.Debug($"Controls IsEnabled state updated. Enabled: {enabled}", "SetControlsEnabled");
            }
            catch (Exception ex)
            {
                Log.Error($"Error setting controls enabled state: {ex.Message}", "SetControlsEnabled");
                // Rethrown after logging so the caller sees that the panel state may be partial.
                throw;
            }
        }

        /// <summary>
        /// Event handler for the transform button click.
        /// </summary>
        private void btnTransform_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Info("Transform button clicked, preparing dialog", "TransformDialog");

                // Get the transform direction from the radio button state
                bool reverse = rbTtoR.IsChecked ?? true;

                // Get the target layer from the combo box
                string targetLayer = ((ComboBoxItem)cboTransformTarget.SelectedItem).Content.ToString();

                // Show the transform dialog with the selected layer
                _procController.TransformObjects(reverse, targetLayer);
            }
            catch (Exception ex)
            {
                Log.Error($"Error showing transform dialog: {ex.Message}", "TransformDialog");
                MessageBox.Show("Error showing transform dialog: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Updates UI state for transform button based on transform availability
        /// </summary>
        private void UpdateTransformButtonState()
        {
            if (btnTransform != null)
            {
                // The button follows transform availability only, independent of
                // SetControlsEnabled.
                btnTransform.IsEnabled = _procController.GetCurrentTransform() != null;
            }
        }

        /// <summary>
        /// Shows a confirmation prompt asking the user whether to include removed points.
        /// Returns true if the user chooses "Yes", false otherwise.
        /// </summary>
        /// <param name="actionName">A string describing the action (e.g. "Include Residual Points")</param>
        /// <returns>True if the user confirms, false otherwise.</returns>
        private bool PromptIncludeRemovedPoints(string actionName)
        {
            try
            {
                Log.Info($"Showing prompt for action: {actionName}", "UI");
                MessageBoxResult result = MessageBox.Show(
                    $"Are you sure you want to {actionName}?\nDo you want to include removed points? If yes, select 'Yes', otherwise select 'No'.",
                    "Include Removed Points",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                // Any answer other than Yes, including a closed dialog, means removed points are
                // not included.
                bool includeRemoved = (result == MessageBoxResult.Yes);
                Log.Info($"Prompt result: {(includeRemoved ? "Yes" : "No")} selected", "UI");
                return includeRemoved;
            }
            catch (Exception ex)
            {
                Log.Error($"Error in prompt for remode values: {ex.Message}", "UI");
                // A failure while prompting is treated as No.
                return false;
            }
        }

        /// <summary>
        /// Validates if a bulk status change operation is safe to perform based on the new status and current point states.
        /// </summary>
        /// <param name="newStatus">The status being applied to the points (Removed or Forced)</param>
        /// <param name="selectedPoints">The points that have been selected by the user for status change</param>
        /// <returns>True if the operation is safe to perform, false if it would compromise the analysis</returns>
        private bool TestSafety(PointStatus newStatus, List<PointData> selectedPoints)
        {
            try
            {
                Log.Info($"Checking operation safety for status: {newStatus}", "UI");

                var acTestPointsDB = _procController.GetCorelTestPoints();
                // Without a point list the change is refused rather than allowed unchecked.
                if (acTestPointsDB == null) return false;

                // Get total test points
                var totalTestPoints = acTestPointsDB.Count;

                // Calculate current state counts from the list
                var removedPointsCount = acTestPointsDB.Count(p => p.Status == PointStatus.Removed);
                var forcedPointsCount = acTestPointsDB.Count(p => p.Status == PointStatus.Forced);

                // Count the newly selected points
                int selectedPointsCount = selectedPoints?.Count ?? 0;

                switch (newStatus)
                {
                    // Critical safety check for Removed status
                    case PointStatus.Removed:
                        // Removal must leave at least 3 points that are neither forced, removed
                        // nor selected. Example: 10 points, 2 forced, 6 selected leaves 2, so it is
                        // blocked. Each point is counted once, whatever its status.
                        int remainingCount = acTestPointsDB.Count(p => p.Status != PointStatus.Removed
                            && p.Status != PointStatus.Forced
                            && !(selectedPoints?.Any(s => s.Id.Equals(p.Id)) ?? false));
                        if (remainingCount < 3)
                        {
                            MessageBox.Show(
                                "Cannot remove the selected points.\n\nThis would leave less than 3 control points available for transformation calculations, which will compromise the analysis.\n\nThe transformation requires at least 3 non-removed points to function properly.",
                                "Operation Blocked",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return false;
                        }
                        break;

                    // Additional safety check for Forced status
                    case PointStatus.Forced:
                        // Forcing is blocked when removed plus selected points exceed three
                        // quarters of all points. Example: with 8 points the limit is 6.0, so 4
                        // removed plus 3 selected is blocked.
                        if (removedPointsCount + selectedPointsCount > totalTestPoints * 0.75)
                        {
                            MessageBox.Show(
                                "Cannot force the selected points.\n\nThis would affect more than 75% of the points, which may compromise the analysis.\n\nPlease consider fewer changes or adjust your strategy.",
                                "Operation Blocked",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return false;
                        }
                        // Any other status, such as Included, passes without a check.
                        break;
                }

                // If we get here, the operation is safe to proceed
                Log.Info("Operation safety check passed", "UI");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Error in bulk status change safety check: {ex.Message}", "UI");
                // Rethrown so a failed check cannot be taken as approval.
                throw;
            }
        }
    }
}
