/*
 * Keeps the control's buttons, text boxes and point grid in step with the iteration results held
 * by `_procController`, and shows per-point details taken from those results. Most methods decide
 * what to do by calling `HasIterationResults()`. `SetPointControlsEnabled` is the one place that
 * applies the enable rules, and `ResetAnalysisResults` calls it last so the controls match the
 * state it has just cleared. The tooltip and history popup read each point's status, residual and
 * per-iteration removal lists. Most methods log and rethrow on failure, but the test-point check
 * and the history popup handle errors themselves.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PointPairing.PointCorrelationModels;
using Proc;
using Proc_Data;
using static PointPairing.PointCorrelationCoordinator;
namespace ProcUI
{
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// When iteration results already exist, they were computed with the old scale setting, so
        /// the start button is re-enabled and the user is told to rerun; without results only the
        /// display is refreshed.
        /// </summary>
        private void OnIncludeScaleChanged(bool includeScale)
        {
            try
            {
                Log.Info($"Scale setting changed: {includeScale}", "ProcMainControl");

                var initialResults = _procController.GetIterationResults();
                var hasInitialResults = HasIterationResults();

                if (hasInitialResults)
                {
                    btnStartAnalysis.IsEnabled = true;
                    UpdateProgress("Scale setting changed. Start a new analysis to apply the change.");
                }

                // Update current transformation display
                UpdateResults();

                Log.Info("Scaling option changed successfully", "ProcMainControl");
            }
            catch (Exception ex)
            {
                Log.Error($"Error changing scaling option: {ex.Message}", "ProcMainControl");
                // The registry is initialized first so that the stored `IncludeScale` option can
                // be read when the checkbox is set back to it, before the exception is rethrown to
                // the caller.
                ModelInitializer.EnsureInitialized();

                chkIncludeScale.IsChecked = ModelRegistry.GetOption<bool>(
                ModelOptions.IncludeScale);
                // Revert to previous setting without user notification
                throw;
            }
        }

        /// <summary>
        /// Returns false only when results exist, the start button is enabled and at least one test
        /// point is still in `Initial` status; in every other case it returns true.
        /// </summary>
        private bool AreThereTestPoints()
        {
            try
            {
                Log.Info("Checking for test points (main)", "ProcMainControl");
                var initialResults = _procController.GetIterationResults();

                if (HasIterationResults() && btnStartAnalysis.IsEnabled)
                {
                    var testPoints = _procController.GetCorelTestPoints();
                    // If the controller returns null, the count is null and `null > 0` is false,
                    // so the method returns true. With 3 points of which 1 is `Initial`, the count
                    // is 1 and the method returns false.
                    var unassignedCount = testPoints?.Count(p => p.Status == PointStatus.Initial);
                    if (unassignedCount > 0)
                    {
                        Log.Warning($"Untested points: {unassignedCount}. Are there also other test points?", "ProcMainControl");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Error checking test points: {ex.Message}", "ProcMainControl");
                // A failed check reports true, so an error here never makes it look as if untested
                // points remain.
                return true;
            }
        }

        /// <summary>
        /// `enabled` acts as a master switch: false disables every control listed here, and true
        /// still leaves each control subject to its own condition.
        /// </summary>
        private void SetPointControlsEnabled(bool enabled)
        {
            try
            {
                Log.Info($"Setting point controls enabled state: {enabled}", "ProcMainControl");

                // Get the current state
                var initialResults = _procController.GetIterationResults();
                var hasInitialResults = HasIterationResults();

                // The start button needs both the master switch and `CanStartAnalysis()` to allow
                // it.
                btnStartAnalysis.IsEnabled = enabled && CanStartAnalysis();

                chkIncludeScale.IsEnabled = enabled;
                cboFilterModel.IsEnabled = enabled;

                // Threshold can only be changed if results exist
                txtThreshold.IsEnabled = enabled && _correlationResult != null;

                // Iterations can be changed if no results yet
                txtIterations.IsEnabled = enabled && !hasInitialResults;
                // For example, with `enabled` true but no iteration results, include, remove,
                // force and the grid stay disabled while scale and filter model become editable.
                bool setPointCtrlEnabled = enabled && hasInitialResults;
                // Point operations - only enabled after analysis
                btnInclude.IsEnabled = setPointCtrlEnabled;
                btnRemove.IsEnabled = setPointCtrlEnabled;
                btnForce.IsEnabled = setPointCtrlEnabled;
                dgPoints.IsEnabled = setPointCtrlEnabled;

                Log.Info("Point controls enabled state updated successfully", "ProcMainControl");
            }
            catch (Exception ex)
            {
                Log.Error($"Error setting point controls enabled state: {ex.Message}", "ProcMainControl");
                throw;
            }
        }

        /// <summary>
        /// By default test point statuses are also cleared; pass false to keep them and only clear
        /// the result text boxes.
        /// </summary>
        private void ResetAnalysisResults(string reason, bool clearTestPoints = true)
        {
            try
            {
                Log.Warning($"Resetting analysis results. Reason: {reason}", "ProcMainControl");

                var initialResults = _procController.GetIterationResults();
                var hasInitialResults = HasIterationResults();


                // Clear displayed logs
                if (!hasInitialResults)
                {
                    txtInitialResults.Clear();
                }

                // The residual and transform boxes are always cleared, whereas the initial results
                // box is cleared only when no iteration results remain.
                txtCurrentResiduals.Clear();
                txtCurrentTransform.Clear();

                // Explicitly clear test points status and visual indicators
                if (clearTestPoints)
                {
                    // Status clearing and the grid refresh run only when the controller returns a
                    // non-null test point list.
                    var testPoints = _procController.GetCorelTestPoints();
                    if (testPoints != null)
                    {
                        // Clear test point status on the controller
                        ClearTestPointsStatus();

                        // Clear visual indicators in the data grid
                        RefreshPointData();
                    }
                }

                // Update button states
                SetPointControlsEnabled(true);

                // The reason is shown to the user as given, e.g. "threshold changed" becomes
                // "Analysis reset: threshold changed".
                UpdateProgress($"Analysis reset: {reason}");
                Log.Info("Analysis results reset completed successfully", "ProcMainControl");
            }
            catch (Exception ex)
            {
                Log.Error($"Error resetting analysis results: {ex.Message}", "ProcMainControl");
                // Logged and rethrown, so a failed reset is not treated as handled here.
                throw;
            }
        }

        /// <summary>
        /// Builds a multi-line text tooltip for one grid row. The residual uses four decimals, so
        /// 1.5 shows as "1.5000".
        /// </summary>
        private void UpdatePointRowTooltip(DataGridRow row, PointData point)
        {
            try
            {
                Log.Debug($"Creating tooltip for point ID {point.Id}", "ProcMainControl");

                var tooltip = new StringBuilder();
                tooltip.AppendLine($"Point ID: {point.Id}");
                tooltip.AppendLine($"Current status: {point.Status}");
                tooltip.AppendLine($"Residual: {point.Residual:F4}");

                // Only `Forced` and `Removed` points get an explanatory line; other statuses show
                // just the ID, status and residual.
                if (point.Status == PointStatus.Forced)
                {
                    tooltip.AppendLine("This point is forced and always included in the transformation");
                }
                else if (point.Status == PointStatus.Removed)
                {
                    tooltip.AppendLine("This point was removed from the transformation");
                }

                var iterations = _procController.GetIterationResults();
                var hasInitialResults = HasIterationResults();

                if (hasInitialResults)
                {
                    // This hint appears only when results exist, the same condition under which
                    // the history popup lists iterations.
                    tooltip.AppendLine("Double-click to view the iteration history");
                }

                row.ToolTip = tooltip.ToString();
                Log.Debug("Point tooltip created successfully", "ProcMainControl");
            }
            catch (Exception ex)
            {
                Log.Error($"Error creating point tooltip: {ex.Message}", "ProcMainControl");
                throw;
            }
        }

        /// <summary>
        /// Builds a fixed-size tool window owned by the window that hosts this control and centred
        /// on it, so it stays above that window.
        /// </summary>
        private void ShowPointIterationHistory(PointData point)
        {
            try
            {
                Log.Info($"Generating iteration history for point {point.Id}", "ProcMainControl");

                // Create a popup window to display the iteration history
                var popup = new Window
                {
                    Title = $"Point {point.Id} Iteration History",
                    Width = 400,
                    Height = 300,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStyle = WindowStyle.ToolWindow,
                    Owner = Window.GetWindow(this)
                };

                // Create content for the iteration history with details
                var content = new StackPanel { Margin = new Thickness(10) };
                content.Children.Add(new TextBlock { Text = "Point Iteration History", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 5) });
                content.Children.Add(new TextBlock { Text = $"Current status: {point.Status}", Margin = new Thickness(0, 0, 0, 5) });
                content.Children.Add(new TextBlock { Text = $"Current residual: {point.Residual:F4}", Margin = new Thickness(0, 0, 0, 15) });
                content.Children.Add(new TextBlock { Text = "Iteration-by-iteration details:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 5) });

                var iterations = _procController.GetIterationResults();
                var initialResults = HasIterationResults();

                // Without iteration results the popup shows only the current status and residual
                // under the details heading.
                if (initialResults)
                {
                    var historyPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
                    // Each iteration gets a bold header, and a red line is added only when that
                    // iteration's `RemovedPoints` contains this point's ID. A point that was never
                    // removed therefore shows headers only.
                    foreach (var iter in iterations)
                    {
                        historyPanel.Children.Add(new TextBlock { Text = $"Iteration {iter.IterationNumber}:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 5, 0, 0) });
                        if (iter.RemovedPoints.Contains(point.Id))
                        {
                            historyPanel.Children.Add(new TextBlock { Text = "  - Point was removed due to high residual", Foreground = Brushes.Red, Margin = new Thickness(10, 0, 0, 0) });
                        }
                    }
                    content.Children.Add(historyPanel);
                }

                popup.Content = content;
                // `ShowDialog` blocks until the popup is closed, so the log entry below is written
                // after the user dismisses it.
                popup.ShowDialog();

                Log.Info($"Iteration history shown for point {point.Id}", "ProcMainControl");
            }
            catch (Exception ex)
            {
                // Unlike the other methods, an error here is shown to the user in a message box
                // and not rethrown.
                Log.Error($"Error showing point history: {ex.Message}", "ProcMainControl");
                MessageBox.Show("Error showing iteration history: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
