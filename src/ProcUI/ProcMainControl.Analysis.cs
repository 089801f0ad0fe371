/*
 * Runs one analysis pass and keeps the per-model options panel in step with the model chosen in
 * the window. CorrelatePoints builds an options dictionary from the window and ModelRegistry,
 * correlates _referencePoints against _testPoints, and stores the result in _correlationResult and
 * in _procController. It then calls PerformProcrustesAnalysis, which sets up the residual filter,
 * runs the iterations and hands off to RunAnalysis for viewports, graphics, the results tab and
 * the completion message. The first two stages wrap and rethrow errors, while RunAnalysis reports
 * its own errors in a dialog. A model change in the combo box goes through
 * SwitchModelOptionsPanel, then UpdateCheckboxesFromModel, and both read and write the shared
 * ModelRegistry.LastUsedOptions dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Proc;
using Proc_Data;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices;
using PointPairing;
using PointCorrelationModels = PointPairing.PointCorrelationModels;
using PointPairing.PointCorrelationModels;

namespace ProcUI
{
    // Procrustes Analysis UI
    public partial class ProcMainControl : UserControl
    {
        #region Core Analysis Methods

        // Establishes correlation between point sets
        private void CorrelatePoints()
        {
            // Every failure in here is rewrapped, including the "no matches" check and anything
            // thrown later by PerformProcrustesAnalysis. A Procrustes failure therefore reaches
            // the caller as "Point correlation failed: ProcMainControl :
            // PerformProcrustesAnalysis: Procrustes analysis failed: ...".
            try
            {
                // Log directly to verify logging works
                Proc_Data.Log.Info("========== Starting New Analysis Session ==========");

                // First ensure models are initialized
                PointCorrelationModels.ModelInitializer.EnsureInitialized();

                // Get current options from the model registry
                var currentOptions = PointCorrelationModels.ModelRegistry.LastUsedOptions ?? new Dictionary<string, object>();

                // The model chosen in the window, else the one saved last
                string modelName = (cboCorrelationModel.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                    ?? PointCorrelationModels.ModelRegistry.GetOption<string>("ModelType");
                // When LastUsedOptions is not null, currentOptions is that same dictionary object
                // rather than a copy, so these writes also change the registry's saved options.
                // With no combo box selection (or an item without a Tag), the saved "ModelType"
                // option is used instead.
                currentOptions["ModelType"] = modelName;

                // Carry the current option flags into the options
                currentOptions["UseKDTree"] = PointCorrelationModels.ModelRegistry.GetOption<bool>("UseKDTree");
                // These flags are read through ModelRegistry.GetOption rather than from the
                // window's check boxes, so the coordinator gets whatever the registry currently
                // holds.
                currentOptions["UseTriangleChains"] = PointCorrelationModels.ModelRegistry.GetOption<bool>("UseTriangleChains");
                currentOptions["UsePrefilter"] = PointCorrelationModels.ModelRegistry.GetOption<bool>("UsePrefilter");

                // Create and use the coordinator directly
                var coordinator = new PointCorrelationCoordinator();
                // The field is assigned before validation, so after a failed check it still holds
                // the null or empty result.
                _correlationResult = coordinator.CorrelatePointsWithOptions(
                    _referencePoints, _testPoints, modelName, currentOptions);

                // Validate correlation results
                if (_correlationResult == null || _correlationResult.ReferencePoints == null ||
                    _correlationResult.ReferencePoints.Count == 0)
                {
                    // The three tests run left to right, so Count is only read once the result and
                    // its ReferencePoints list are known to be non-null.
                    throw new InvalidOperationException("Point correlation produced no matches.");
                }

                // Pairing runs on the validated result before the controller receives it, so the
                // controller gets the result after this step.
                PairCorrelatedPoints(_correlationResult);

                // Transfer results to the controller after validation
                _procController.SetCorrelationResult(_correlationResult);
                // Reached only when at least one reference point was matched; the count logged is
                // ReferencePoints.Count.
                Log.Info($"Successfully correlated {_correlationResult.ReferencePoints.Count} points using {modelName}");

                // Continue with Procrustes only if we have valid correlation results
                PerformProcrustesAnalysis();
            }
            // Propagate exceptions
            catch (Exception ex)
            {
                // Only the message is logged here; the original exception travels on as the inner
                // exception of the rethrow.
                Proc_Data.Log.Error("ProcMainControl.CorrelatePoints: Error during point correlation: " + ex.Message);
                throw new InvalidOperationException("Point correlation failed: " + ex.Message, ex);
            }
        }

        // Runs Procrustes analysis
        private void PerformProcrustesAnalysis()
        {
            // Any exception from filter setup, the iterations or the results check is logged and
            // rethrown wrapped; exceptions inside RunAnalysis never arrive here because it catches
            // its own.
            try
            {
                Proc_Data.Log.Info("ProcMainControl: Executing iterative analysis");

                // Configure ResidualFilter
                bool configSuccessfull = ConfigureResidualFilter();

                // A false return from ConfigureResidualFilter stops the run before any parameters
                // are set or iterations run.
                if (!configSuccessfull)
                {
                    throw new InvalidOperationException("ProcMainControl : PerformProcrustesAnalysis: ResidualFilter configuration failed.");
                }

                // This must come before RunIterativeAnalysis so the iterations use the window's
                // filter settings. The count read next comes from txtIterations only when it
                // parses to a positive integer: "5" gives 5, while "0", "-2", "abc" or an empty
                // box fall back to the "AdvancedRefinementIterations" setting.
                SetProcrustesParameters(); // Set parameters before running iterations

                // Get iteration count from the window, else from settings
                int iterations = int.TryParse(txtIterations.Text, out int uiIterations) && uiIterations > 0
                    ? uiIterations : PointCorrelationModels.ModelRegistry.GetOption<int>("AdvancedRefinementIterations");

                // Run the iterative analysis
                _procController.RunIterativeAnalysis(iterations);

                // Verify iteration results
                List<ProcrustesResult> iterationResults = _procController.GetIterationResults();
                // Results are read back from the controller. A null or empty list aborts before
                // RunAnalysis, so no viewports are cleared and no completion message appears.
                if (iterationResults == null || iterationResults.Count == 0)
                {
                    throw new InvalidOperationException("ProcMainControl : PerformProcrustesAnalysis: No iteration results were generated." +
                    "Check if ProcrustesAnalyzer is correctly implemented and returning results.");
                }

                // This logs the requested iteration count, not the number of results returned.
                Proc_Data.Log.Info("ProcMainControl: " + iterations + " iterations completed successfully");

                // RunAnalysis does not rethrow, so once this call starts,
                // PerformProcrustesAnalysis and CorrelatePoints both return normally even if
                // output generation fails.
                RunAnalysis();
            }
            // Propagate exceptions
            catch (Exception ex)
            {
                // The message is logged here, and the same text is wrapped again by
                // CorrelatePoints' catch.
                Proc_Data.Log.Error("ProcMainControl : PerformProcrustesAnalysis: Error during iterative analysis: " + ex.Message);
                throw new InvalidOperationException("ProcMainControl : PerformProcrustesAnalysis: Procrustes analysis failed: " + ex.Message, ex);
            }
        }

        #endregion

        #region Helper Methods

        // Configures ResidualFilter based on model options
        private void SetProcrustesParameters()
        {
            // Initialisation is ensured before any registry-backed options are read or applied.
            PointCorrelationModels.ModelInitializer.EnsureInitialized();

            // Set filter mode, scale and threshold from the window's controls
            UpdateFilterOptions();
            // The options are read back from the controller after UpdateFilterOptions, so the log
            // shows the values the iterations will actually use, not the raw window text.
            var filterOptions = _procController.GetFilterOptions();

            // The prefix names PerformProcrustesAnalysis because that is where this method is
            // called from.
            Proc_Data.Log.Info($"ProcMainControl : PerformProcrustesAnalysis: ResidualFilter configuration: Filter Multiplyer = {filterOptions.Threshold} Method = {filterOptions.FilterMethod}");
        }

        // Generates outputs and visualizations
        private void RunAnalysis()
        {
            // Failures in any output step are logged, put in the status bar and shown as a warning
            // dialog, then swallowed, so the analysis results held by the controller are left as
            // they are.
            try
            {
                Proc_Data.Log.Info("Starting analysis results processing");

                // The viewports are cleared and graphics settings applied before results are
                // updated and before the graphics block below, so new drawing starts from emptied
                // viewports.
                ClearViewports();
                ApplyGraphicsConfiguration();
                UpdateMainResults();

                // Switch to Output tab
                if (mainTabControl != null && tabPointAnalysis != null)
                {
                    // The tab switch is skipped silently if either control is null; the rest of
                    // the output still runs.
                    mainTabControl.SelectedItem = tabPointAnalysis;
                }

                // With graphics disabled, drawing, the point data refresh and the AutoCAD
                // regeneration are skipped, but the completion dialog and status updates still
                // appear.
                if (_graphicsEnabled)
                {
                    DisplayAnalysisGraphics();
                    RefreshPointData();

                    // The active AutoCAD document is used so that Regen redraws the drawing the
                    // new graphics were added to.
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                    // Get the editor for the document
                    Autodesk.AutoCAD.EditorInput.Editor editor = doc.Editor;

                    // Force a regeneration of the entire display
                    editor.Regen();
                }

                // Show alert to user for confirmation
                System.Windows.MessageBox.Show(
                    $"Analysis completed successfully!\n" +
                    $"Points correlated: {_correlationResult.ReferencePoints.Count}\n" +
                    $"Iterations completed: {_procController.GetIterationResults().Count}",
                    "Analysis Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The status text is set first and the status bar refreshed after, and the error
                // path below follows the same order.
                UpdateStatus("********** Analysis Process Completed Successfully **********");
                UpdateStatusBar();

                // Log successful completion
                Proc_Data.Log.Info("********** Analysis Process Completed Successfully **********");
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace, unlike the catch in
                // SwitchModelOptionsPanel.
                Proc_Data.Log.Error($"Error processing analysis results: {ex.Message}");

                UpdateStatus("Error processing analysis results");
                UpdateStatusBar();

                // Show alert to user
                System.Windows.MessageBox.Show(
                    $"Error processing analysis results: {ex.Message}",
                    "Analysis Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        #endregion

        #region UI Event Handlers

        /// <summary>
        /// Shows the options grid for modelType inside modelOptionsContainer, records the type as
        /// "ModelType" in LastUsedOptions and syncs the check boxes. If the type is unknown or its
        /// grid field is null, the method returns after the container has already been cleared, so
        /// the container stays empty and LastUsedOptions is not updated. Errors are shown in a
        /// dialog and not rethrown.
        /// </summary>
        private void SwitchModelOptionsPanel(string modelType)
            {
                try
                {
                    Proc_Data.Log.Debug($"[OPTIONS] SwitchModelOptionsPanel called for: {modelType}");
                    Proc_Data.Log.Debug($"[OPTIONS] Current LastUsedOptions: {(ModelRegistry.LastUsedOptions == null ? "null" : "not null")}");

                    // Get reference to the container
                    if (modelOptionsContainer == null)
                    {
                        // Returning here leaves the current panel and LastUsedOptions unchanged.
                        Proc_Data.Log.Error("[OPTIONS] modelOptionsContainer is null - cannot swap panels!");
                        return;
                    }

                    // Clear the container first
                    modelOptionsContainer.Content = null;
                    Proc_Data.Log.Debug("[OPTIONS] Cleared modelOptionsContainer.Content");

                    // Remains null unless the switch below matches one of its cases.
                    Grid optionsGrid = null;

                    Proc_Data.Log.Debug($"[OPTIONS] Matching model type: '{modelType}'");

                    // The match is exact and case-sensitive, and there is no default branch. For
                    // example, "KDTreeMatching" selects gridOptionsKDTreeOnly, while
                    // "kdtreematching" matches nothing and leads to the warning below.
                    switch (modelType)
                    {
                        case "KDTreeTriangleMatching":
                            Proc_Data.Log.Debug($"[OPTIONS] Matched KDTreeTriangleMatching - gridOptionsKDTree exists? {(gridOptionsKDTree == null ? "null" : "not null")}");
                            optionsGrid = gridOptionsKDTree;
                            break;
                        case "UnorderedTriangleMatching":
                            Proc_Data.Log.Debug($"[OPTIONS] Matched UnorderedTriangleMatching - gridOptionsUnordered exists? {(gridOptionsUnordered == null ? "null" : "not null")}");
                            optionsGrid = gridOptionsUnordered;
                            break;
                        case "KDTreeMatching":
                            Proc_Data.Log.Debug($"[OPTIONS] Matched KDTreeMatching - gridOptionsKDTreeOnly exists? {(gridOptionsKDTreeOnly == null ? "null" : "not null")}");
                            optionsGrid = gridOptionsKDTreeOnly;
                            break;
                        case "StepwiseMatching":
                            Proc_Data.Log.Debug($"[OPTIONS] Matched StepwiseMatching - gridOptionsStepwise exists? {(gridOptionsStepwise == null ? "null" : "not null")}");
                            optionsGrid = gridOptionsStepwise;
                            break;
                        case "ExtendedMatching":
                            Proc_Data.Log.Debug($"[OPTIONS] Matched ExtendedMatching - gridOptionsExtended exists? {(gridOptionsExtended == null ? "null" : "not null")}");
                            optionsGrid = gridOptionsExtended;
                            break;
                    }

                    // This covers both an unmatched model type and a matched grid field that is
                    // null.
                    if (optionsGrid == null)
                    {
                        Proc_Data.Log.Warning($"[OPTIONS] ModelOptions grid is null for model type: {modelType}. Panel not visible");
                        return;
                    }

                    Proc_Data.Log.Debug("[OPTIONS] Found options grid");

                    // Check if the grid currently has a parent before trying to remove it
                    if (optionsGrid.Parent != null)
                    {
                        // A WPF element can have only one logical parent, so a grid still held by
                        // a Panel or ContentControl has to be detached before it can become the
                        // container's Content. Parents of other types are not detached here.
                        Proc_Data.Log.Debug($"[OPTIONS] Options grid parent type: {optionsGrid.Parent.GetType().Name}");

                        if (optionsGrid.Parent is Panel parentPanel)
                        {
                            parentPanel.Children.Remove(optionsGrid);
                        }
                        else if (optionsGrid.Parent is ContentControl parentControl)
                        {
                            parentControl.Content = null;
                        }
                    }

                    // Add the selected panel to the container
                    modelOptionsContainer.Content = optionsGrid;
                    Proc_Data.Log.Debug($"[OPTIONS] Set modelOptionsContainer.Content to the options grid");

                    // Update LastUsedOptions to match the current panel selection
                    if (ModelRegistry.LastUsedOptions == null)
                    {
                        Proc_Data.Log.Debug($"[OPTIONS] LastUsedOptions was null, creating new dictionary");
                        ModelRegistry.LastUsedOptions = new Dictionary<string, object>();
                    }

                    // This write is skipped on every early return above, which is why the
                    // selection handler writes the same key again.
                    ModelRegistry.LastUsedOptions["ModelType"] = modelType;
                    Proc_Data.Log.Debug($"[OPTIONS] Updated LastUsedOptions['ModelType'] to: {modelType}");

                    UpdateStatusBar($"Switched to model options for {modelType}");

                    // The check boxes are synced only after "ModelType" has been stored.
                    UpdateCheckboxesFromModel(modelType);
                }
                catch (Exception ex)
                {
                    // Exceptions end here and are not rethrown, so the selection handler's own
                    // catch only sees errors raised outside this method.
                    System.Diagnostics.Debug.WriteLine($"[OPTIONS] ERROR in SwitchModelOptionsPanel: {ex.Message}");
                    Proc_Data.Log.Error($"[OPTIONS] Error in SwitchModelOptionsPanel: {ex.Message}");
                    Proc_Data.Log.Error($"[OPTIONS] Exception details: {ex.StackTrace}");
                    MessageBox.Show($"Error switching model options: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

        // Updates checkbox states from the selected model options
        private void UpdateCheckboxesFromModel(string modelType)
        {
            // Without an options dictionary, the check boxes and the enabled state of their
            // controls are left as they are.
            if (ModelRegistry.LastUsedOptions == null)
                return;

            // Only ExtendedMatching loads chkUseKDTree from the registry; for other models it
            // keeps its current state, and that state still drives EnableTextContent below.
            if (modelType == "ExtendedMatching")
            {
                chkUseKDTree.IsChecked = ModelRegistry.GetOption<bool>("UseKDTree");
            }

            // Update Use Triangle Chains checkbox
            chkUseTriangleChains.IsChecked = ModelRegistry.GetOption<bool>("UseTriangleChains");

            // Update Use Prefilter checkbox
            chkUsePrefilter.IsChecked = ModelRegistry.GetOption<bool>("UsePrefilter");

            // Also update the UI controls to match
            EnableTriangle(chkUseTriangleChains.IsChecked.GetValueOrDefault());
            // GetValueOrDefault turns an indeterminate (null) check state into false, which
            // disables the related controls.
            EnablePrefilterControls(chkUsePrefilter.IsChecked.GetValueOrDefault());
            // This uses chkUseKDTree's current state, whether or not it was refreshed above.
            EnableTextContent(chkUseKDTree.IsChecked.GetValueOrDefault());
        }

        // Switches options panel when model selection changes
        private void cboCorrelationModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Exceptions from the cast or Tag access below are caught here and shown in an
                // error dialog.
                try
                {
                    // A null selection is ignored, leaving the current panel and options
                    // unchanged.
                    if (cboCorrelationModel.SelectedItem != null)
                    {
                        // The cast throws if the item is not a ComboBoxItem, and ToString throws
                        // if its Tag is null; both cases end in the catch below.
                        string selectedModelType = ((ComboBoxItem)cboCorrelationModel.SelectedItem).Tag.ToString();

                        // Panel switching handles its own errors, so execution continues to the
                        // registry write below even if the switch failed or returned early.
                        SwitchModelOptionsPanel(selectedModelType);

                        // Save to registry
                        if (ModelRegistry.LastUsedOptions == null)
                        {
                            ModelRegistry.LastUsedOptions = new Dictionary<string, object>();
                        }

                        // This still records the type after SwitchModelOptionsPanel returned early
                        // for an unknown type or a null container, so LastUsedOptions always
                        // reflects the selection made here.
                        ModelRegistry.LastUsedOptions["ModelType"] = selectedModelType;

                        // Log for verification
                        Proc_Data.Log.Debug($"[OPTIONS] Updated LastUsedOptions['ModelType'] to: {selectedModelType}");
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Error switching model options: {ex.Message}",
                                       "Error",
                                       MessageBoxButton.OK,
                                       MessageBoxImage.Error);
                }
            }

        #endregion


        // Creates options panel for filter settings
        private Grid CreateFilterOptionsPanel() 
{
    // Builds a four-row filter options grid (title, method drop-down, multiplier label, input box)
    // whose initial values come from the "FilterMode" and "AdvancedRefinementThreshold" registry
    // options. The grid is returned without being attached to the window.
    Grid optionsPanel = new Grid();
    optionsPanel.Margin = new Thickness(5);

    // Add rows for layout
    optionsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    // There is one Auto-height row for each of the four children, placed at rows 0 to 3.
    optionsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    optionsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    optionsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

    // Ensure models are initialized
    PointCorrelationModels.ModelInitializer.EnsureInitialized();

    // Get current values
    string selectedMethod = PointCorrelationModels.ModelRegistry.GetOption<string>("FilterMode");
    // This value becomes the text box's starting text.
    double currentValue = PointCorrelationModels.ModelRegistry.GetOption<double>("AdvancedRefinementThreshold");

    // Title label
    Label titleLabel = new Label { Content = "Outlier Filter Method:", Margin = new Thickness(0, 5, 0, 0) };
    Grid.SetRow(titleLabel, 0);
    optionsPanel.Children.Add(titleLabel);

    // Dropdown to select filter method
    ComboBox methodSelector = new ComboBox 
    { 
        Margin = new Thickness(0, 0, 0, 5),
        Name = "cboFilterMethod"
    };
    // IsSelected is true only for the item whose stored FilterMode matches exactly, so a value
    // such as "mad" or an empty string leaves neither item selected.
    methodSelector.Items.Add(new ComboBoxItem { Content = "Median Absolute Deviation (MAD)", IsSelected = selectedMethod == "MAD" });
    methodSelector.Items.Add(new ComboBoxItem { Content = "Box-Whisker Filter", IsSelected = selectedMethod == "BoxWhisker" });
    // Row 1 puts the drop-down directly under its title.
    Grid.SetRow(methodSelector, 1);
    optionsPanel.Children.Add(methodSelector);

    // Label for threshold input
    Label thresholdLabel = new Label { Content = "Filter Multiplier:", Margin = new Thickness(0, 5, 0, 0) };
    Grid.SetRow(thresholdLabel, 2);
    optionsPanel.Children.Add(thresholdLabel);

    // Input box for manual value entry
    StackPanel inputPanel = new StackPanel 
    { 
        Orientation = Orientation.Horizontal, 
        Margin = new Thickness(0, 0, 0, 5) 
    };
    // The StackPanel takes row 3 and carries the text box, so the text box's own position comes
    // from its parent panel.
    Grid.SetRow(inputPanel, 3);
    // currentValue.ToString() uses the current culture, so 2.5 can appear as "2,5" where a comma
    // is the decimal separator.
    TextBox manualInputBox = new TextBox 
    { 
        Width = 100, 
        Text = currentValue.ToString(),
        Name = "txtFilterThreshold"
    };
    // The text box is added to the horizontal StackPanel, and that panel, not the text box, is
    // added to the grid.
    inputPanel.Children.Add(manualInputBox);
    optionsPanel.Children.Add(inputPanel);

    // The caller decides where the returned grid is placed in the window.
    return optionsPanel;
}
    }
}
