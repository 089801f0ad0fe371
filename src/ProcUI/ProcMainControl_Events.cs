/*
 * Event handlers for the main control that open option dialogs, run a comparison of point-pairing
 * models against the selected points and show the outcome. The KD-tree and triangle-chain handlers
 * seed their dialogs from ModelRegistry.GetOption, copy accepted values into the control's fields
 * and write them into ModelRegistry.LastUsedOptions. The Apply handler requires both point sets
 * and asks ModelRegistry.CompareModels for results. It stores the first result in
 * _correlationResult, then redraws lines, the pairing table and the match count.
 * UpdatePrefilterVisualization reads that stored result. Each handler that reads the registry
 * calls ModelInitializer.EnsureInitialized first.
 */
using Proc_Data;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using WpfPoint = System.Windows.Point;
using WpfPen = System.Windows.Media.Pen;
using PointPairing.PointCorrelationModels;

namespace ProcUI
{
    public partial class ProcMainControl
    {
        /// <summary>
        /// Show the prefilter reduction ratio on the comparison rectangles
        /// </summary>
        private void UpdatePrefilterVisualization()
        {
            // Only a prefilter-decorated model carries run statistics. Any other model type, or no
            // stored result yet, makes the cast yield null, and the method returns without
            // touching the rectangles.
            PrefilterModelDecorator prefilterModel = _correlationResult?.UsedModel as PrefilterModelDecorator;
            if (prefilterModel == null || prefilterModel.LastRunStatistics == null ||
                _originalRectangle == null || _filteredRectangle == null)
            {
                return;
            }

            PrefilterStatistics stats = prefilterModel.LastRunStatistics;
            // The rectangle must sit directly in a Canvas: the cast throws if its parent is
            // another panel type, and a null parent gives a null canvas that fails on the next
            // line.
            Canvas canvas = (Canvas)_originalRectangle.Parent;

            // Scale the rectangles to the available width
            double width = canvas.ActualWidth - 10;
            // Both bars share the canvas width minus a 10-unit margin, and the filtered bar is
            // scaled by the ratio: a 210-wide canvas with ReductionRatio 0.25 gives widths 200 and
            // 50.
            _originalRectangle.Width = width;
            _filteredRectangle.Width = width * stats.ReductionRatio;

            // P0 multiplies by 100 and drops the decimals, so a ratio of 0.25 is shown as 25
            // percent followed by " of original".
            TextBlock ratioLabel = new TextBlock
            {
                Text = $"{stats.ReductionRatio:P0} of original",
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold
            };
            Canvas.SetLeft(ratioLabel, 10);
            Canvas.SetTop(ratioLabel, 37);

            // Only add the label once
            bool labelExists = false;
            // The method can run more than once on the same canvas, so an existing label is
            // detected by its " of original" text. When one is found, the TextBlock just built is
            // not added and the earlier label keeps its text.
            foreach (object child in canvas.Children)
            {
                if (child is TextBlock textBlock && textBlock.Text.Contains("of original"))
                {
                    labelExists = true;
                    break;
                }
            }

            if (!labelExists)
            {
                canvas.Children.Add(ratioLabel);
            }
        }

        // Handle Advanced button click
        private void AdvancedButton_Click(object sender, RoutedEventArgs e)
        {
            // Create a dialog window for Advanced options
            Window advancedDialog = new Window
            {
                Title = "Advanced Point Correlation Settings",
                Width = 350,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Owner = Window.GetWindow(this)
            };

            // Create content for the dialog
            Grid dialogContent = new Grid { Margin = new Thickness(10) };
            // There are four auto-height rows, one per option, and two equal star columns that
            // hold each label beside its text box.
            dialogContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialogContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialogContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialogContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialogContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dialogContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Ensure ModelRegistry is initialized and get default option values
            ModelInitializer.EnsureInitialized();

            // Get default options for common parameters
            double defaultBinSize = ModelRegistry.GetOption<double>(OptionNames.LShapeOptions.BinSize);
            // The defaults come from two option groups: bin size and distance tolerance from the
            // L-shape options, min matches and min points from the common options.
            int defaultMinMatches = ModelRegistry.GetOption<int>(OptionNames.CommonOptions.MinimumMatches);
            double defaultDistTol = ModelRegistry.GetOption<double>(OptionNames.LShapeOptions.DistanceTolerance);
            int defaultMinPoints = ModelRegistry.GetOption<int>(OptionNames.CommonOptions.MinPoints);

            // Add labels and controls
            Label lblBinSize = new Label
            {
                Content = "Bin Size:",
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(lblBinSize, 0);
            Grid.SetColumn(lblBinSize, 0);

            // Each box starts from the main control's matching text box when that field is
            // non-null, and from the registry default otherwise; the three boxes below repeat
            // this. These are separate controls, so typing here does not change the main control's
            // boxes.
            TextBox localTxtBinSize = new TextBox
            {
                Margin = new Thickness(0, 5, 10, 5),
                VerticalAlignment = VerticalAlignment.Center,
                Text = txtBinSize?.Text ?? defaultBinSize.ToString()
            };
            Grid.SetRow(localTxtBinSize, 0);
            Grid.SetColumn(localTxtBinSize, 1);

            Label lblMinMatches = new Label
            {
                Content = "Min Matches:",
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(lblMinMatches, 1);
            Grid.SetColumn(lblMinMatches, 0);

            TextBox localTxtMinMatches = new TextBox
            {
                Margin = new Thickness(0, 5, 10, 5),
                VerticalAlignment = VerticalAlignment.Center,
                Text = txtMinMatches?.Text ?? defaultMinMatches.ToString()
            };
            Grid.SetRow(localTxtMinMatches, 1);
            Grid.SetColumn(localTxtMinMatches, 1);

            Label lblDistTol = new Label
            {
                Content = "Distance Tolerance:",
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(lblDistTol, 2);
            Grid.SetColumn(lblDistTol, 0);

            TextBox localTxtDistTol = new TextBox
            {
                Margin = new Thickness(0, 5, 10, 5),
                VerticalAlignment = VerticalAlignment.Center,
                Text = txtDistTol?.Text ?? defaultDistTol.ToString()
            };
            Grid.SetRow(localTxtDistTol, 2);
            Grid.SetColumn(localTxtDistTol, 1);

            Label lblMinPoints = new Label
            {
                Content = "Min Points Required:",
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(lblMinPoints, 3);
            Grid.SetColumn(lblMinPoints, 0);

            TextBox localTxtMinPoints = new TextBox
            {
                Margin = new Thickness(0, 5, 10, 5),
                VerticalAlignment = VerticalAlignment.Center,
                Text = txtMinPoints?.Text ?? defaultMinPoints.ToString()
            };
            Grid.SetRow(localTxtMinPoints, 3);
            Grid.SetColumn(localTxtMinPoints, 1);

            // Add controls to content grid
            dialogContent.Children.Add(lblBinSize);
            // The grid cell of each child comes from its attached row and column set above, not
            // from the order of these Add calls.
            dialogContent.Children.Add(localTxtBinSize);
            dialogContent.Children.Add(lblMinMatches);
            dialogContent.Children.Add(localTxtMinMatches);
            dialogContent.Children.Add(lblDistTol);
            dialogContent.Children.Add(localTxtDistTol);
            dialogContent.Children.Add(lblMinPoints);
            dialogContent.Children.Add(localTxtMinPoints);

            // Add buttons
            StackPanel buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };

            Button btnReset = new Button
            {
                Content = "Reset",
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 10, 0)
            };
            // Reset writes fixed literal values into the bin-size, min-matches and distance boxes
            // only. These literals do not depend on the registry defaults read above, and the
            // min-points box keeps its text.
            btnReset.Click += (s, args) =>
            {
                // Reset values to defaults
                localTxtBinSize.Text = "0.5";
                localTxtMinMatches.Text = "3";
                localTxtDistTol.Text = "2";
            };

            Button btnOK = new Button
            {
                Content = "OK",
                IsDefault = true,
                Padding = new Thickness(20, 2, 20, 2),
                Margin = new Thickness(0, 0, 10, 0)
            };
            // The lambda only forwards the sender and event arguments; applying the values is left
            // to AdvancedButton_OkClick.
            btnOK.Click += (s, args) =>
            {
                // Apply values
                AdvancedButton_OkClick(s, args);
            };

            // IsCancel lets Escape or this button close the modal dialog with a false result,
            // without any click handler.
            Button btnCancel = new Button
            {
                Content = "Cancel",
                IsCancel = true,
                Padding = new Thickness(10, 2, 10, 2)
            };

            buttonPanel.Children.Add(btnReset);
            buttonPanel.Children.Add(btnOK);
            buttonPanel.Children.Add(btnCancel);

            // Create a DockPanel for layout
            DockPanel dockPanel = new DockPanel();
            // The button strip is docked to the bottom before the grid is added. DockPanel lets
            // its last child fill the remaining space, so the grid has to stay the last child
            // added.
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            dockPanel.Children.Add(buttonPanel);
            dockPanel.Children.Add(dialogContent);

            // Set dialog content
            advancedDialog.Content = dockPanel;

            // Show dialog
            advancedDialog.ShowDialog();
        }

        /// <summary>
        /// Add an Apply button to the UI that will apply point correlation to the pasted points
        /// </summary>
        private void AddApplyButton()
        {
            // Create a new Apply button
            Button applyButton = new Button
            {
                Content = "Apply #legacy",
                Margin = new Thickness(0, 5, 0, 5),
                Padding = new Thickness(5),
                Name = "btnApply"
            };

            // Add event handler for Apply button click
            applyButton.Click += ApplyButton_Click;

            // Find the panel that contains the triangle chains checkbox
            if (this.FindName("chkUseTriangleChains") is CheckBox chkBox)
            {
                // Try to get the parent container of the checkbox
                DependencyObject parent = chkBox.Parent;
                // The button is attached only if the checkbox is found by name and its direct
                // parent is a Panel. Otherwise it is never added, and no Apply button appears,
                // without any message.
                if (parent is Panel panel)
                {
                    // Add our button to the panel
                    panel.Children.Add(applyButton);
                }
            }
        }

        /// <summary>
        /// Handler for when the Apply button is clicked
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // The outer try covers checking input and building and showing the results window.
            // Failures inside the comparison work are caught separately in the dispatched lambda.
            try
            {
                // Check if we have point data to process
                if (_referencePoints == null || _referencePoints.Count < 3 || 
                    _testPoints == null || _testPoints.Count < 3)
                {
                    // A missing list, or fewer than three points in either the reference or the
                    // test set, stops here with a warning, and no window is created.
                    System.Windows.MessageBox.Show("Please select points first to create the pasted points.",
                        "Point Correlation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // Create and show comparison dialog
                Window comparisonWindow = new Window
                {
                    Title = "Model Comparison Results",
                    Width = 600,
                    Height = 400,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                
                // Create results grid
                var grid = new Grid();
                // Row 0 sizes to the title and row 1 takes all remaining height for the results
                // list.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                
                // Add title
                var titleLabel = new TextBlock
                {
                    Text = "Point Pairing Model Comparison",
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 10)
                };
                Grid.SetRow(titleLabel, 0);
                grid.Children.Add(titleLabel);
                
                // Add results list
                var resultsListView = new ListView();
                Grid.SetRow(resultsListView, 1);
                
                // Setup columns
                var gridView = new GridView();
                // Each column binds by property name to the anonymous row objects assigned to
                // ItemsSource further down. A property name that differs from a column's binding
                // leaves that column blank.
                gridView.Columns.Add(new GridViewColumn 
                { 
                    Header = "Model Name",
                    DisplayMemberBinding = new System.Windows.Data.Binding("ModelName"),
                    Width = 120
                });
                gridView.Columns.Add(new GridViewColumn 
                { 
                    Header = "Match Count",
                    DisplayMemberBinding = new System.Windows.Data.Binding("MatchCount"),
                    Width = 120
                });
                gridView.Columns.Add(new GridViewColumn 
                { 
                    Header = "Quality Score",
                    DisplayMemberBinding = new System.Windows.Data.Binding("QualityScore"),
                    Width = 120
                });
                gridView.Columns.Add(new GridViewColumn 
                { 
                    Header = "Processing Time (ms)",
                    DisplayMemberBinding = new System.Windows.Data.Binding("ProcessingTime"),
                    Width = 120
                });
                gridView.Columns.Add(new GridViewColumn 
                { 
                    Header = "Prefilter Stats",
                    DisplayMemberBinding = new System.Windows.Data.Binding("PrefilterStats"),
                    Width = 100
                });
                
                resultsListView.View = gridView;
                grid.Children.Add(resultsListView);
                comparisonWindow.Content = grid;
                
                // The Task.Run body marshals straight back to the UI dispatcher, so the comparison
                // itself runs on the UI thread while Invoke blocks the pool thread. The UI thread
                // is busy in this handler until ShowDialog starts the modal message loop, so the
                // queued work runs and fills the list while the window is open.
                Task.Run(() =>
                {
                    // When Application.Current or its Dispatcher is null, the null-conditional
                    // calls skip the whole comparison, and the window opens with an empty list.
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        // Exceptions here surface inside the dispatcher callback, not in the outer
                        // try of this handler. They are logged and reported in their own message
                        // box.
                        try
                        {
                            // Ensure model registry is initialized
                            PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();

                            // Run model comparison
                            var (bestModel, results) = PointPairing.PointCorrelationModels.ModelRegistry.CompareModels(
                                _referencePoints, _testPoints);
                            
                            // One row per model, under the column names bound above
                            resultsListView.ItemsSource = results.Select(r => new { ModelName = r.Model?.ModelName, r.MatchCount, r.QualityScore, ProcessingTime = r.ProcessingTimeMs }).ToList();

                            // Get the overall best match count
                            int bestMatchCount = results.Count > 0 ? results[0].MatchCount : 0;
                            // When there are results, results[0] supplies the matches, timing and
                            // score shown below, while bestModel supplies the model identity, so
                            // the two are treated as one run. "None" stands in for a null
                            // bestModel in the log message further down.
                            string bestModelName = bestModel?.ModelName ?? "None";
                            
                            // Clear previous results
                            _renderedLines.Clear();
                        
                            // If we have results, visualize and apply pairing
                            if (results.Count > 0)
                            {
                                // Create a new correlation-like result for visualization with the best model
                                var correlationResult = new PointPairing.PointCorrelationCoordinator.CorrelationResult
                                {
                                    Matches = results[0].Matches,
                                    ModelId = bestModel?.ModelId ?? "None",
                                    UsedModel = bestModel,
                                    ExecutionTimeMs = (long)(results[0].ProcessingTimeMs),
                                    StatusMessage = $"Best model: {bestModel?.ModelName} with {results[0].MatchCount} matches",
                                    MatchConfidence = results[0].QualityScore   
                                };
                            
                                // Store the correlation result
                                _correlationResult = correlationResult;
                            
                                // Update model selection dropdown to the best model
                                // Use the helper method from ModelIntegration
                                ModelIntegration.SetModelSelectionDelegate(modelId => 
                                {
                                    // SetModelSelectionDelegate only registers this callback. The
                                    // dropdown is looked up by name each time the callback runs,
                                    // and nothing happens if it is not found.
                                    if (FindName("modelSelectionDropdown") is ComboBox cb)
                                        cb.SelectedValue = modelId;
                                });
                                
                                // Update visual locations with match indicators
                                try
                                {
                                    // Clear existing pairing lines using our new LineManager
                                    LineManager.ClearAllLines();
                                    
                                    // Update pairing associations table with shared ID
                                    UpdatePairingAssociationsTable(correlationResult.Matches);
                                    
                                    // Now update rectangles with links
                                    UpdateRectanglesWithId();
                                }
                                catch (Exception ex)
                                {
                                    // Line clearing and the table and rectangle updates sit in
                                    // their own try, so a failure there is only logged and the
                                    // match-count display below is still updated.
                                    Log.Error($"Other error: {ex.Message}", "Point Correlation");
                                }
                                
                                // Add pairing statistics as a tooltip
                                string statsTooltip = $"Model: {bestModel?.ModelName}\n" +
                                                    $"Matches: {results[0].MatchCount}\n" +
                                                    $"Quality: {results[0].QualityScore:F1}\n" +
                                                    $"Time: {results[0].ProcessingTimeMs}ms";
                                
                                // Find and update the match count display
                                if (FindName("txtMatchCount") is TextBlock txtMatchCount)
                                {
                                    // With 12 matches in 35 ms the text reads "12 matches (35ms)".
                                    // The tooltip adds the model name and the quality score
                                    // rounded to one decimal.
                                    txtMatchCount.Text = $"{results[0].MatchCount} matches ({results[0].ProcessingTimeMs}ms)";
                                    txtMatchCount.ToolTip = statsTooltip;
                                }
                            }
                            else
                            {
                                // No points to visualize
                                
                                // Update rectangles with no points using our new LineManager
                                LineManager.ClearAllLines();

                                // Find and reset the match count display
                                if (FindName("txtMatchCount") is TextBlock txtMatchCount)
                                {
                                    // With no results, the lines are cleared and the count is
                                    // reset, but _correlationResult keeps whatever an earlier run
                                    // stored.
                                    txtMatchCount.Text = "0 matches";
                                    txtMatchCount.ToolTip = "No matches found with any model";
                                }
                            }
                            
                            // Apply default model if needed
                            if (ModelRegistry.CurrentModel == null)
                            {
                                // Set current model to the initially best model for future operations
                                ModelRegistry.CurrentModel = bestModel ?? ModelRegistry.GetModel(ModelRegistry.DefaultModelId);
                                // CurrentModel is filled only while it is still unset: the
                                // comparison's best model is preferred, then the registry's
                                // default model. A model chosen earlier is not replaced here.
                                Log.Info($"Set current model to {bestModelName} for future operations", "Point Correlation");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Error applying point pairing: {ex.Message}", "Point Correlation");
                            System.Windows.MessageBox.Show($"Error applying point pairing: {ex.Message}", 
                                "Point Correlation Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        finally
                        {
                            // Restart event handling
                            Log.Info("ApplyButton_Click - Restarting event handling", "Point Correlation");
                        }
                    });
                });

                // Show the dialog
                comparisonWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Only failures on the calling thread reach this message box, such as errors while
                // building or showing the results window.
                System.Windows.MessageBox.Show($"Error applying point pairing: {ex.Message}", 
                    "Point Correlation Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handler for the triangle chain options button
        /// </summary>
        private void TriangleChainOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            ModelInitializer.EnsureInitialized();

            // Get default options for the triangle chain strategy
            bool defaultBinning = ModelRegistry.GetOption<bool>(OptionNames.TriangleChainOptions.UseTriangleBinning);
            double defaultBinSize = ModelRegistry.GetOption<double>(OptionNames.TriangleChainOptions.BinSize);
            bool defaultCheckAdjacent = ModelRegistry.GetOption<bool>(OptionNames.TriangleChainOptions.CheckAdjacentBins);
            double defaultAngleThreshold = ModelRegistry.GetOption<double>(OptionNames.CommonOptions.AngleSimilarityThreshold);
            int defaultMinChainLength = ModelRegistry.GetOption<int>(OptionNames.TriangleChainOptions.MinChainLength);

            // The dialog is seeded from the registry option values, not from the control's fields
            // assigned below. Setting Owner ties the modal dialog to the host window.
            TriangleChainOptionsDialog dialog = new TriangleChainOptionsDialog(
                defaultBinning, defaultBinSize, defaultCheckAdjacent, defaultAngleThreshold, defaultMinChainLength)
            {
                Owner = Window.GetWindow(this)
            };

            // ShowDialog returns true only when the dialog was accepted. A false or null result
            // leaves the fields, the text box and LastUsedOptions unchanged.
            if (dialog.ShowDialog() == true)
            {
                _spatialIndexingEnabled = dialog.TriangleBinningEnabled;
                _spatialCellSize = dialog.BinSize;
                _checkAdjacentCells = dialog.CheckAdjacentBins;
                _angleSimilarityThreshold = dialog.AngleSimilarityThreshold;
                _minTriangleChainLength = dialog.MinChainLength;

                // F2 shows the threshold with two decimals, so 0.8765 is displayed as 0.88, while
                // the field keeps full precision.
                txtAngleSimilarityThreshold.Text = _angleSimilarityThreshold.ToString("F2");

                // Remember the options for the next run
                ModelRegistry.LastUsedOptions[OptionNames.TriangleChainOptions.UseTriangleBinning] = _spatialIndexingEnabled;
                // These writes store the accepted values under the same option keys that the
                // GetOption lookups above read.
                ModelRegistry.LastUsedOptions[OptionNames.TriangleChainOptions.BinSize] = _spatialCellSize;
                ModelRegistry.LastUsedOptions[OptionNames.TriangleChainOptions.CheckAdjacentBins] = _checkAdjacentCells;
                ModelRegistry.LastUsedOptions[OptionNames.CommonOptions.AngleSimilarityThreshold] = _angleSimilarityThreshold;
                ModelRegistry.LastUsedOptions[OptionNames.TriangleChainOptions.MinChainLength] = _minTriangleChainLength;

                Log.Debug("Triangle chain options updated", "Point Correlation");
            }
        }

        /// <summary>
        /// Handler for the KD-tree options button
        /// </summary>
        private void KDTreeOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            ModelInitializer.EnsureInitialized();

            // Get default options for the KD-tree strategy
            double defaultDistance = ModelRegistry.GetOption<double>(OptionNames.KDTreeOptions.DistanceThreshold);
            double defaultOverlap = ModelRegistry.GetOption<double>(OptionNames.KDTreeOptions.OverlapRatio);
            int defaultMaxPoints = ModelRegistry.GetOption<int>(OptionNames.KDTreeOptions.MaxPointsToConsider);
            bool defaultAdaptive = ModelRegistry.GetOption<bool>(OptionNames.KDTreeOptions.UseAdaptiveRadius);
            double defaultRadiusFactor = ModelRegistry.GetOption<double>(OptionNames.KDTreeOptions.AdaptiveRadiusFactor);

            // This follows the triangle-chain handler: registry values seed the dialog, and
            // nothing changes unless it returns true.
            KDTreeOptionsDialog dialog = new KDTreeOptionsDialog(
                defaultDistance, defaultOverlap, defaultMaxPoints, defaultAdaptive, defaultRadiusFactor)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                // The accepted values replace the control's KD-tree settings. Only the distance is
                // echoed to a text box, with two decimals.
                KDTreeMaxDistance = dialog.DistanceThreshold;
                _kdTreeOverlapRatio = dialog.OverlapRatio;
                _kdTreeMaxPoints = dialog.MaxPointsToConsider;
                _useAdaptiveRadius = dialog.UseAdaptiveRadius;
                _adaptiveRadiusFactor = dialog.AdaptiveRadiusFactor;

                txtKDTreeDistance.Text = KDTreeMaxDistance.ToString("F2");

                // Remember the options for the next run
                ModelRegistry.LastUsedOptions[OptionNames.KDTreeOptions.DistanceThreshold] = KDTreeMaxDistance;
                // The distance is stored under both the KD-tree DistanceThreshold key and the
                // common MaxDistance key, so a lookup by either name sees the same accepted value.
                ModelRegistry.LastUsedOptions[OptionNames.CommonOptions.MaxDistance] = KDTreeMaxDistance;
                ModelRegistry.LastUsedOptions[OptionNames.KDTreeOptions.OverlapRatio] = _kdTreeOverlapRatio;
                ModelRegistry.LastUsedOptions[OptionNames.KDTreeOptions.MaxPointsToConsider] = _kdTreeMaxPoints;
                ModelRegistry.LastUsedOptions[OptionNames.KDTreeOptions.UseAdaptiveRadius] = _useAdaptiveRadius;
                ModelRegistry.LastUsedOptions[OptionNames.KDTreeOptions.AdaptiveRadiusFactor] = _adaptiveRadiusFactor;

                Log.Debug("KD-Tree options updated", "Point Correlation");
            }
        }

        /// <summary>
        /// Handler for when the "Use Triangle Chains" checkbox state changes
        /// </summary>
        private void ChkUseTriangleChains_Changed(object sender, RoutedEventArgs e)
        {
            // Update visibility of triangle chain options
            bool useTriangleChains = chkUseTriangleChains.IsChecked == true;
            // IsChecked is a nullable bool, and comparing it with true turns the indeterminate
            // null state into false, so EnableTriangle then receives false.
            EnableTriangle(useTriangleChains);

            // Log the change
            Log.Debug($"Use Triangle Chains changed to: {useTriangleChains}", "Point Correlation");
        }
    }
}
