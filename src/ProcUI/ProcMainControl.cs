/*
 * Shows analysis results in the dgPoints grid and moves the control between setup and analysis
 * modes. DisplayAnalysisResults reads the test points and iteration results from _procController,
 * wraps every point in a PointGridItem, binds the list to the grid and then restyles its rows by
 * Status. SetUIMode switches the enabled state and captions of the controls, and ResetAnalysis
 * clears the controller and the form fields before ending in SetUIMode(false). The filter and
 * scale handlers pass the new setting to _procController and re-enable the start button when
 * HasValidTargetSelection returns true.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using Proc;
using Proc_Data;

#pragma warning disable CS1591

namespace ProcUI
{
    public partial class ProcMainControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Binds every point to the grid, including removed and forced ones, so that each status
        /// stays visible. Any exception is logged and swallowed, which leaves the previous grid
        /// contents in place.
        /// </summary>
        private void DisplayAnalysisResults()
        {
            try
            {
                Proc_Data.Log.Info("Displaying analysis results", "ProcMainControl");
                
                // Update DataGrid with analysis results
                var testPoints = _procController.GetCorelTestPoints();
                if (testPoints == null)
                {
                    Proc_Data.Log.Warning("No test points available", "ProcMainControl");
                    // Returning here leaves the grid and its styling exactly as they were before
                    // the call.
                    return;
                }

                // Log point counts by status
                Proc_Data.Log.Info($"Found {testPoints.Count} points to display", "ProcMainControl");
                Proc_Data.Log.Info("Counting points by status", "ProcMainControl");
                // These counters feed only the log lines. A status other than the three tested
                // ones is not counted, so the three totals can sum to less than testPoints.Count.
                var includedCount = 0;
                var removedCount = 0;
                var forcedCount = 0;
                foreach (var point in testPoints)
                {
                    if (point.Status == PointStatus.Included) includedCount++;
                    else if (point.Status == PointStatus.Removed) removedCount++;
                    else if (point.Status == PointStatus.Forced) forcedCount++;
                }
                Proc_Data.Log.Info($"Point status counts - Included: {includedCount}, Removed: {removedCount}, Forced: {forcedCount}", "ProcMainControl");
                
                // Get current results from last iteration
                var iterations = _procController.GetIterationResults();
                // A null result list yields a mean and standard deviation of 0.0. An empty list
                // makes Last throw, and the catch block then logs the error before the grid is
                // updated.
                var currentResults = iterations?.Last();
                var currentMean = currentResults?.Mean ?? 0.0;
                var currentStdDev = currentResults?.StdDev ?? 0.0;
                // This list is used only for its Count in the log line below.
                var activePoints = testPoints.Where(p => p.Status == PointStatus.Included).ToList();
                
                // Create grid items from ALL points - use PointData constructor
                var gridItems = testPoints.Select(p => new PointGridItem(p)).ToList();

                Proc_Data.Log.Info($"Created {gridItems.Count} grid items for display", "ProcMainControl");
                Proc_Data.Log.Info($"Current Results - Mean: {currentMean:F6}, StdDev: {currentStdDev:F6}, Active Points: {activePoints.Count}", "ProcMainControl");

                // Log final states before display
                foreach (var item in gridItems)
                {
                    Proc_Data.Log.Info($"Grid Item - ID: {item.Id}, Status: {item.Status}, Residual: {item.Residual:F6}, " +
                        $"DeltaMean: {item.DeltaMean:F6}, DeltaStdDev: {item.DeltaStdDev:F6}, IsMinimumSet: {item.IsMinimumSet}", "ProcMainControl");
                }

                // Update DataGrid with ALL points
                dgPoints.ItemsSource = null;  // Clear existing
                // A new list is built on every call, so the grid regenerates its rows from fresh
                // PointGridItem objects.
                dgPoints.ItemsSource = gridItems;

                // Apply styling after data is set
                SetupDataGridStyling();

                Proc_Data.Log.Info("Analysis results displayed - all points shown", "ProcMainControl");

                // Final count verification
                Proc_Data.Log.Info($"Final verification - Included: {includedCount}, Removed: {removedCount}, Forced: {forcedCount}", "ProcMainControl");
            }
            catch (Exception ex)
            {
                Proc_Data.Log.Error($"Error displaying results: {ex.Message}", "ProcMainControl");
            }
        }

        /// <summary>
        /// Handles the header "select all" checkbox by copying its state onto the CheckBox found in
        /// each row.
        /// </summary>
        private void ChkHeader_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox cb)
                {
                    // An indeterminate (null) header state is treated as unchecked.
                    bool isChecked = cb.IsChecked ?? false;
                    
                    // Update all checkboxes in the DataGrid
                    foreach (var item in dgPoints.Items)
                    {
                        // ContainerFromItem returns null for rows not yet generated, such as rows
                        // scrolled out of view under virtualization. Such rows are brought into
                        // view so that their row is generated before it is set.
                        var row = dgPoints.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                        if (row == null)
                        {
                            // UpdateLayout forces the row to be generated right away, so the
                            // second lookup can find it. Because each missing row is scrolled into
                            // view in turn, the grid is left scrolled near the last item it had to
                            // generate.
                            dgPoints.ScrollIntoView(item);
                            dgPoints.UpdateLayout();
                            row = dgPoints.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                        }
                        if (row != null)
                        {
                            var rowCheckbox = FindVisualChild<CheckBox>(row);
                            if (rowCheckbox != null)
                            {
                                // Only the visual checkbox is set. A row whose CheckBox is not
                                // found is skipped without an error.
                                rowCheckbox.IsChecked = isChecked;
                            }
                        }
                    }
                    
                    Proc_Data.Log.Info("Select All set to: " + (isChecked ? "checked" : "unchecked"), "ProcMainControl");
                }
            }
            catch (Exception ex)
            {
                Proc_Data.Log.Error($"Error in header checkbox handler: {ex.Message}", "ProcMainControl");
            }
        }
        /// <summary>
        /// Builds a new row Style on every call and replaces RowStyle with it. The "Status"
        /// bindings resolve against each row's item, which is a PointGridItem when called from
        /// DisplayAnalysisResults.
        /// </summary>
        private void SetupDataGridStyling()
        {
            try
            {
                var rowStyle = new Style(typeof(DataGridRow));
                
                // Base style
                rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
                
                // Removed points - red text
                var removedTrigger = new DataTrigger
                {
                    Binding = new Binding("Status"),
                    Value = PointStatus.Removed
                };
                // Removed rows turn red and forced rows turn blue. Included rows, and any other
                // status, keep the black base foreground.
                removedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Red));
                rowStyle.Triggers.Add(removedTrigger);
                
                // Forced points - blue text
                var forcedTrigger = new DataTrigger
                {
                    Binding = new Binding("Status"),
                    Value = PointStatus.Forced
                };
                forcedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Blue));
                rowStyle.Triggers.Add(forcedTrigger);

                // Set available DataGrid properties
                dgPoints.RowStyle = rowStyle;
                // Extended mode lets Ctrl and Shift select several whole rows at once.
                dgPoints.SelectionMode = DataGridSelectionMode.Extended;
                dgPoints.SelectionUnit = DataGridSelectionUnit.FullRow;

                Proc_Data.Log.Info("DataGrid styling applied", "ProcMainControl");
            }
            catch (Exception ex)
            {
                Proc_Data.Log.Error($"Error setting up DataGrid styling: {ex.Message}", "ProcMainControl");
            }
        }

        /// <summary>
        /// Passing true switches to analysis mode, where the start button becomes "Next" and the
        /// iteration count is locked. Passing false switches back to setup mode. The null checks
        /// let each branch skip controls that do not exist yet.
        /// </summary>
        private void SetUIMode(bool analysisComplete)
        {
            try
            {
                if (analysisComplete)
                {
                    // Analysis mode
                    if (txtIterations != null) txtIterations.IsEnabled = false;
                    if (btnStartAnalysis != null)
                    {
                        btnStartAnalysis.Content = "Next";
                        btnStartAnalysis.ToolTip = "Proceed to next iteration";
                    }
                    
                    // Enable point selection and action buttons
                    if (btnInclude != null && !btnInclude.IsEnabled)
                    {
                        EnablePointSelection();
                    }
                    
                    Proc_Data.Log.Info("UI set to analysis mode", "ProcMainControl");
                }
                else
                {
                    // Setup mode
                    if (txtIterations != null) txtIterations.IsEnabled = true;
                    if (btnStartAnalysis != null)
                    {
                        btnStartAnalysis.Content = "Start Analysis";
                        btnStartAnalysis.ToolTip = "Start analyzing control points";
                    }
                    
                    // Disable point selection and action buttons during setup
                    if (btnInclude != null) btnInclude.IsEnabled = false;
                    if (btnRemove != null) btnRemove.IsEnabled = false;
                    if (btnForce != null) btnForce.IsEnabled = false;
                    
                    // Clear results grid during setup
                    if (dgPoints != null) dgPoints.ItemsSource = null;
                    
                    Proc_Data.Log.Info("UI set to setup mode", "ProcMainControl");
                }

                // This runs after either branch, so it sees the enabled states set above.
                UpdateButtonStates();
            }
            catch (Exception ex)
            {
                Proc_Data.Log.Error($"Error setting UI mode: {ex.Message}", "ProcMainControl");
            }
        }

        /// <summary>
        /// Returns the controller and every input and result field to their defaults. Unlike the
        /// other methods here, it rethrows after logging, so a caller can see that the reset
        /// failed.
        /// </summary>
        private void ResetAnalysis()
        {
            try
            {
                Proc_Data.Log.Info("Starting ResetAnalysis", "ProcMainControl");

                // Reset controller state
                _procController.ClearAnalysisState();

                // Clear all result text boxes
                if (txtInitialResults != null) txtInitialResults.Clear();
                if (txtCurrentResiduals != null) txtCurrentResiduals.Clear();
                if (txtCurrentTransform != null) txtCurrentTransform.Clear();

                // Clear the DataGrid
                if (dgPoints != null)
                {
                    dgPoints.ItemsSource = null;
                }

                // Reset controls to defaults
                if (chkIncludeScale != null) chkIncludeScale.IsChecked = true;
                // The defaults are one iteration, a threshold of "3.0" and scale included.
                if (txtIterations != null) txtIterations.Text = "1";
                if (txtThreshold != null) txtThreshold.Text = "3.0";
                
                // Set filter to MAD (Median Absolute Deviation)
                if (cboFilterModel != null)
                {
                    // With no items loaded, the current selection is left untouched.
                    if (cboFilterModel.Items.Count > 0)
                    {  // Only if items are loaded
                        bool found = false;
                        foreach (var item in cboFilterModel.Items)
                        {
                            // The match is on the exact Content text and only ComboBoxItem entries
                            // are checked. That text must stay the same as the MAD case in
                            // CboFilterModel_SelectionChanged.
                            if (item is ComboBoxItem comboItem && comboItem.Content.ToString() == "MAD (Median Absolute Deviation)")
                            {
                                cboFilterModel.SelectedItem = comboItem;
                                found = true;
                                break;
                            }
                        }
                        
                        // If MAD not found, select first item
                        if (!found && cboFilterModel.Items.Count > 0)
                        {
                            // If no entry matches the MAD label, the first entry is used so that a
                            // filter is always selected.
                            cboFilterModel.SelectedIndex = 0;
                        }
                    }
                }

                // Reset buttons
                if (btnInclude != null) btnInclude.IsEnabled = false;
                if (btnRemove != null) btnRemove.IsEnabled = false;
                if (btnForce != null) btnForce.IsEnabled = false;
                
                // Reset results tab if it exists
                if (tabPointAnalysis != null)
                {
                    tabPointAnalysis.Header = "Results";
                }

                // Set UI state
                SetUIMode(false);

                Proc_Data.Log.Info("Analysis state reset complete", "ProcMainControl");
            }
            catch (Exception ex)
            {
                Proc_Data.Log.Error($"Error resetting: {ex.Message}", "ProcMainControl");
                throw;  // Rethrow to let caller know something went wrong
            }
        }

        /// <summary>
        /// Maps the chosen label to a ResidualFilter.FilterType and sends it to _procController. If
        /// the label matches none of the cases, the controller keeps its previous filter, but the
        /// steps after the switch still run.
        /// </summary>
        private void CboFilterModel_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                // A selected item that is not a ComboBoxItem gives null here, and the handler then
                // does nothing.
                var selectedItem = cboFilterModel.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (selectedItem != null)
                {
                    Proc_Data.Log.Info($"Filter selected: {selectedItem.Content}", "ProcMainControl");
                    var filterType = selectedItem.Content.ToString();
                    
                    // Map UI selection to ResidualFilter.FilterType enum
                    switch (filterType)
                    {
                        case "MAD (Median Absolute Deviation)":
                            _procController.SetFilterMethod(Proc.ResidualFilter.FilterType.MAD);
                            break;
                        case "Standard Deviation":
                            _procController.SetFilterMethod(Proc.ResidualFilter.FilterType.StdDev);
                            break;
                        case "IQR (Interquartile Range)":
                            _procController.SetFilterMethod(Proc.ResidualFilter.FilterType.IQR);
                            break;
                    }
                    
                    // With results present, the fit is run again under the new method
                    var currentResults = _procController.GetIterationResults();
                    if (HasIterationResults()) ApplyFilterModelChange();
                    
                    // Update button state based on point selection
                    bool hasSelection = HasValidTargetSelection();
                    // The start button is only ever enabled here, never disabled, even when there
                    // is no valid selection.
                    if (hasSelection)
                    {
                        btnStartAnalysis.IsEnabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Proc_Data.Log.Error($"Error handling filter model selection: {ex.Message}", "ProcMainControl");
            }
        }


        /// <summary>
        /// Sends the scale option to _procController straight away. Only the start button and the
        /// status prompt depend on there being a valid target selection.
        /// </summary>
        private void ChkIncludeScale_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                // An indeterminate checkbox counts as including scale. The header checkbox handler
                // treats the same state as unchecked.
                bool isChecked = chkIncludeScale.IsChecked ?? true;
                Proc_Data.Log.Info($"Scale setting changed to: {isChecked}", "ProcMainControl");
                _procController.SetIncludeScale(isChecked);
                
                // Enable start button if points are selected
                bool hasSelection = HasValidTargetSelection();
                if (hasSelection)
                {
                    btnStartAnalysis.IsEnabled = true;
                    UpdateStatus("Scale setting changed. Click Start to apply.");
                }
            }
            catch (Exception ex)
            {
                Proc_Data.Log.Error($"Error handling scale change: {ex.Message}", "ProcMainControl");
            }
        }
    }
}
#pragma warning restore CS1591
