using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Proc;
using Proc_Data;
using PointPairing;
using PointCorrelationModels = PointPairing.PointCorrelationModels;

namespace ProcUI
{
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// Refresh point data in the grid.
        /// </summary>
        private void RefreshPointData()
        {
            try
            {
                Log.Info("Starting RefreshPointData", "UI");

                // Enable all buttons at the start since we'll selectively disable them if needed
                if (btnInclude != null) btnInclude.IsEnabled = true;
                if (btnRemove != null) btnRemove.IsEnabled = true;
                if (btnForce != null) btnForce.IsEnabled = true;

                // Get test points using new method
                var points = _procController.GetCorelTestPoints();
                if (points == null || points.Count == 0)
                {
                    Log.Warning("No valid test points found", "UI");
                    return;
                }

                // Get current statistics from last iteration
                var lastIteration = _procController.GetIterationResults()?.Last();
                // When no iteration results exist, the grid items are built against a mean and
                // stdDev of 0.
                var currentMean = lastIteration?.Mean ?? 0;
                var currentStdDev = lastIteration?.StdDev ?? 0;

                // Get active points for recalculation
                var activePoints = points.Where(p =>
                    p.Status == PointStatus.Auto ||
                    p.Status == PointStatus.Forced ||
                    p.Status == PointStatus.Measured).ToList();

                // Update grid items
                var gridItems = points.Select(p => new PointGridItem(p, currentMean, currentStdDev)).ToList();

                // Debug: Log data for each point
                Log.Info($"Current Statistics - Mean: {currentMean:F4}, StdDev: {currentStdDev:F4}, Active Points: {activePoints.Count}");
                foreach (var item in gridItems)
                {
                    Log.Info($"Point {item.Id}: Status={item.Status}, Residual={item.Residual:F4}, " +
                             $"DeltaMean={item.DeltaMean:F4}, DeltaStdDev={item.DeltaStdDev:F4}, " +
                             $"IsMinimumSet={item.IsMinimumSet}");
                }

                // Update UI
                if (dgPoints != null)
                {
                    // Replacing ItemsSource discards the current row selection, so the point
                    // buttons follow whatever selection state the grid reports next.
                    dgPoints.ItemsSource = gridItems;
                }
                if (lvPoints != null) lvPoints.ItemsSource = gridItems;

                // Explicitly ensure we can select multiple items
                if (dgPoints != null)
                {
                    // Extended full-row selection lets Include, Remove and Force act on several
                    // rows at once.
                    dgPoints.SelectionMode = DataGridSelectionMode.Extended;
                    dgPoints.SelectionUnit = DataGridSelectionUnit.FullRow;
                }

                Log.Info($"Refreshed point data with {gridItems.Count} points and set selection mode to Extended", "UI");
            }
            catch (Exception ex)
            {
                Log.Error("Error refreshing point data: " + ex.Message, "UI");
            }
        }


        /// <summary>
        /// Load configuration from persistent storage.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                Log.Info("Loading Proc configuration", "LoadConfiguration");

                // Ensure model is initialized
                PointCorrelationModels.ModelInitializer.EnsureInitialized();

                // Force reload of options
                PointCorrelationModels.ModelInitializer.EnsureInitialized();
                // Repeated initialization calls are made before any option is read, so the options
                // below come from the initialized model registry.
                PointCorrelationModels.ModelInitializer.EnsureInitialized();

                // Load filter setting
                bool filterEnabled = PointCorrelationModels.ModelRegistry.GetOption<bool>("IncludeScale");
                int maxIterations = PointCorrelationModels.ModelRegistry.GetOption<int>("AdvancedRefinementIterations");
                double filterSensitivity = PointCorrelationModels.ModelRegistry.GetOption<double>("AdvancedRefinementThreshold");

                Log.Debug($"Config loaded - FilterEnabled: {filterEnabled}, MaxIterations: {maxIterations}, Sensitivity: {filterSensitivity:F2}", "LoadConfiguration");

                // Set direct UI controls
                chkIncludeScale.IsChecked = filterEnabled;
                txtIterations.Text = maxIterations.ToString();
                txtThreshold.Text = filterSensitivity.ToString("F2");

                Log.Info("UI Values set to - Iterations: " + txtIterations.Text +
                         ", Sensitivity: " + txtThreshold.Text, "LoadConfiguration");

                // Store numbering option
                string numberingOption = PointCorrelationModels.ModelRegistry.GetOption<string>("NumberingOption");
                // The option string is matched against the ComboBoxItem content exactly; if
                // nothing matches, the previous selection stays.
                foreach (ComboBoxItem item in cboNumberingOption.Items)
                {
                    if (item.Content.ToString() == numberingOption)
                    {
                        cboNumberingOption.SelectedItem = item;
                        break;
                    }
                }

                // Log actual UI state after loading
                Log.Info($"UI Values After Loading - Iterations: '{txtIterations.Text}', " +
                         $"Threshold: '{txtThreshold.Text}', Numbering: {numberingOption}", "LoadConfiguration");

                // Notify controller
                if (_procController != null)
                {
                    // The threshold is parsed back from the text formatted with "F2" above, so the
                    // controller receives the sensitivity rounded to two decimals.
                    _procController.SetFilterThreshold(double.Parse(txtThreshold.Text));
                }

                // Load filter method
                string filterMethod = PointCorrelationModels.ModelRegistry.GetOption<string>("FilterMode");

                foreach (ComboBoxItem item in cboFilterModel.Items)
                {
                    if (item.Content.ToString() == filterMethod)
                    {
                        cboFilterModel.SelectedItem = item;
                        break;
                    }
                }

                // If nothing selected, select the first option
                if (cboFilterModel.SelectedItem == null && cboFilterModel.Items.Count > 0)
                    cboFilterModel.SelectedIndex = 0;

                // Reset buttons and selections
                btnInclude.IsEnabled = false;
                btnRemove.IsEnabled = false;
                btnForce.IsEnabled = false;
                txtInitialResults.Clear();
                txtCurrentResiduals.Clear();
                txtCurrentTransform.Clear();

                // When loading files, set proper selection mode
                dgPoints.SelectionMode = DataGridSelectionMode.Extended;
                // Clearing ItemsSource drops the previous run's rows so stale residuals are not
                // shown with the new configuration.
                dgPoints.ItemsSource = null; // Clear previous grid items

                Log.Info("Configuration loaded successfully", "LoadConfiguration");
            }
            catch (Exception ex)
            {
                Log.Error($"Error loading configuration: {ex.Message}", "LoadConfiguration");
                MessageBox.Show($"Error loading configuration: {ex.Message}", "Configuration Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Apply percentile-based filtering to detect outlier points
        /// </summary>
        private List<int> ApplyPercentileFilter(List<PointData> points, double threshold)
        {
            try
            {
                Log.Info($"Applying Percentile filter with threshold: {threshold:F4}", "FilterMethod");

                var flaggedPoints = new List<int>();

                // Calculate mean residual
                double meanResidual = points.Average(p => p.Residual);

                // Calculate standard deviation
                double stdDev = CalculateStandardDeviation(points.Select(p => p.Residual));

                // Flag points that exceed threshold
                foreach (var point in points)
                {
                    // Skip already forced points
                    if (point.Status == PointStatus.Forced)
                        continue;

                    // Calculate normalized residual (how many std devs from mean)
                    double normalizedResidual = (point.Residual - meanResidual) / stdDev;

                    // Flag if exceeds threshold
                    if (Math.Abs(normalizedResidual) > threshold && point.Status != PointStatus.Removed)
                    {
                        // This changes the PointData objects the caller passed in, not copies, so
                        // the grid must be refreshed to show the new statuses.
                        point.Status = PointStatus.Removed;
                        flaggedPoints.Add(point.Id);
                    }
                }

                if (flaggedPoints.Count > 0)
                    Log.Info("Identified outlier points: " + string.Join(",", flaggedPoints), "FilterMethod");
                else
                    Log.Info("No outlier points detected", "FilterMethod");

                return flaggedPoints;
            }
            catch (Exception ex)
            {
                Log.Error($"Error in percentile filter: {ex.Message}", "FilterMethod");
                // Rethrows after logging, unlike the other handlers in this class, so the caller
                // decides how a filter failure is reported.
                throw;
            }
        }

        /// <summary>
        /// Check if all conditions are met for starting analysis
        /// </summary>
        private bool CanStartAnalysis()
        {
            try
            {
                // Detailed debug logging
                Log.Debug("Checking if can start analysis", "CanStartAnalysis");

                // Basic check for correlation result existence
                if (_correlationResult == null ||
                    _correlationResult.ReferencePoints == null ||
                    _correlationResult.ReferencePoints.Count < 3 ||
                    _correlationResult.TestPoints == null ||
                    _correlationResult.TestPoints.Count < 3)
                {
                    Log.Warning("Correlation result is invalid or insufficient data", "CanStartAnalysis");
                    return false;
                }

                // Check iteration value
                if (!int.TryParse(txtIterations.Text, out int iter) ||
                    iter < 1 || iter > 10)
                {
                    Log.Warning($"Invalid iterations value: {txtIterations.Text}", "CanStartAnalysis");

                    // For diagnostics, try to restore reasonable values
                    if (iter == 0)
                    {
                        Log.Info("Attempting to recover by restoring previous iteration value", "CanStartAnalysis");
                        var lastIterations = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<int>("AdvancedRefinementIterations");
                        if (lastIterations > 0)
                        {
                            txtIterations.Text = lastIterations.ToString();
                            Log.Info($"Recovered iterations value to: {lastIterations}", "CanStartAnalysis");
                            // Returns true as soon as the stored value is restored, so the
                            // threshold checks below are not run on this path.
                            return true;  // Return true after fixing
                        }
                    }

                    return false;
                }

                // Check threshold value
                if (!double.TryParse(txtThreshold.Text, out double threshold))
                {
                    Log.Warning($"Invalid threshold format: '{txtThreshold.Text}'", "CanStartAnalysis");
                    return false;
                }

                // Both ends are inclusive, so 0 and 100 are accepted.
                if (threshold < 0 || threshold > 100)
                {
                    Log.Warning($"Threshold {threshold} out of valid range (0-100)", "CanStartAnalysis");
                    return false;
                }

                Log.Info("All checks passed, can start analysis", "CanStartAnalysis");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Error in CanStartAnalysis: {ex.Message}", "CanStartAnalysis");
                return false;
            }
        }

        /// <summary>
        /// Update control enabled states based on selection status.
        /// </summary>
        private void UpdateControlStates(bool hasSelection)
        {
            try
            {
                var iterationResults = _procController.GetIterationResults();
                bool hasResults = HasIterationResults();
                
                // Start button needs a selection and valid analysis parameters
                if (btnStartAnalysis != null)
                {
                    // CanStartAnalysis can rewrite txtIterations as a side effect, so this call
                    // may change the text box while states are being updated.
                    btnStartAnalysis.IsEnabled = hasSelection && CanStartAnalysis();
                }
                
                // Always enabled when data is loaded
                if (chkIncludeScale != null) chkIncludeScale.IsEnabled = hasSelection;
                if (cboFilterModel != null) cboFilterModel.IsEnabled = hasSelection;
                if (txtThreshold != null) txtThreshold.IsEnabled = hasSelection;
                
                // Iterations can only be changed before results exist
                if (txtIterations != null)
                {
                    // Once results exist, the iteration count is locked for the rest of the run.
                    txtIterations.IsEnabled = hasSelection && !hasResults;
                }
                
                // Point management tools only enabled when results exist and grid has data AND rows are selected
                bool enableGridTools = hasSelection && hasResults;
                
                // Additional check for selection in the points grid - require selected rows
                if (dgPoints != null && dgPoints.SelectedItems != null)
                {
                    bool hasGridSelection = dgPoints.SelectedItems.Count > 0;
                    
                    // Only enable point management buttons if rows are selected
                    if (btnInclude != null) btnInclude.IsEnabled = enableGridTools && hasGridSelection;
                    if (btnRemove != null) btnRemove.IsEnabled = enableGridTools && hasGridSelection;
                    if (btnForce != null) btnForce.IsEnabled = enableGridTools && hasGridSelection;
                }
                else
                {
                    // When no DataGrid exists yet, enable only if other conditions are met
                    if (btnInclude != null) btnInclude.IsEnabled = enableGridTools;
                    if (btnRemove != null) btnRemove.IsEnabled = enableGridTools;
                    if (btnForce != null) btnForce.IsEnabled = enableGridTools;
                }
                
                // Ensure data grid is enabled for selection
                if (dgPoints != null)
                {
                    // The grid is disabled until results exist, so rows cannot be selected before
                    // an analysis has produced output.
                    dgPoints.IsEnabled = enableGridTools;
                }

                Log.Debug($"UpdateControlStates with hasSelection={hasSelection}", "UI");
            }
            catch (Exception ex)
            {
                Log.Error($"Error updating control states: {ex.Message}", "UI");
            }
        }

        /// <summary>
        /// Handle selection changes in the point data grid.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Avoid excessive logging for every keyboard/mouse event
            // Just log at the same breakpoints as other methods
            try
            {
                // Get current data state
                var iterationResults = _procController.GetIterationResults();
                bool hasResults = HasIterationResults();
                
                // Without results, the button states set elsewhere are left unchanged.
                if (!hasResults) return; // No data loaded, buttons should remain disabled
                
                // Get selection state
                var selectedItems = dgPoints?.SelectedItems;
                // This ignores the hasSelection rule used in UpdateControlStates and enables the
                // buttons purely on the grid row count.
                bool hasSelection = selectedItems != null && selectedItems.Count > 0;

                // Explicitly control point management buttons based on selection
                if (btnInclude != null) btnInclude.IsEnabled = hasSelection;
                if (btnRemove != null) btnRemove.IsEnabled = hasSelection;
                if (btnForce != null) btnForce.IsEnabled = hasSelection;
                
                if (hasSelection)
                {
                    // Log only when selection actually changes
                    Log.Debug($"User selected {selectedItems.Count} rows - buttons enabled");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error in OnSelectionChanged: {ex.Message}");
            }
        }
    }
}
