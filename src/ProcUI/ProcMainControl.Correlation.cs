/*
 * Runs a point correlation from the panel's settings and shows the outcome in the lists, status
 * texts and drawing. The correlate button handler extracts points and checks that both sets have
 * at least three. It then builds an options dictionary from the checkboxes, the per-model option
 * panels and the KD-tree, triangle-chain and prefilter fields, and saves it to ModelRegistry. Next
 * it runs PointCorrelationCoordinator and pairs the copied result. UpdateCorrelationResultsList
 * later reads the _correlationResult and _correlateStopwatch set by that handler. CreateFallbackUI
 * separately builds a small settings grid filled from registry defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Proc_Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;
using PointPairing;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Window = System.Windows.Window;
using System.Windows.Media;
using AdWindow = Autodesk.AutoCAD.Windows.Window;
using PointPairing.PointCorrelationModels;

namespace ProcUI
{
    /// <summary>
    /// Interaction logic for ProcMainControl.xaml
    /// </summary>
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// Returns a grid of three label and input pairs filled from ModelRegistry defaults. If
        /// initialization or any registry read throws, the catch adds a red notice without
        /// Grid.SetRow, so it sits in row 0 alongside any controls added before the failure.
        /// </summary>
        private Grid CreateFallbackUI()
        {
            Grid fallbackGrid = new Grid();
            fallbackGrid.Margin = new Thickness(5);

            // Six auto-height rows, one per child in order: scale label 0, scale combo 1, distance
            // label 2, distance box 3, threshold label 4, threshold box 5.
            fallbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fallbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fallbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fallbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fallbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fallbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            try
            {
                // Ensure model is initialized
                ModelInitializer.EnsureInitialized();

                // Get defaults from registry
                string defaultModel = ModelRegistry.GetOption<string>("DefaultModel");
                // GetOption<double> results are shown below through ToString(), which uses the
                // current culture's number format, so the decimal separator follows the user's
                // locale.
                double defaultMaxDistance = ModelRegistry.GetOption<double>("DefaultTriangleMaxSideDistance");
                double defaultMatchThreshold = ModelRegistry.GetOption<double>("DefaultMatchThreshold");

                // Scale label
                Label scaleLabel = new Label
                {
                    Content = "Scale:",
                    Margin = new Thickness(0, 5, 0, 0)
                };
                Grid.SetRow(scaleLabel, 0);
                fallbackGrid.Children.Add(scaleLabel);

                // Scale combo
                ComboBox scaleCombo = new ComboBox
                {
                    Margin = new Thickness(0, 0, 0, 5),
                    Name = "cboScale"
                };
                // Selection follows the registry text exactly: "mm" selects Millimeters, "in"
                // selects Inches, and any other value leaves the combo with nothing selected.
                scaleCombo.Items.Add(new ComboBoxItem { Content = "Millimeters", IsSelected = defaultModel == "mm" });
                scaleCombo.Items.Add(new ComboBoxItem { Content = "Inches", IsSelected = defaultModel == "in" });
                Grid.SetRow(scaleCombo, 1);
                fallbackGrid.Children.Add(scaleCombo);

                // Max distance label
                Label maxDistLabel = new Label
                {
                    Content = "Maximum Side Distance for Triangles:",
                    Margin = new Thickness(0, 5, 0, 0)
                };
                Grid.SetRow(maxDistLabel, 2);
                fallbackGrid.Children.Add(maxDistLabel);

                // Max distance textbox
                TextBox maxDistText = new TextBox
                {
                    Margin = new Thickness(0, 0, 0, 5),
                    Text = defaultMaxDistance.ToString(),
                    Name = "txtMaxSideDistance"
                };
                Grid.SetRow(maxDistText, 3);
                fallbackGrid.Children.Add(maxDistText);

                // Match threshold label
                Label thresholdLabel = new Label
                {
                    Content = "Match Threshold:",
                    Margin = new Thickness(0, 5, 0, 0)
                };
                Grid.SetRow(thresholdLabel, 4);
                fallbackGrid.Children.Add(thresholdLabel);

                // Threshold textbox
                TextBox thresholdText = new TextBox
                {
                    Margin = new Thickness(0, 0, 0, 5),
                    Text = defaultMatchThreshold.ToString(),
                    Name = "txtMatchThreshold"
                };
                Grid.SetRow(thresholdText, 5);
                fallbackGrid.Children.Add(thresholdText);
            }
            catch (Exception ex)
            {
                // If anything fails, show an error message
                Log.Error("Error creating fallback UI: " + ex.Message, "UI");

                // Shown instead of the missing inputs; the method still returns the grid, so
                // callers always get a non-null element.
                TextBlock errorText = new TextBlock
                {
                    Text = "Error loading controls. Using default settings.",
                    Foreground = Brushes.Red,
                    Margin = new Thickness(10),
                    TextWrapping = TextWrapping.Wrap
                };
                fallbackGrid.Children.Add(errorText);
            }

            return fallbackGrid;
        }

        /// <summary>
        /// Drives one full correlation run: extract, validate, gather options, persist, correlate,
        /// pair, publish, display. Any exception from these steps is caught at the end and reported
        /// in a message box, so a failure never reaches the WPF dispatcher.
        /// </summary>
        private void btnCorrelate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Extract points first
                ExtractPoints();

                // Check if we have enough points to correlate
                if (_referencePoints == null || _referencePoints.Count < 3 ||
                    _testPoints == null || _testPoints.Count < 3)
                {
                    // A null collection counts the same as one with fewer than three points;
                    // either set being short stops the run before any options are saved.
                    MessageBox.Show("You need at least 3 points in both collections to correlate.",
                        "Insufficient Points", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Update status
                UpdateStatus("Correlating points...");

                // Get correlation model from UI
                if (cboCorrelationModel.SelectedItem == null)
                {
                    // By now the status already reads "Correlating points...", and returning here
                    // leaves that text in place.
                    MessageBox.Show("Please select a correlation model.", "Selection Required",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The item's Tag holds the model key used by AddModelSpecificOptions, such as
                // "Scaled", "Level0Triangle" or "EnhancedResiduals". A non-ComboBoxItem or a null
                // Tag throws here, and the catch reports it as a failed correlation.
                string selectedModel = ((cboCorrelationModel.SelectedItem as ComboBoxItem).Tag).ToString();

                // Create options dictionary
                var options = new Dictionary<string, object>
                {
                    // Common options
                    { "UseTriangleChains", chkUseTriangleChains.IsChecked.GetValueOrDefault() },
                    { "UseKDTree", chkUseKDTree.IsChecked.GetValueOrDefault() },
                    { "UsePrefilter", chkUsePrefilter.IsChecked.GetValueOrDefault() },

                    // Model selection
                    { "SelectedModel", selectedModel }
                };

                // Add model-specific options
                AddModelSpecificOptions(selectedModel, options);

                // Save options to registry for persistence
                ModelRegistry.SaveOptions(options);

                // Create debug information
                CreateDebugVisualization(selectedModel, options);

                // Start timing
                _correlateStopwatch = Stopwatch.StartNew();

                // Use the uber-coordinator for correlation
                var coordinator = new PointCorrelationCoordinator();

                // Use the SelectedModel option
                string modelType = selectedModel;
                // By this point the options have already been written to ModelRegistry, so they
                // persist even if this call throws. The stopwatch started just before covers this
                // call, the result copy and PairCorrelatedPoints.
                var result = coordinator.CorrelatePointsWithOptions(
                    _referencePoints,
                    _testPoints,
                    modelType,
                    options);

                // Create a NEW correlation result that properly copies everything
                _correlationResult = new PointCorrelationCoordinator.CorrelationResult
                {
                    ReferencePoints = result.ReferencePoints,
                    TestPoints = result.TestPoints,
                    AverageResidual = result.AverageResidual,
                    MaximumResidual = result.MaximumResidual,
                    ResidualStdDev = result.ResidualStdDev,
                    UsedModel = result.UsedModel
                };
                // The copy keeps only the two point lists, the three residual statistics and
                // UsedModel; any other property of the coordinator's result is left at its
                // default. Pairing then works on this copy, which is also what the controller and
                // lists receive.
                PairCorrelatedPoints(_correlationResult);

                // Stopped here so the elapsed time shown by UpdateCorrelationResultsList excludes
                // UI updates and drawing work.
                _correlateStopwatch.Stop();

                // Update the visualizer
                _procController.SetCorrelationResult(_correlationResult);
                // The controller must hold the new result before the reference list and correlated
                // state are refreshed from it.
                PopulateCorelRefPoints();
                SetCorrelatedState(true);

                // Log the correlation
                Log.Info($"Correlated {_correlationResult.ReferencePoints.Count} points", "CORRELATION");

                // Update results list
                UpdateCorrelationResultsList();

                // Enable reject button
                btnRejectPair.IsEnabled = true;

                // Update visualization if enabled
                if (_graphicsEnabled)
                {
                    // UpdateCorrelationResultsList, called above, already invokes
                    // DisplayCorrelationResults when graphics are enabled, so with graphics on the
                    // display runs twice per click; the Regen below then redraws the active
                    // document.
                    DisplayCorrelationResults(_correlationResult);

                    // Ensure changes are visible
                    Application.DocumentManager.MdiActiveDocument.Editor.Regen();
                    Log.Info("Visualization displayed in drawing", @"VISUALIZATION");
                }

                UpdateStatus("Correlation complete");
            }
            catch (Exception ex)
            {
                // Work done before the failure is kept. For example, if display fails,
                // _correlationResult and the controller already hold the new result and the reject
                // button is enabled.
                System.Windows.MessageBox.Show("Correlation failed: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                UpdateStatus("Correlation failed");
            }
        }

        /// <summary>
        /// Adds entries to the shared options dictionary. The switch handles the chosen model's
        /// panel, and the KD-tree, triangle-chain and prefilter blocks after it run for every
        /// model. A control that is not found, or text that fails double.TryParse, simply leaves
        /// its key out, so the coordinator sees that option as absent. An unknown model key adds
        /// nothing in the switch.
        /// </summary>
        private void AddModelSpecificOptions(string model, Dictionary<string, object> options)
        {
            switch (model)
            {
                case "Scaled":
                    // Options from the scale panel
                    if (_scaleOptionsPanel != null)
                    {
                        ComboBox scaleCombo = FindControl<ComboBox>(_scaleOptionsPanel, "cboScaleUnits");
                        TextBox maxDistText = FindControl<TextBox>(_scaleOptionsPanel, "txtMaxDistance");

                        if (scaleCombo != null)
                        {
                            // Index 0 maps to "mm"; any other index, including -1 when nothing is
                            // selected, maps to "in".
                            options["DefaultModel"] = scaleCombo.SelectedIndex == 0 ? "mm" : "in";
                        }

                        double scaleMaxDistance;
                        if (maxDistText != null && double.TryParse(maxDistText.Text, out scaleMaxDistance))
                        {
                            // This key can be overwritten later by the KD-tree block. For example,
                            // a scale panel value of 5 and a KD-tree distance of 2 leave
                            // DefaultMaxDistance at 2.
                            options["DefaultMaxDistance"] = scaleMaxDistance;
                        }
                    }
                    break;

                // Only the shared blocks after the switch contribute options for this model.
                case "Level0Quadrilateral":
                    // No additional options for this model
                    break;

                case "Level0Triangle":
                    // Options from the triangle panel
                    if (_triangleOptionsPanel != null)
                    {
                        TextBox toleranceText = FindControl<TextBox>(_triangleOptionsPanel, "txtTriangleTolerance");
                        CheckBox scaleInvarianceCheck = FindControl<CheckBox>(_triangleOptionsPanel, "chkUseScaleInvariance");

                        double tolerance;
                        if (toleranceText != null && double.TryParse(toleranceText.Text, out tolerance))
                        {
                            options["TriangleTolerance"] = tolerance;
                        }

                        if (scaleInvarianceCheck != null)
                        {
                            options["UseScaleInvariance"] = scaleInvarianceCheck.IsChecked.GetValueOrDefault();
                        }
                    }

                    // The chain fields are sent only when triangle chains are checked, so with the
                    // box cleared the coordinator gets none of these five keys for this model.
                    if (chkUseTriangleChains.IsChecked.GetValueOrDefault())
                    {
                        options["MinSharedEdges"] = _minSharedEdges;
                        options["MinAvgSimilarity"] = _minAvgSimilarity;
                        options["VerifyChainSimilarity"] = _verifyChainSimilarity;
                        options["VerifyStructuralSimilarity"] = _verifyStructuralSimilarity;
                        options["MaximumSideDistance"] = _maximumSideDistance;
                    }
                    break;

                case "EnhancedResiduals":
                    // Options from the residuals panel
                    if (_residualsOptionsPanel != null)
                    {
                        TextBox residualThresholdText = FindControl<TextBox>(_residualsOptionsPanel, "txtResidualThreshold");
                        TextBox outlierFactorText = FindControl<TextBox>(_residualsOptionsPanel, "txtOutlierFactor");
                        TextBox minInlierRatioText = FindControl<TextBox>(_residualsOptionsPanel, "txtMinInlierRatio");
                        TextBox convergenceText = FindControl<TextBox>(_residualsOptionsPanel, "txtConvergenceTolerance");
                        CheckBox weightingCheck = FindControl<CheckBox>(_residualsOptionsPanel, "chkUseWeighting");
                        TextBox structuralText = FindControl<TextBox>(_residualsOptionsPanel, "txtStructuralTolerance");
                        TextBox angleToleranceText = FindControl<TextBox>(_residualsOptionsPanel, "txtAngleTolerance");
                        CheckBox relaxedOptionsCheck = FindControl<CheckBox>(_residualsOptionsPanel, "chkRelaxedOptions");
                        TextBox similarityThresholdText = FindControl<TextBox>(_residualsOptionsPanel, "txtSimilarityThreshold");

                        double structural;
                        if (structuralText != null && double.TryParse(structuralText.Text, out structural))
                        {
                            // Here "StructuralTolerance" is stored as a parsed double.
                            options["StructuralTolerance"] = structural;
                        }

                        double angleTolerance;
                        if (angleToleranceText != null && double.TryParse(angleToleranceText.Text, out angleTolerance))
                        {
                            options["AngleTolerance"] = angleTolerance;
                        }

                        double residualThreshold;
                        if (residualThresholdText != null && double.TryParse(residualThresholdText.Text, out residualThreshold))
                        {
                            options["ResidualThreshold"] = residualThreshold;
                        }

                        double outlierFactor;
                        if (outlierFactorText != null && double.TryParse(outlierFactorText.Text, out outlierFactor))
                        {
                            options["OutlierFactor"] = outlierFactor;
                        }

                        double minInlierRatio;
                        if (minInlierRatioText != null && double.TryParse(minInlierRatioText.Text, out minInlierRatio))
                        {
                            options["MinInlierRatio"] = minInlierRatio;
                        }

                        double convergence;
                        if (convergenceText != null && double.TryParse(convergenceText.Text, out convergence))
                        {
                            options["ConvergenceTolerance"] = convergence;
                        }

                        if (weightingCheck != null)
                        {
                            options["UseWeighting"] = weightingCheck.IsChecked.GetValueOrDefault();
                        }

                        if (relaxedOptionsCheck != null)
                        {
                            options["RelaxedOptions"] = relaxedOptionsCheck.IsChecked.GetValueOrDefault();
                            Log.Debug($"RelaxedOptions checkbox state: {relaxedOptionsCheck.IsChecked}", "OPTIONS");
                        }

                        double similarityThreshold;
                        if (similarityThresholdText != null && double.TryParse(similarityThresholdText.Text, out similarityThreshold))
                        {
                            options["SimilarityThreshold"] = similarityThreshold;
                            Log.Debug($"Similarity threshold set to: {similarityThreshold}", "OPTIONS");
                        }
                    }

                    // Add options from Triangle UserControl if it's visible
                    if (chkUseTriangleChains.IsChecked.GetValueOrDefault())
                    {
                        // The caller already stored this checkbox value under UseTriangleChains,
                        // so these writes leave the same value in place.
                        options["UseTriangleChains"] = true;
                        options["MinSharedEdges"] = _minSharedEdges;
                        options["MinAvgSimilarity"] = _minAvgSimilarity;
                        options["VerifyChainSimilarity"] = _verifyChainSimilarity;
                        options["VerifyStructuralSimilarity"] = _verifyStructuralSimilarity;
                        options["MaximumSideDistance"] = _maximumSideDistance;
                    }
                    else
                    {
                        options["UseTriangleChains"] = false;
                    }
                    break;
            }

            // Add options from KD Tree UserControl if it's visible
            if (chkUseKDTree.IsChecked.GetValueOrDefault())
            {
                double maxDistance;
                // A parsed distance goes under both the legacy "DefaultMaxDistance" key and the
                // shared distance-threshold constant. If the text does not parse, neither key is
                // changed, but the tuning fields below are still added.
                if (double.TryParse(txtKDTreeDistance.Text, out maxDistance))
                {
                    options["DefaultMaxDistance"] = maxDistance;
                    options[CorrelationConstants.PARAM_DISTANCE_THRESHOLD] = maxDistance;
                }
                // New KD-tree parameters
                options["KDTreeOptimizedSearch"] = _kdTreeOptimizedSearch;
                options["KDTreePruningAngle"] = _kdTreePruningAngle;
                options["KDTreeEarlyTermination"] = _kdTreeEarlyTermination;
                options["KDTreeFineTuning"] = _kdTreeFineTuning;
                // From here the keys come from OptionNames constants rather than string literals,
                // so their text is defined outside this method.
                options[OptionNames.KDTreeOptions.OverlapRatio] = _kdTreeOverlapRatio;
                options[OptionNames.KDTreeOptions.MaxPointsToConsider] = _kdTreeMaxPoints;
                options[OptionNames.KDTreeOptions.UseAdaptiveRadius] = _useAdaptiveRadius;
                options[OptionNames.KDTreeOptions.AdaptiveRadiusFactor] = _adaptiveRadiusFactor;
            }

            // Options of the triangle chain dialog
            if (chkUseTriangleChains.IsChecked.GetValueOrDefault())
            {
                options[OptionNames.TriangleChainOptions.UseTriangleBinning] = _spatialIndexingEnabled;
                options[OptionNames.TriangleChainOptions.BinSize] = _spatialCellSize;
                options[OptionNames.TriangleChainOptions.CheckAdjacentBins] = _checkAdjacentCells;
                options[OptionNames.TriangleChainOptions.MinChainLength] = _minTriangleChainLength;
                // The angle threshold is read from its text box only when chains are on, and it is
                // skipped silently when the text is not a valid double.
                if (double.TryParse(txtAngleSimilarityThreshold.Text, out double angleThreshold)) options[OptionNames.CommonOptions.AngleSimilarityThreshold] = angleThreshold;
            }

            // The prefilter level and the values of its advanced settings dialog
            if (chkUsePrefilter.IsChecked.GetValueOrDefault())
            {
                // The selected item's Tag must name a PrefilterLevel member. No selection, or a
                // Tag that does not match a member, throws here, and btnCorrelate_Click catches it
                // before the options are saved.
                options["PrefilterLevel"] = Enum.Parse<PrefilterLevel>(((ComboBoxItem)cboPrefilterLevel.SelectedItem).Tag.ToString());
                // These four prefilter values come from ModelRegistry rather than from controls.
                // They are read before the caller's SaveOptions writes this run's options.
                options["PrefilterBinSize"] = ModelRegistry.GetOption<double>(OptionNames.LShapeOptions.BinSize);
                options["PrefilterMinMatches"] = ModelRegistry.GetOption<int>(OptionNames.CommonOptions.MinimumMatches);
                options["PrefilterDistanceTolerance"] = ModelRegistry.GetOption<double>(OptionNames.LShapeOptions.DistanceTolerance);
                options["PrefilterMinPoints"] = ModelRegistry.GetOption<int>(OptionNames.CommonOptions.MinPoints);
            }
        }

        /// <summary>
        /// Update correlation results display
        /// </summary>
        private void UpdateCorrelationResultsList()
        {
            // Without a result there is nothing to summarize; the lists and texts keep whatever
            // they showed before.
            if (_correlationResult == null)
                return;

            // Calculate statistics
            List<PointData> correlatedRefPoints = _correlationResult.ReferencePoints
                .Where(p => !p.IsUncorrelated && !p.IsRejected)
                .ToList();

            // Rejected and uncorrelated points are dropped from both lists, so statistics are
            // recomputed from per-point fResidual. They are not taken from the result's
            // AverageResidual, which lets a rejection change the numbers. Example: residuals 0.1,
            // 0.2 and 0.6 give an average of 0.3 and a maximum of 0.6.
            List<PointData> correlatedTestPoints = _correlationResult.TestPoints
                .Where(p => !p.IsUncorrelated && !p.IsRejected)
                .ToList();

            // Get the algorithm type for display
            string algorithmType = ExtractModelType(_correlationResult.UsedModel);

            // Update statistics
            double avgResidual = correlatedRefPoints.Count > 0 ? correlatedRefPoints.Average(p => p.fResidual) : 0;
            // Average and Max throw on an empty sequence, so when every point is rejected or
            // uncorrelated all three statistics fall back to 0.
            double maxResidual = correlatedRefPoints.Count > 0 ? correlatedRefPoints.Max(p => p.fResidual) : 0;
            double stdDev = correlatedRefPoints.Count > 0 ? CalculateStandardDeviation(correlatedRefPoints.Select(p => p.fResidual)) : 0;

            if (txtPointsAndTime != null)
            {
                // The time shown is from the last correlate click, so later calls after a
                // rejection repeat that same time with the new point count.
                txtPointsAndTime.Text = $"{correlatedRefPoints.Count} pts / {_correlateStopwatch.ElapsedMilliseconds}ms";
            }

            if (txtAvgResidual != null)
            {
                // The "0.###" format keeps at most three decimals and drops trailing zeros:
                // 0.12345 shows as "0.123" and 2 as "2".
                txtAvgResidual.Text = $"{avgResidual:0.###} avg / {maxResidual:0.###} max";
            }

            if (txtMaxResidual != null)
            {
                // This box gets the standard deviation; the maximum residual appears in
                // txtAvgResidual beside the average.
                txtMaxResidual.Text = $"{stdDev:0.###}";
            }

            // Update list views
            if (lvCorrelatedRefPoints != null)
            {
                // New lists are built on every call, so each view is a snapshot. A later change to
                // a point's IsRejected appears only after this method runs again, and it then also
                // redraws when graphics are on and re-highlights the correlated pair.
                lvCorrelatedRefPoints.ItemsSource = null;
                lvCorrelatedRefPoints.ItemsSource = correlatedRefPoints;
            }

            if (lvCorrelatedTestPoints != null)
            {
                // The test list uses the same filter as the reference list, but no statistics are
                // computed from it; every figure above comes from the reference points.
                lvCorrelatedTestPoints.ItemsSource = null;
                lvCorrelatedTestPoints.ItemsSource = correlatedTestPoints;
            }

            // Update model type display if available
            if (txtModelType != null) txtModelType.Text = algorithmType;

            // Refresh visualization
            if (_graphicsEnabled) DisplayCorrelationResults(_correlationResult);

            // Highlight the correlated pair
            HighlightCorrelatedPair();
        }
    }
}
