/*
 * Handles several events of the main processing panel and defines the row type its point list
 * shows. The advanced-settings handler reads four correlation options from ModelRegistry into text
 * boxes and shows a modal dialog built from a shared form resource. On OK it saves whichever
 * values parse. The comparison handler runs the correlation once per PrefilterLevel on a
 * thread-pool task, and goes through the results window's dispatcher for each read of the model
 * combo box and each refresh of the rows. The point list's selection is copied into the grid,
 * Ctrl+A and Delete act on the list's selection, and PointGridItem turns a PointData into a row
 * with its residual's deviation from a given mean and standard deviation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using PointPairing;
using pca = Autodesk.AutoCAD.ApplicationServices.Application;
using Proc_Data;
using System.Threading.Tasks;
using PointPairing.PointCorrelationModels;

namespace ProcUI
{
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// Fills the panel's four option boxes from the registry, then shows the settings dialog
        /// modally; on OK the edited text is copied back to the panel and the parsed values are
        /// saved through ModelRegistry.SaveOptions.
        /// </summary>
        private void btnAdvancedSettings_Click(object sender, RoutedEventArgs e)
        {
            // Ensure a model decorator is in effect and get the active tag without changing
            // the global User Settings selection.
            string activeTag = null;
            // Initialization runs only when no model is active, so an existing active model is
            // left as it is.
            if (PointPairing.PointCorrelationModels.ModelRegistry.ActiveModel == null)
            {
                PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();
            }

            // Any exception from reading ActiveTag is caught and leaves activeTag null, so the
            // dialog still opens.
            try
            {
                activeTag = PointPairing.PointCorrelationModels.ModelRegistry.ActiveTag;
            }
            catch
            {
                activeTag = null;
            }
                // Each call passes a fallback value as its second argument; the four results are
                // written into the panel's boxes before the dialog is built.
                double currentBinSize = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<double>("BinSize", 100.0);
                int currentMinMatches = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<int>("MinMatchesPerBin", 2);
                double currentDistanceTolerance = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<double>("DistanceTolerance", 0.1);
                int currentMinPoints = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<int>("MinPointsForAlignment", 5);
                // ToString here and TryParse on OK both use the current culture, so a value
                // written out parses back to the same number.
                txtBinSize.Text = currentBinSize.ToString();
                txtMinMatches.Text = currentMinMatches.ToString();
                txtDistTol.Text = currentDistanceTolerance.ToString();
                txtMinPoints.Text = currentMinPoints.ToString();

            // Create a temporary dialog window that proxies its text boxes to the main controls.
            Window advancedDialog = new Window
            {
                Title = "Advanced Correristion Settings",
                Width = 300,
                Height = 200,
                Content = this.FindResource("AdvancedSettingsForm"),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };

            // Find controls in the dialog
            var localTxtBinSize = FindName("txtBinSize") as System.Windows.Controls.TextBox;
            var localTxtMinMatches = FindName("txtMinMatches") as System.Windows.Controls.TextBox;
            var localTxtDistTol = FindName("txtDistTol") as System.Windows.Controls.TextBox;
            var localTxtMinPoints = FindName("txtMinPoints") as System.Windows.Controls.TextBox;
            // FindName searches this control's name scope; if any of the four boxes is missing,
            // the handler returns and no dialog is shown.
            if (localTxtBinSize == null || localTxtMinMatches == null || localTxtDistTol == null || localTxtMinPoints == null)
                return;

            // Load current settings into local controls when the dialog loads
            advancedDialog.Loaded += (s, args) =>
            {
                // Runs each time the dialog loads and re-reads the four options without fallbacks,
                // overwriting whatever the boxes held.
                PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();
                localTxtBinSize.Text = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<double>("BinSize").ToString();
                localTxtMinMatches.Text = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<int>("MinMatchesPerBin").ToString();
                localTxtDistTol.Text = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<double>("DistanceTolerance").ToString();
                localTxtMinPoints.Text = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<int>("MinPointsForAlignment").ToString();
            };

            // Handle OK click: copy values from local controls to companion controls and main global variables, then apply changes
            var btnOk = FindName("btnOk") as System.Windows.Controls.Button;
            // The handler is kept in a variable so it can be detached after the dialog closes;
            // otherwise the shared form's button would gain one more handler per opening and save
            // several times per click.
            RoutedEventHandler onOk = null;
            if (btnOk != null)
            {
                btnOk.Click += onOk = (s, args) =>
                {
                    if (this.txtBinSize != null) this.txtBinSize.Text = localTxtBinSize.Text;
                    if (this.txtMinMatches != null) this.txtMinMatches.Text = localTxtMinMatches.Text;
                    if (this.txtDistTol != null) this.txtDistTol.Text = localTxtDistTol.Text;
                    if (this.txtMinPoints != null) this.txtMinPoints.Text = localTxtMinPoints.Text;
                    var saved = new Dictionary<string, object>();
                    // Text that does not parse is left out of the dictionary instead of failing,
                    // e.g. a bin size of "abc" is dropped while the other three are still saved;
                    // the panel's boxes still receive the raw text.
                    if (double.TryParse(localTxtBinSize.Text, out double binSize)) saved["BinSize"] = binSize;
                    if (int.TryParse(localTxtMinMatches.Text, out int minMatches)) saved["MinMatchesPerBin"] = minMatches;
                    if (double.TryParse(localTxtDistTol.Text, out double distTol)) saved["DistanceTolerance"] = distTol;
                    if (int.TryParse(localTxtMinPoints.Text, out int minPoints)) saved["MinPointsForAlignment"] = minPoints;
                    // Only the keys that parsed are passed, which is an empty dictionary if none
                    // did.
                    PointPairing.PointCorrelationModels.ModelRegistry.SaveOptions(saved);
                    // Setting DialogResult closes the modal dialog and makes ShowDialog return
                    // true.
                    advancedDialog.DialogResult = true;
                };
            }

            // An owner is needed for CenterOwner placement; ShowDialog blocks until OK or the
            // window is closed.
            advancedDialog.Owner = Window.GetWindow(this);
            advancedDialog.ShowDialog();
            // The form is a shared resource; releasing it lets the next dialog show it again.
            advancedDialog.Content = null;
            if (btnOk != null) btnOk.Click -= onOk;
        }

        /// <summary>
        /// Shows the results window without blocking, then on a thread-pool task correlates
        /// _referencePoints against _testPoints once per PrefilterLevel, adding one row per run
        /// that succeeds.
        /// </summary>
        private void btnAnaluzeOptions_Click(object sender, RoutedEventArgs e)
        {
            // Create the comparison window
            var comparisonWindow = this.FindResource("CorrelationComparisonForm") as Window;
            var resultsListView = comparisonWindow.Content as System.Windows.Controls.ListView;
            comparisonWindow.Owner = Window.GetWindow(this);
            comparisonWindow.Show();

            // Run comparison on background thread
            Task.Run(() =>
            {
                // Built on the background thread; the same list instance is handed to the ListView
                // after each level.
                var results = new List<object>();

                // Test each prefilter level
                foreach (PrefilterLevel level in Enum.GetValues(typeof(PrefilterLevel)))
                {
                    // Get current model selection from UI
                    string modelTag = "";
                    // WPF controls can only be read on their dispatcher thread, so the combo box
                    // is read through a synchronous Invoke; it is read again for each level, so
                    // changing the selection during the run affects later levels.
                    comparisonWindow.Dispatcher.Invoke(() =>
                    {
                        var selectedItem = cboCorrelationModel.SelectedItem as ComboBoxItem;
                        if (selectedItem != null)
                        {
                            modelTag = selectedItem.Tag?.ToString();
                        }
                    });

                    // If still empty, use a default model
                    if (string.IsNullOrEmpty(modelTag))
                    {
                        modelTag = "Auto";
                    }

                    var coordinator = new PointCorrelationCoordinator();
                    // Only PrefilterLevel.None turns prefiltering off; every other level sets
                    // ApplyPrefilter to true and passes the level itself.
                    var options = new Dictionary<string, object>
                    {
                        { "ApplyPrefilter", level != PrefilterLevel.None },
                        { "PrefilterLevel", level }
                    };

                    // Run with timing
                    var timer = Stopwatch.StartNew();
                    PointCorrelationCoordinator.CorrelationResult correlationResult;
                    // The stopwatch covers only the correlation call; a failing level leaves the
                    // loop body early and adds no row.
                    try
                    {
                        correlationResult = coordinator.CorrelatePointsWithOptions(
                            _referencePoints,
                            _testPoints,
                            modelTag,
                            options);
                    }
                    catch (Exception ex)
                    {
                        // A level that fails is reported and the remaining levels still run.
                        Log.Error($"Prefilter level {level} failed: {ex.Message}", "btnAnaluzeOptions_Click");
                        comparisonWindow.Dispatcher.Invoke(() => MessageBox.Show($"Prefilter level {level} failed: {ex.Message}",
                            "Prefilter comparison", MessageBoxButton.OK, MessageBoxImage.Error));
                        continue;
                    }
                    timer.Stop();

                    // Get prefiltering stats if available
                    double filteringTimeMs = 0;
                    // These defaults stay when the used model is not a PrefilterModelDecorator
                    // with statistics; the ratio is later shown with three decimals, e.g. 0.4
                    // becomes "0.400".
                    double reductionRatio = 1.0;

                    if (correlationResult.UsedModel is PrefilterModelDecorator decorator &&
                        decorator.LastRunStatistics != null)
                    {
                        var stats = decorator.LastRunStatistics;
                        filteringTimeMs = stats.FilteringTimeMs;
                        reductionRatio = stats.ReductionRatio;
                    }

                    // Add to results
                    results.Add(new
                    {
                        Level = level.ToString(),
                        TotalTimeMs = timer.ElapsedMilliseconds,
                        FilteringTimeMs = filteringTimeMs,
                        ReductionRatio = reductionRatio.ToString("F3"),
                        PointsRetained = correlationResult.ReferencePoints.Count
                    });

                    // Update UI with current results
                    comparisonWindow.Dispatcher.Invoke(() =>
                    {
                        // Resetting to null first is needed because the same List instance is
                        // reassigned and a List raises no change notifications, so the new row
                        // would not appear otherwise.
                        resultsListView.ItemsSource = null;
                        resultsListView.ItemsSource = results;
                    });
                }
            });
        }

        // Multi-select support for points (Ctrl+A and Delete)
        private void LvPoints_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The list shows the grid's rows, so its selection becomes the grid's for Include, Remove and Force
            dgPoints.SelectedItems.Clear();
            // Clearing first keeps the grid's selection an exact copy, so rows deselected in the
            // list are deselected in the grid too.
            foreach (object item in lvPoints.SelectedItems) dgPoints.SelectedItems.Add(item);
        }

        /// <summary>
        /// PreviewKeyDown runs before the list's own key handling, and setting Handled keeps these
        /// keys from reaching the list's default behaviour.
        /// </summary>
        private void PointsListView_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Handle Ctrl+A to select all
            if (e.Key == System.Windows.Input.Key.A &&
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                lvPoints.SelectAll();
                e.Handled = true;
            }

            // Handle Delete key to remove selected points
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                if (lvPoints.SelectedItems.Count > 0)
                {
                    var result = System.Windows.MessageBox.Show(
                        $"Remove {lvPoints.SelectedItems.Count} selected point(s) from analysis?",
                        "Confirm Remove",
                        MessageBoxButton.YesNo);

                    if (result == MessageBoxResult.Yes)
                    {
                        // The selection is copied to a list so the loop walks a fixed snapshot
                        // rather than the live SelectedItems while points are removed; Cast throws
                        // if any selected item is not a PointGridItem.
                        foreach (PointGridItem item in lvPoints.SelectedItems.Cast<PointGridItem>().ToList())
                        {
                            RemovePointData(item);
                        }
                    }
                }
                // Delete is marked handled even when nothing is selected or the user answers No.
                e.Handled = true;
            }
        }

    }
    /// <summary>
    /// One row of the points view: the point's Id, residual and status, plus its deviation from the
    /// residual statistics, with display strings for the grid.
    /// </summary>
    public class PointGridItem
    {
        public int Id { get; set; }
        public double Residual { get; set; }
        public Proc_Data.PointStatus Status { get; set; }
        public bool IsSelected { get; set; } // For multi-select support

        /// <summary>
        /// Both deltas stay 0 unless the three-argument constructor sets them.
        /// </summary>
        public double DeltaMean { get; set; }
        public double DeltaStdDev { get; set; }
        public bool IsMinimumSet { get; set; }

        /// <summary>
        /// A row with no statistics to compare against, so the deltas show as "N/A"
        /// </summary>
        public PointGridItem(Proc_Data.PointData point)
        {
            Id = point.Id;
            Residual = point.Residual;
            Status = point.Status;
            // Marked as a minimum-set row so both display properties show "N/A"; the
            // three-argument constructor overrides this.
            IsMinimumSet = true;
        }

        /// <summary>
        /// A row compared with the current mean and standard deviation of the residuals: the
        /// point's distance from the mean, and how far that distance exceeds the standard deviation
        /// </summary>
        public PointGridItem(Proc_Data.PointData point, double currentMean, double currentStdDev) : this(point)
        {
            // Signed distance from the mean, e.g. a residual of 0.5 with a mean of 0.3 gives 0.2.
            DeltaMean = point.Residual - currentMean;
            // Positive when the point lies more than one standard deviation from the mean: with a
            // standard deviation of 0.1 the example gives 0.1, while a residual of 0.25 gives 0.05
            // − 0.1 = −0.05.
            DeltaStdDev = Math.Abs(DeltaMean) - currentStdDev;
            // A standard deviation of zero or less leaves nothing to compare against, so the
            // deltas are still computed but displayed as "N/A".
            IsMinimumSet = currentStdDev <= 0;
        }

        /// <summary>
        /// Four decimals in the current culture's format, e.g. 0.2 shows as "0.2000".
        /// </summary>
        public string DeltaMeanDisplay => IsMinimumSet ? "N/A" : DeltaMean.ToString("0.0000");
        public string DeltaStdDevDisplay => IsMinimumSet ? "N/A" : DeltaStdDev.ToString("0.0000");
    }
}
