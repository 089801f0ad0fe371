/*
 * Handles part of the point-correlation screen: removing or re-including a selected pair of
 * correlated points, writing the status bar with active and removed pair counts, showing or hiding
 * the custom numbering panel, enabling the prefilter controls, and building a prefilter legend. A
 * pair edit only flips the Status of the two selected PointData objects and then runs
 * PopulateCorelRefPoints, UpdateStatusBar, CalculateTransform and RefreshPointData in that order.
 * Every active or removed count is taken from _correlationResult.ReferencePoints alone. Both
 * chkUsePrefilter and cboPrefilterLevel set btnPrefilterAdvanced, and the legend stores its two
 * rectangles in the fields _originalRectangle and _filteredRectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using System.Text.Json;
using ProcUI;
using Proc_Data;
using PointPairing;
using Microsoft.Win32;
using System.Windows.Markup;
using Autodesk.AutoCAD.EditorInput;
using System.Diagnostics;
using PointPairing.PointCorrelationModels;

namespace ProcUI
{
    /// <summary>
    /// Interaction logic for ProcMainControl.xaml
    /// </summary>
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// Deletes a reference/test pair by marking both points Removed, or offers to re-include
        /// the pair if either point is already removed; any exception is logged and shown, and
        /// status changes made before it stay in place.
        /// </summary>
        private void btnDeletePoints_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var refSelected = lvCorrelatedRefPoints.SelectedItem;
                var testSelected = lvCorrelatedTestPoints.SelectedItem;

                if (refSelected == null || testSelected == null)
                {
                    // The nested conditional reports which list lacks a selection: both lists,
                    // only the reference list, or only the test list.
                    string message = refSelected == null && testSelected == null
                        ? "Please select exactly one point from both the reference and test sets."
                        : refSelected == null
                            ? "Please select exactly one point from the reference set."
                            : "Please select exactly one point from the test set.";

                    MessageBox.Show("Please select one pair of points to delete:\n\n" + message + "\n\nBoth points of a pair are removed together.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The as-casts return null for selected items that are not PointData, so this
                // second check catches selections the null check above let through.
                var selectedRefPoint = lvCorrelatedRefPoints.SelectedItem as PointData;
                var selectedTestPoint = lvCorrelatedTestPoints.SelectedItem as PointData;

                if (selectedRefPoint == null || selectedTestPoint == null)
                {
                    MessageBox.Show("Please select one point from each list to remove.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // If either point is already Removed, the handler offers re-inclusion instead of
                // deletion, and a Yes sets both points to Included even when only one was removed.
                if (selectedRefPoint.Status == PointStatus.Removed || selectedTestPoint.Status == PointStatus.Removed)
                {
                    var result = MessageBox.Show(
                        $"Selected point #{selectedRefPoint.Id}-#{selectedTestPoint.Id} is/are already marked for removal.\n\n" +
                        $"Do you want to include them again?",
                        "Points Already Removed",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        selectedRefPoint.Status = PointStatus.Included;
                        selectedTestPoint.Status = PointStatus.Included;
                        Log.Info($"Reincluded points #{selectedRefPoint.Id}-#{selectedTestPoint.Id}", LogCategories.PointCorrelationUI);

                        // Update point lists
                        PopulateCorelRefPoints();

                        // Update status bar
                        UpdateStatusBar($"Correlated point pairs: {_correlationResult.ReferencePoints.Count(p => p.Status != PointStatus.Removed)} after reinclusion");

                        CalculateTransform();
                        RefreshPointData();

                        // Show success message
                        MessageBox.Show($"Reincluded point pair #{selectedRefPoint.Id}-#{selectedTestPoint.Id}", "Points Reincluded", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    // This return runs whether the answer was Yes or No, so a pair with a removed
                    // point never reaches the minimum-count check or the removal below.
                    return;
                }

                // Check if we have sufficient points for further deletion
                int activeCount = _correlationResult.ReferencePoints.Count(p => p.Status != PointStatus.Removed);
                // The count comes from reference points only, and the guard keeps at least 3
                // active pairs: with 4 active, removal is allowed and leaves 3; with 3 active,
                // removal is refused.
                if (activeCount <= 3)
                {
                    MessageBox.Show("Cannot remove the last pair of points. A minimum of 3 point pairs is required for correlation.", "Minimum Points Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Confirm removal
                var confirmResult = MessageBox.Show(
                    $"Remove selected correlated point pair?\n\n" +
                    $"Reference point #{selectedRefPoint.Id} ({selectedRefPoint.Coordinates.X:F2}, {selectedRefPoint.Coordinates.Y:F2})\n" +
                    $"Test point #{selectedTestPoint.Id} ({selectedTestPoint.Coordinates.X:F2}, {selectedTestPoint.Coordinates.Y:F2})\n" +
                    $"This pair has a residual of {selectedRefPoint.Residual:F3}.\n\n" +
                    $"Remaining active point pairs: {activeCount - 1}",
                    "Confirm Point Removal",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirmResult != MessageBoxResult.Yes)
                {
                    Log.Debug($"Deletion of point pair cancelled by user: #{selectedRefPoint.Id}-#{selectedTestPoint.Id}", LogCategories.PointCorrelationUI);
                    return;
                }

                // The status is set on the shared PointData objects themselves, and the lists are
                // rebuilt afterwards by PopulateCorelRefPoints rather than edited item by item.
                selectedRefPoint.Status = PointStatus.Removed;
                selectedTestPoint.Status = PointStatus.Removed;
                Log.Info($"Removed points pair #{selectedRefPoint.Id}-#{selectedTestPoint.Id}, residual: {selectedRefPoint.Residual:F3}", LogCategories.PointCorrelationUI);

                Log.Debug($"Active point pairs remaining: {activeCount - 1}", LogCategories.PointCorrelationUI);

                // Update the displays
                PopulateCorelRefPoints();

                // Update status bar
                UpdateStatusBar($"Correlated point pairs: {activeCount - 1} remain");

                // CalculateTransform and RefreshPointData run only after both statuses have
                // changed.
                CalculateTransform();
                RefreshPointData();

                // This overwrites the text set a few lines above. UpdateStatusBar recounts and
                // appends the totals, so with 7 reference points and 2 removed the bar reads
                // "...pairs left: 5 remain (5 active, 2 removed)".
                UpdateStatusBar($"Removed point pair #{selectedRefPoint.Id}-#{selectedTestPoint.Id}, pairs left: {activeCount - 1} remain");
            }
            catch (Exception ex)
            {
                Log.Error("Error removing point pair: " + ex.Message, LogCategories.PointCorrelationUI);
                MessageBox.Show("Error removing point pair: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Writes statusText to txtCorrelationStatus and adds counts that are recounted from
        /// ReferencePoints on each call; any exception is logged and not rethrown.
        /// </summary>
        private void UpdateStatusBar(string statusText)
        {
            try
            {
                if (txtCorrelationStatus != null)
                {
                    // Update active pair count based on current data
                    if (_correlationResult != null)
                    {
                        // Both counts cover every reference point, so the sum of active and
                        // removed always equals ReferencePoints.Count.
                        int activePairs = _correlationResult.ReferencePoints.Count(p => p.Status != PointStatus.Removed);
                        int removedCount = _correlationResult.ReferencePoints.Count(p => p.Status == PointStatus.Removed);

                        // Append active and removed pair counts
                        string enhancedStatus = statusText;
                        // With none removed, only the active count is added, for example " (7
                        // active)".
                        if (removedCount > 0)
                        {
                            enhancedStatus += $" ({activePairs} active, {removedCount} removed)";
                        }
                        else
                        {
                            enhancedStatus += $" ({activePairs} active)";
                        }

                        txtCorrelationStatus.Text = enhancedStatus;
                    }
                    else
                    {
                        // With no correlation result loaded, the text is shown as given, with no
                        // counts.
                        txtCorrelationStatus.Text = statusText;
                    }
                }
                // This runs even when the status TextBlock is null, and it logs the caller's text
                // without the added counts.
                Log.Debug($"Status bar updated: {statusText}", LogCategories.PointCorrelationUI);
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to update status bar: " + ex.Message, LogCategories.PointCorrelationUI);
            }
        }
        /// <summary>
        /// Only index 2 shows pnlCustomStart. Any other index, including -1 when nothing is
        /// selected, collapses it.
        /// </summary>
        private void cboNumberingOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guard against null references during initialization
            if (cboNumberingOption == null || pnlCustomStart == null)
                return;

            if (cboNumberingOption.SelectedIndex == 2) // Custom starting number
            {
                pnlCustomStart.Visibility = Visibility.Visible;
            }
            else
            {
                pnlCustomStart.Visibility = Visibility.Collapsed;
            }
        }


        /// <summary>
        /// Diagnostic method to trace what's happening with options during configuration
        /// </summary>
        private void DiagnoseConfigOptions(string step, Dictionary<string, object> options)
        {
            // Debug.WriteLine is marked with the DEBUG conditional, so these calls are dropped
            // from builds without that symbol and write only to attached trace listeners.
            System.Diagnostics.Debug.WriteLine($"[CONFIG DIAGNOSTIC] Step: {step}");
            foreach (var kvp in options)
            {
                System.Diagnostics.Debug.WriteLine($"  {kvp.Key}: {kvp.Value}");
            }
        }
        private void chkUsePrefilter_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; an indeterminate (null) state counts as unchecked.
            bool isChecked = chkUsePrefilter.IsChecked ?? false;
            EnablePrefilterControls(isChecked);
            Log.Debug($"Prefilter enabled: {isChecked}", LogCategories.Config);
        }
        /// <summary>
        /// Handles prefilter level selection change in advanced algorithm settings
        /// </summary>
        private void cboPrefilterLevel_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Update UI based on selection
            var selectedItem = cboPrefilterLevel.SelectedItem as ComboBoxItem;
            // Each ComboBoxItem needs a Tag whose text names a PrefilterLevel member. A tag that
            // does not parse leaves the button as it is.
            if (selectedItem != null)
            {
                // Get the prefilter level from tag
                if (Enum.TryParse<PrefilterLevel>(selectedItem.Tag.ToString(), out var prefilterLevel))
                {
                    // Enable/disable advanced settings button appropriately
                    if (prefilterLevel == PrefilterLevel.None)
                    {
                        if (btnPrefilterAdvanced != null)
                        {
                            btnPrefilterAdvanced.IsEnabled = false;
                        }
                    }
                    else if (chkUsePrefilter.IsChecked == true)
                    {
                        // When the level is not None but the prefilter box is unchecked, this
                        // handler leaves the button unchanged; EnablePrefilterControls disables it
                        // when the box is cleared.
                        if (btnPrefilterAdvanced != null)
                        {
                            btnPrefilterAdvanced.IsEnabled = true;
                        }
                    }

                    Log.Debug($"Prefilter level changed to: {prefilterLevel}", LogCategories.Config);
                }
            }
        }



        /// <summary>
        /// Updates UI controls related to prefilter based on enabled state
        /// </summary>
        private void EnablePrefilterControls(bool enabled)
        {
            // Update UI elements to reflect the enabled state
            if (cboPrefilterLevel != null)
            {
                // The level combo box follows the checkbox directly, and the button below needs
                // both conditions.
                cboPrefilterLevel.IsEnabled = enabled;
            }

            // Advanced settings only available when prefilter is enabled and not "None" level
            if (btnPrefilterAdvanced != null)
            {
                // Check if a valid prefilter level is selected
                bool validLevelSelected = true;
                // When disabled, the button is turned off whatever the level. When enabled with no
                // selection or an unparsable tag, validLevelSelected stays true and the button is
                // enabled.
                if (enabled)
                {
                    // Get the current selection
                    var selectedItem = cboPrefilterLevel.SelectedItem as ComboBoxItem;
                    if (selectedItem != null)
                    {
                        // Check if it's not "None" level
                        if (Enum.TryParse<PrefilterLevel>(selectedItem.Tag.ToString(), out var prefilterLevel))
                        {
                            // Only the None level blocks the advanced button while the prefilter
                            // is enabled.
                            validLevelSelected = prefilterLevel != PrefilterLevel.None;
                        }
                    }
                }

                // Enable button only if prefilter is enabled and valid level is selected
                btnPrefilterAdvanced.IsEnabled = enabled && validLevelSelected;
            }
        }


        /// <summary>
        /// Add prefilter visualization elements to the visualization panel
        /// </summary>
        private void AddPrefilterLegend()
        {
            // Create a legend container
            var legendExpander = new Expander
            {
                Header = "Prefilter Visualization",
                IsExpanded = false,
                Margin = new Thickness(0, 5, 0, 5)
            };

            // The canvas height of 60 holds two rows, at top 5 and top 35, each 20 high, so the
            // second row ends at 55.
            var legendCanvas = new Canvas { Height = 60, Background = System.Windows.Media.Brushes.LightGray };

            var textBlock1 = new TextBlock
            {
                Text = "Default scanned",
                Margin = new Thickness(5, 5, 0, 0)
            };
            // Each text block sits at the same canvas position as its rectangle, and its 5-unit
            // margin shifts it to (10, 10) or (10, 40), placing the label over its colour bar.
            Canvas.SetLeft(textBlock1, 5);
            Canvas.SetTop(textBlock1, 5);

            // White text is used on this row, where the green rectangle lies behind the label.
            var textBlock2 = new TextBlock
            {
                Text = "Custom scanned ",
                Margin = new Thickness(5, 5, 0, 0),
                Foreground = System.Windows.Media.Brushes.White
            };
            Canvas.SetLeft(textBlock2, 5);
            Canvas.SetTop(textBlock2, 35);

            // This method gives the rectangles a Height but no Width, and it keeps them in fields
            // so other code in the class can reach them after the legend is built.
            _originalRectangle = new Rectangle
            {
                Height = 20,
                Fill = System.Windows.Media.Brushes.Blue,
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 1
            };
            Canvas.SetLeft(_originalRectangle, 5);
            Canvas.SetTop(_originalRectangle, 5);

            _filteredRectangle = new Rectangle
            {
                Height = 20,
                Fill = System.Windows.Media.Brushes.Green,
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 1
            };
            Canvas.SetLeft(_filteredRectangle, 5);
            Canvas.SetTop(_filteredRectangle, 35);



            // The rectangles are added before the text blocks, so the text renders on top of them
            // on the canvas.
            legendCanvas.Children.Add(_originalRectangle);
            legendCanvas.Children.Add(_filteredRectangle);
            legendCanvas.Children.Add(textBlock1);
            legendCanvas.Children.Add(textBlock2);



            // The expander starts collapsed, so the legend stays hidden until the user opens it.
            legendExpander.Content = legendCanvas;

            // Add the legend to the visualization options panel
            var visualizationOptionsPanel = FindName("pnlVisualizationOptions") as System.Windows.Controls.Panel;
            // If pnlVisualizationOptions is missing, the legend goes into the panel that holds
            // lblHumanReadableMap. If neither is found, the expander is not attached anywhere, but
            // the rectangle fields are still assigned.
            if (visualizationOptionsPanel != null)
            {
                visualizationOptionsPanel.Children.Add(legendExpander);
            }
            else if (FindName("lblHumanReadableMap") is System.Windows.Controls.TextBlock)
            {
                // Try to add next to the map label if possible
                var parent = ((System.Windows.Controls.TextBlock)FindName("lblHumanReadableMap")).Parent;
                // The fallback works only when the label's parent is a Panel; for any other
                // container type nothing is added.
                if (parent is System.Windows.Controls.Panel panel)
                {
                    // Each call builds and adds a new expander, so calling this method twice puts
                    // two legends in the panel.
                    panel.Children.Add(legendExpander);
                }
            }
        }


    }
}
