/*
 * Maps the filter inputs on screen into the controller, writes status text and point statistics,
 * and clears or restores the result panes after errors. UpdateFilterOptions reads the scale
 * checkbox, the method combo box and the threshold text. It pushes each into _procController, then
 * reads the options back to log and compare them. All status text goes through the string overload
 * of UpdateStatus, which the enum overload, DisplayResults and HandleError call. ClearResults
 * either wipes the panes or reruns DisplayResults and UpdateAccuracyMetrics.
 * HasValidTargetSelection checks whether the reference and test point sets are non-empty, each
 * have at least three found points and share the same PairId set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using PointPairing.PointCorrelationModels;
using Proc;
using ProcUI;
using System.Linq;
using Proc_Data;

namespace ProcUI
{
    public partial class ProcMainControl : UserControl
    {
        #region Filter Control Methods
        /// <summary>
        /// Applies the scale flag, then the filter method, then the threshold, and rethrows any
        /// failure after logging it, so the caller still sees the exception.
        /// </summary>
        private void UpdateFilterOptions()
        {
            try
            {
                // Log current options
                var oldOptions = _procController.GetFilterOptions();
                // This snapshot is only logged, so the log shows a before and after for each
                // update.
                Log.Info($"Before update - Method: {oldOptions.FilterMethod}, Threshold: {oldOptions.Threshold}", GetType().FullName);

                // Update include scale
                bool includeScale = chkIncludeScale.IsChecked ?? ModelRegistry.GetOption<bool>("IncludeScale");
                _procController.SetIncludeScale(includeScale);

                // Update method
                var selectedMethod = cboFilterModel.SelectedItem as ComboBoxItem;
                if (selectedMethod != null)
                {
                    // The item's Content text is matched against exact labels; a label outside the
                    // three cases below calls no setter, so the controller keeps whatever method
                    // it already had.
                    string methodName = selectedMethod.Content.ToString();
                    Log.Info($"Selected filter method from combobox: {methodName}", GetType().FullName);

                    // Matching is exact and case-sensitive, e.g. a Content of "MAD" alone would
                    // not match the MAD case.
                    switch (methodName)
                    {
                        case "Standard Deviation":
                            _procController.SetFilterMethod(ResidualFilter.FilterType.StdDev);
                            Log.Info("Mapped ComboBox selection to FilterType.StdDev", GetType().FullName);
                            break;

                        case "MAD (Median Absolute Deviation)":
                            _procController.SetFilterMethod(ResidualFilter.FilterType.MAD);
                            Log.Info("Mapped ComboBox selection to FilterType.MAD", GetType().FullName);
                            break;

                        case "IQR (Interquartile Range)":
                            _procController.SetFilterMethod(ResidualFilter.FilterType.IQR);
                            Log.Info("Mapped ComboBox selection to FilterType.IQR", GetType().FullName);
                            break;
                    }
                }
                else
                {
                    // Default to MAD if no selection
                    _procController.SetFilterMethod(ResidualFilter.FilterType.MAD);
                    // The MAD default applies only when nothing is selected, not when the selected
                    // text is unrecognised.
                    Log.Info("No filter method selected, defaulting to MAD", GetType().FullName);
                }

                Log.Debug("Checking model option value before update", GetType().FullName);

                // Update threshold
                double threshold = ModelRegistry.GetOption<double>("AdvancedRefinementThreshold");
                Log.Debug($"Current threshold from ModelRegistry: {threshold}", GetType().FullName);

                // The registry's AdvancedRefinementThreshold is the fallback; text such as "2.5"
                // replaces it with 2.5, while empty or non-numeric text keeps the registry value,
                // and TryParse reads the text with the current culture.
                if (double.TryParse(txtThreshold.Text, out double thresholdValue))
                {
                    // First update our local variable
                    threshold = thresholdValue;
                    Log.Debug($"Updated local threshold variable to: {threshold}", GetType().FullName);
                }

                // Then apply the threshold
                _procController.SetFilterThreshold(threshold);
                Log.Info($"Set threshold to {threshold}", GetType().FullName);

                // Log resulting filter options
                var newOptions = _procController.GetFilterOptions();
                Log.Info($"After update - Method: {newOptions.FilterMethod}, Threshold: {newOptions.Threshold}", GetType().FullName);

                // Validate that the settings were actually applied
                Log.Info("Verifying filter option changes were applied...", GetType().FullName);
                // Both snapshots are taken after the setters, so the warning fires only if two
                // consecutive reads differ; threshold gaps up to 0.0001 are tolerated, e.g. 2.5
                // against 2.50005 passes.
                var verifiedOptions = _procController.GetFilterOptions();
                if (verifiedOptions.FilterMethod != newOptions.FilterMethod ||
                   Math.Abs(verifiedOptions.Threshold - newOptions.Threshold) > 0.0001)
                {
                    Log.Warning($"Filter options not applied as expected: " +
                                $"Expected: {newOptions.FilterMethod}/{newOptions.Threshold:F6}, " +
                                $"Actual: {verifiedOptions.FilterMethod}/{verifiedOptions.Threshold:F6}",
                                GetType().FullName);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error updating filter options: {ex.Message}", "UpdateFilterOptions");
                // The bare throw keeps the original stack trace for the caller.
                throw;
            }
        }
        #endregion

        #region Status and Result Display Methods
        /// <summary>
        /// Skips silently while txtStatusBar is null, and logs and swallows its own errors, so
        /// callers never get an exception from a status update.
        /// </summary>
        private void UpdateStatus(string status)
        {
            try
            {
                if (txtStatusBar != null)
                {
                    txtStatusBar.Text = status;
                    Log.Info($"Status updated: {status}", "UpdateStatus");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error updating status: {ex.Message}", "UpdateStatus");
            }
        }

        /// <summary>
        /// Failed and any enum value not listed here both show "Failed".
        /// </summary>
        private void UpdateStatus(ProcStatus status)
        {
            try
            {
                switch (status)
                {
                    case ProcStatus.Ready:
                        UpdateStatus("Ready");
                        break;
                    case ProcStatus.Running:
                        UpdateStatus("Running Procrustes...");
                        break;
                    case ProcStatus.Success:
                        UpdateStatus("Success");
                        break;
                    case ProcStatus.Failed:
                    default:
                        UpdateStatus("Failed");
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error updating status: {ex.Message}", "UpdateStatus");
            }
        }

        /// <summary>
        /// Changes only the status text, checking in order for iteration results, then for at least
        /// one found test point, and stopping at the first check that fails.
        /// </summary>
        private void DisplayResults()
        {
            try
            {
                var iterations = _procController.GetIterationResults();
                // The iteration list fetched above is not used; whether results exist is decided
                // only by HasIterationResults.
                bool hasResults = HasIterationResults();

                if (!hasResults)
                {
                    UpdateStatus("No valid results");
                    return;
                }

                var testPoints = _procController.GetCorelTestPoints();
                // Null list entries are skipped by the ?. operator, and a null list counts as
                // having no valid points.
                bool hasValidPoints = testPoints != null && testPoints.Any(p => p?.Found == true);

                if (!hasValidPoints)
                {
                    UpdateStatus("No valid test points");
                    return;
                }

                UpdateStatus("Results available");
            }
            catch (Exception ex)
            {
                Log.Error($"Error displaying results: {ex.Message}", "DisplayResults");
            }
        }

        /// <summary>
        /// Writes four counts into txtAccuracyMetrics and puts the valid count into the Point
        /// Analysis tab header; a null point list shows "No test points" and leaves the header
        /// unchanged.
        /// </summary>
        private void UpdateAccuracyMetrics()
        {
            try
            {
                var testPoints = _procController.GetCorelTestPoints();
                if (testPoints == null)
                {
                    txtAccuracyMetrics.Text = "No test points";
                    return;
                }

                int total = testPoints.Count;
                int active = testPoints.Count(p => p.Found);
                int excluded = testPoints.Count(p => p.IsExcluded);
                int forced = testPoints.Count(p => p.ForceInclude);
                // Example: 10 points, 8 found, 3 of the found ones excluded and 1 of those
                // force-included gives 5 found and not excluded plus 1 forced, so 6 valid.
                int valid = testPoints.Count(p => p.Found && (!p.IsExcluded || p.ForceInclude));

                StringBuilder stats = new StringBuilder();
                stats.Append($"Total Points: {total}\r\n");
                stats.Append($"Active Points: {active}/{total}\r\n");
                stats.Append($"Excluded: {excluded}, Forced Include: {forced}\r\n");
                // "Valid Points" counts Found points that are not excluded or are force-included;
                // each point counts at most once, so the header below never exceeds Total.
                stats.Append($"Valid Points: {valid}");

                txtAccuracyMetrics.Text = stats.ToString();
                Log.Info($"Updated accuracy metrics: {stats.ToString()}", "UpdateAccuracyMetrics");

                if (tabPointAnalysis != null)
                {
                    // The count appears in the header only when at least one point is valid.
                    tabPointAnalysis.Header = valid > 0 ? $"Point Analysis ({valid})" : "Point Analysis";
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error updating accuracy metrics: {ex.Message}", "UpdateAccuracyMetrics");
            }
        }
        #endregion

        #region Error Handling Methods
        /// <summary>
        /// Logs the error, sets the status and re-enables the controls; showToUser decides only
        /// whether the result panes are refreshed or cleared, and the message box is shown in both
        /// cases.
        /// </summary>
        private void HandleError(Exception ex, string context, bool showToUser = false)
        {
            try
            {
                Log.Error($"Error in {context}: {ex.Message}", "HandleError");
                UpdateStatus($"Error in {context}");
                SetControlsEnabled(true);

                if (showToUser)
                {
                    var iterationResults = _procController.GetIterationResults();
                    bool hasResults = HasIterationResults();

                    // With results still present the view is kept through RefreshPointData; otherwise
                    // the panes are cleared while the preserve flag is false.
                    if (hasResults)
                    {
                        RefreshPointData();
                    }
                    else
                    {
                        // ClearResults(false) also blanks the status bar, replacing the "Error in
                        // ..." text set above. If it throws, the outer catch shows the generic
                        // message instead.
                        ClearResults(false);
                    }
                }

                // Reached only if the steps above did not throw; a failure anywhere before it goes
                // to the catch, which shows a generic message without the original error text.
                MessageBox.Show($"Error in {context}: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception innerEx)
            {
                Log.Error($"Error handling exception: {innerEx.Message}", "HandleError");
                MessageBox.Show("An error occurred while processing results.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Always unbinds the point grid and disables the Include, Remove and Force buttons; the
        /// flag then decides between blanking every result pane and recomputing status and metrics
        /// from the controller.
        /// </summary>
        private void ClearResults(bool preserveIterations = false)
        {
            try
            {
                Log.Info($"Clearing results with preserveIterations={preserveIterations}", "ClearResults");

                dgPoints.ItemsSource = null;
                btnInclude.IsEnabled = false;
                btnRemove.IsEnabled = false;
                btnForce.IsEnabled = false;

                if (!preserveIterations)
                {
                    txtInitialResults.Clear();
                    txtCurrentResiduals.Clear();
                    txtCurrentTransform.Clear();
                    txtStatusBar.Text = string.Empty;
                    txtAccuracyMetrics.Text = string.Empty;

                    if (tabPointAnalysis != null)
                    {
                        tabPointAnalysis.Header = "Point Analysis";
                    }

                    Log.Info("Cleared all results", "ClearResults");
                }
                else
                {
                    DisplayResults();
                    UpdateAccuracyMetrics();
                    Log.Info("Preserved iterations and updated displays", "ClearResults");
                }

                // Preserving leaves the controls disabled, while a full clear enables them.
                SetControlsEnabled(!preserveIterations);
            }
            catch (Exception ex)
            {
                Log.Error($"Error clearing results: {ex.Message}", "ClearResults");
                // Unlike the display methods, failures are rethrown, so callers such as
                // HandleError must handle them.
                throw;
            }
        }

        /// <summary>
        /// Returns false for every failure, including exceptions, so a true result means every
        /// check below passed.
        /// </summary>
        private bool HasValidTargetSelection()
        {
            try
            {
                Log.Info("Checking target selection consistency", "HasValidTargetSelection");

                // Fetch point lists from controller
                var refPoints = _procController.GetCorelRefPoints();
                var testPoints = _procController.GetCorelTestPoints();

                // A null set is treated as invalid rather than as an error.
                if (refPoints == null || testPoints == null)
                {
                    Log.Warning("Missing point sets", "HasValidTargetSelection");
                    return false;
                }

                Log.Debug($"Points state - Ref:{refPoints.Count}, Test:{testPoints.Count}",
                         "HasValidTargetSelection");

                if (refPoints.Count == 0 || testPoints.Count == 0)
                {
                    Log.Warning("Empty point sets", "HasValidTargetSelection");
                    return false;
                }

                // Single verification of point counts
                int refValidCount = refPoints.Count(p => p?.Found == true);
                int testValidCount = testPoints.Count(p => p?.Found == true);

                // Each set needs three found points, e.g. 5 reference points with 3 found but 4
                // test points with only 2 found fails.
                if (refValidCount < 3 || testValidCount < 3)
                {
                    Log.Warning($"Insufficient valid points - Ref:{refValidCount}/{refPoints.Count}, " +
                               $"Test:{testValidCount}/{testPoints.Count}",
                               "HasValidTargetSelection");
                    return false;
                }

                // Core verification
                var refIds = new HashSet<int>(refPoints.Select(p => p.PairId));
                var testIds = new HashSet<int>(testPoints.Select(p => p.PairId));

                if (!refIds.SetEquals(testIds))
                {
                    Log.Warning("Point ID sets mismatch", "HasValidTargetSelection");
                    return false;
                }

                Log.Info("Target selection verification passed", "HasValidTargetSelection");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Selection verification failed: {ex.Message}", "HasValidTargetSelection");
                return false;
            }
        }
        #endregion
    }
}
