using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.Geometry;
using PointPairing;
using PointPairing.PointCorrelationModels;
using Proc_Data;
using Proc;
using Line = System.Windows.Shapes.Line;
using Rectangle = System.Windows.Shapes.Rectangle;
using MessageBox = System.Windows.MessageBox;

namespace ProcUI
{
    /// <summary>
    /// The window's state and the helpers its other pieces call: the constructor, the fields the
    /// pieces share, and the small routines that fill the controls from the controller's results.
    /// </summary>
    public partial class ProcMainControl
    {
        private PointCorrelationCoordinator.CorrelationResult _correlationResult;
        private List<PointData> _referencePoints;
        private List<PointData> _testPoints;
        private List<PointData> _cachedTestPoints;
        private Stopwatch _correlateStopwatch = new Stopwatch();
        private bool _createReceivePoint;
        private readonly List<Line> _renderedLines = new List<Line>();
        private Rectangle _originalRectangle;
        private Rectangle _filteredRectangle;
        private Panel _scaleOptionsPanel;
        private Panel _triangleOptionsPanel;
        private Panel _residualsOptionsPanel;
        private TextBox txtFuzzyTolerance;
        private TextBox txtOrientationTolerance;
        private TextBox txtFuzzyMaxPointDistance;
        private TextBox txtFuzzyScaleTolerancePercent;
        private readonly TabStateInfo _savedTabState = new TabStateInfo();

        // Values of the triangle chain and KD-tree option dialogs
        private bool _spatialIndexingEnabled;
        private double _spatialCellSize;
        private bool _checkAdjacentCells;
        private double _angleSimilarityThreshold;
        private int _minTriangleChainLength;
        private double _kdTreeOverlapRatio;
        private int _kdTreeMaxPoints;
        private bool _useAdaptiveRadius;
        private double _adaptiveRadiusFactor;

        // Chain and KD-tree options sent with a correlation
        private int _minSharedEdges;
        private double _minAvgSimilarity;
        private bool _verifyChainSimilarity;
        private bool _verifyStructuralSimilarity;
        private double _maximumSideDistance;
        private bool _kdTreeOptimizedSearch;
        private double _kdTreePruningAngle;
        private bool _kdTreeEarlyTermination;
        private bool _kdTreeFineTuning;

        // Option mirrors loaded from the registry
        private bool _useKDTreeOptimization;
        private bool _usePartialTriangleChainsPhase2;
        private double _partialChainAngleSimilarityThreshold;
        private int _maxReasonableTranslation;
        private double _kdTreeTolerance;
        private double _confidenceThreshold;
        private int _pointNumberingOption;
        private bool _numbersAlreadyNormalized;
        private double _rotationTolerance;
        private bool _formValuesLoaded;
        private bool _protectionActive;
        private bool _autoCADHasFocus;

        // Values saved with the last-used options
        private double TriangleEdgeToleranceFactor { get; set; }
        private double TotalEdgeTrimPercent { get; set; }
        private double RadialEdgeTrimPercent { get; set; }
        private double ZAngleTolerance { get; set; }
        private double RadialGapMultiplier { get; set; }
        private int MinStepsForOutlier { get; set; }
        private int MinMutualPoints { get; set; }
        private bool UseAngularGrouping { get; set; }
        private double KDTreeMaxDistance { get; set; }

        /// <summary>
        /// The window's own values for the options it reads, used where the registry has none
        /// </summary>
        private static readonly Dictionary<string, object> WindowOptionDefaults = new Dictionary<string, object>
        {
            ["ModelType"] = "KDTreeTriangleMatching",
            ["UseKDTree"] = true, ["UseTriangleChains"] = true, ["UsePrefilter"] = false, ["PrefilterLevel"] = PrefilterLevel.Standard,
            ["KDTreeMaxDistance"] = 0.05, ["AngleSimilarityThreshold"] = 0.85,
            ["KDTreeOverlapRatio"] = 0.8, ["KDTreeMaxPointsToConsider"] = 15, ["KDTreeUseAdaptiveRadius"] = false, ["KDTreeAdaptiveRadiusFactor"] = 5.0,
            ["UseTriangleBinning"] = true, ["TriangleBinSize"] = 5.0, ["CheckAdjacentBins"] = true, ["MinChainLength"] = 2,
            ["BinSize"] = 100.0, ["MinMatchesPerBin"] = 2, ["DistanceTolerance"] = 0.1, ["MinPointsForAlignment"] = 5,
            ["IncludeScale"] = false, ["AdvancedRefinementIterations"] = 5, ["AdvancedRefinementThreshold"] = 2.5,
            ["FilterMode"] = "MAD (Median Absolute Deviation)", ["NumberingOption"] = "Sequential", ["CustomStartNumber"] = 1, ["PointNumberingOption"] = 0,
            ["RefTolerance"] = 0.01, ["RefIncludeXrefs"] = false, ["TestTolerance"] = 0.01, ["TestIncludeXrefs"] = false, ["proc"] = 0.01, ["t1"] = 0.01,
            ["ShowGraphics"] = false, ["GraphicsSizeFactor"] = 0.01,
            ["IncludedColor"] = (short)3, ["RemovedColor"] = (short)1, ["ForcedColor"] = (short)5, ["ReferenceColor"] = (short)2,
            ["TestColor"] = (short)4, ["ConnectionColor"] = (short)7, ["UnassignedColor"] = (short)6,
            ["IncludedShape"] = "Circle", ["RemovedShape"] = "Square", ["ForcedShape"] = "Diamond", ["ReferenceShape"] = "Circle", ["TestShape"] = "Square",
            ["EnableLogging"] = false, ["LogLevel"] = "Info", ["LogTriangleGenDetails"] = false, ["LogTriangleMatchDetails"] = false,
            ["LogPointToPointVotes"] = false, ["LogFinalMatches"] = false, ["LogChainMetrics"] = false,
            ["FuzzyTolerance"] = 0.1, ["OrientationTolerance"] = 5, ["FuzzyMaxPointDistance"] = 10.0, ["FuzzyScaleTolerancePercent"] = 5,
            ["UseKDTreeOptimization"] = false, ["UsePartialTriangleChainsPhase2"] = false, ["PartialChainAngleSimilarityThreshold"] = 0.85,
            ["MaxReasonableTranslation"] = 1000, ["KDTreeTolerance"] = 0.01, ["ConfidenceThreshold"] = 0.7, ["NumbersAlreadyNormalized"] = false,
            ["RotationTolerance"] = 1.0,
            ["MinSharedEdges"] = 2, ["MinAvgSimilarity"] = 0.85, ["VerifyChainSimilarity"] = true, ["VerifyStructuralSimilarity"] = true,
            ["MaximumSideDistance"] = 100.0, ["KDTreeOptimizedSearch"] = true, ["KDTreePruningAngle"] = 45.0,
            ["KDTreeEarlyTermination"] = true, ["KDTreeFineTuning"] = false
        };

        /// <summary>
        /// Creates the control and the controller it works through
        /// </summary>
        public ProcMainControl()
        {
            // The options and the controller come first: selecting the first tab while the
            // controls are built already runs MainTabControl_SelectionChanged.
            _procController = new ProcController();
            EnsureWindowOptions();
            InitializeComponent();
            // The advanced settings form is built in the control, so FindName finds its boxes, and
            // is handed to its dialog as a resource
            Resources["AdvancedSettingsForm"] = advancedSettingsHost.Content;
            advancedSettingsHost.Content = null;
        }

        /// <summary>
        /// Gives every option the window reads a value: the registry's own, else the window's default
        /// </summary>
        internal static void EnsureWindowOptions()
        {
            ModelInitializer.EnsureInitialized();
            ModelRegistry.LastUsedOptions ??= new Dictionary<string, object>();
            foreach (var option in WindowOptionDefaults)
            {
                if (!ModelRegistry.LastUsedOptions.ContainsKey(option.Key)) ModelRegistry.LastUsedOptions[option.Key] = option.Value;
            }
        }

        #region Results and state

        /// <summary>
        /// Runs the Procrustes analysis on the correlated pairs, loading them into the controller first
        /// </summary>
        private void btnStartAnalysis_Click(object sender, RoutedEventArgs e)
        {
            if (_procController.GetCorelTestPoints() == null || _procController.GetCorelTestPoints().Count == 0)
            {
                PopulateCorelRefPoints();
            }
            CalculateTransform();
            if (HasIterationResults())
            {
                SetUIMode(true);
                UpdateAccuracyMetrics();
            }
        }

        private bool HasIterationResults()
        {
            var results = _procController?.GetIterationResults();
            return results != null && results.Count > 0;
        }

        /// <summary>
        /// Shows the iteration history of the point in the double-clicked row
        /// </summary>
        private void dgPoints_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (dgPoints.SelectedItem is PointGridItem item)
            {
                var point = _procController.GetCorelTestPoints()?.Find(p => p.Id == item.Id);
                if (point != null) ShowPointIterationHistory(point);
            }
        }

        private void UpdateStatusBar()
        {
            UpdateStatusBar(txtStatusBar?.Text ?? string.Empty);
        }

        private void SetButtonTooltip(string tooltip = null)
        {
            if (btnStartAnalysis != null) btnStartAnalysis.ToolTip = tooltip;
        }

        private void MarkFilterStateChanged(bool isChanged)
        {
            if (btnStartAnalysis != null) btnStartAnalysis.IsEnabled = isChanged && CanStartAnalysis();
            SetButtonTooltip(isChanged ? "Filter settings changed. Run the analysis again to apply them." : null);
        }

        private void UpdateProgress(string message)
        {
            UpdateStatus(message);
            Log.Info(message, "ProcMainControl");
        }

        private void ClearCurrentRatingPointsGrid()
        {
            dgPoints?.UnselectAll();
        }

        private void UpdateTestPointsTabHeader()
        {
            int count = _procController.GetCorelTestPoints()?.Count(p => p.Status != PointStatus.Removed) ?? 0;
            // The tab keeps its title, which the tab routing matches, and shows the count after it
            string title = (tabPointAnalysis?.Header as string ?? string.Empty).Split(" (")[0];
            if (tabPointAnalysis != null) tabPointAnalysis.Header = count > 0 ? $"{title} ({count})" : title;
        }

        private void ClearTestPointsStatus()
        {
            foreach (var point in _procController.GetCorelTestPoints() ?? new List<PointData>())
            {
                point.Status = PointStatus.Included;
            }
        }

        private void EnablePointSelection()
        {
            bool hasSelection = dgPoints?.SelectedItems.Count > 0;
            if (dgPoints != null) dgPoints.IsEnabled = true;
            if (btnInclude != null) btnInclude.IsEnabled = hasSelection;
            if (btnRemove != null) btnRemove.IsEnabled = hasSelection;
            if (btnForce != null) btnForce.IsEnabled = hasSelection;
        }

        private void RemovePointData(PointGridItem item)
        {
            var point = _procController.GetCorelTestPoints()?.Find(p => p.Id == item.Id);
            if (point == null) return;
            point.Status = PointStatus.Removed;
            item.Status = PointStatus.Removed;
            RefreshPointData();
        }

        private void ResetIterationCount()
        {
            _procController.ClearAnalysisState();
            SetUIMode(false);
        }

        private bool CheckAndShowDrawingLabels()
        {
            var testPoints = _procController.GetCorelTestPoints();
            if (testPoints == null || testPoints.Count == 0) return false;
            DisplayAnalysisGraphics();
            return true;
        }

        private void SetCorrelatedState(bool value)
        {
            if (btnRejectPair != null) btnRejectPair.IsEnabled = value;
            UpdateStartAnalysisButtonState();
            UpdateStatusBar(value ? "Correlated" : "Not correlated");
        }

        private bool ApplyCorrelationSettings()
        {
            SaveAsLastUsedOptions();
            return HasIterationResults();
        }

        /// <summary>
        /// True when some correlated points are removed, so the residuals cover a part of the set
        /// </summary>
        private bool IsRunWithIntegratedCohort()
        {
            return _procController.GetCorelTestPoints()?.Any(p => p.Status == PointStatus.Removed) == true;
        }

        private void BuildResidualsWithApplicableCandidates()
        {
            ShowResiduals(_procController.GetCorelTestPoints() ?? new List<PointData>());
        }

        private void BuildResidualsWithApplicableCandidatesSubCohort()
        {
            ShowResiduals((_procController.GetCorelTestPoints() ?? new List<PointData>()).Where(p => p.Status != PointStatus.Removed).ToList());
        }

        private void ShowResiduals(List<PointData> points)
        {
            txtCurrentResiduals.Text = string.Join(Environment.NewLine, points.Select(p => $"{p.Id}: {p.Residual:F4} ({p.Status})"));
            var results = _procController.GetIterationResults();
            if (results != null && results.Count > 0) UpdateTransformationResultForMethod(results.Last());
        }

        private void WriteToErrorConsoleLine(Exception ex, string message, bool isFatal)
        {
            Log.Error($"{message}: {ex.Message}", "ProcMainControl");
            WriteCommandMessage($"{(isFatal ? "Error" : "Warning")}: {message}: {ex.Message}");
        }

        private void WriteCommandMessage(string message)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + message);
        }

        private void PrintCorrelationResult()
        {
            var last = _procController.GetIterationResults()?.LastOrDefault();
            WriteCommandMessage($"{_correlationResult?.ReferencePoints?.Count ?? 0} point pairs; mean {last?.Mean:F4}, SD {last?.StdDev:F4}, max {last?.MaxResidual:F4}");
        }

        private void CreateReceivePoint()
        {
            PushPointsToCivil3D(_procController.GetCorelTestPoints() ?? new List<PointData>(), "检测点");
        }

        private void PrintReceivePointInfo()
        {
            WriteCommandMessage($"{_procController.GetCorelTestPoints()?.Count ?? 0} receive points sent to Civil 3D");
        }

        private bool ConfigureResidualFilter()
        {
            if (_procController.GetCorelTestPoints() == null || _procController.GetCorelTestPoints().Count < 3)
            {
                PopulateCorelRefPoints();
            }
            UpdateFilterOptions();
            return _procController.GetCorelTestPoints()?.Count >= 3;
        }

        private void UpdateMeasurementOptions()
        {
            InitialMatchPointFormValues();
        }

        private void UpdateFixedPointStatus()
        {
            foreach (var point in _procController.GetCorelTestPoints() ?? new List<PointData>())
            {
                if (point.Status == PointStatus.Forced) Log.Info($"Fixed point {point.Id}", "ProcMainControl");
            }
            RefreshPointData();
        }

        #endregion

        #region Correlation display

        /// <summary>
        /// Extracts the point sets that are still empty from the chosen sources
        /// </summary>
        private void ExtractPoints()
        {
            if (_referencePoints == null || _referencePoints.Count == 0) btnExtractRefPoints_Click(this, null);
            if (_testPoints == null || _testPoints.Count == 0) btnExtractTestPoints_Click(this, null);
        }

        /// <summary>
        /// Marks each matched pair of a correlation result, which lists them index for index
        /// </summary>
        private static void PairCorrelatedPoints(PointCorrelationCoordinator.CorrelationResult result)
        {
            int count = Math.Min(result.ReferencePoints?.Count ?? 0, result.TestPoints?.Count ?? 0);
            for (int i = 0; i < count; i++)
            {
                result.ReferencePoints[i].CorrespondingPointId = result.TestPoints[i].Id;
                result.TestPoints[i].CorrespondingPointId = result.ReferencePoints[i].Id;
            }
        }

        private void CreateDebugVisualization(string selectedModel, Dictionary<string, object> options)
        {
            DiagnoseConfigOptions("Correlate " + selectedModel, options);
        }

        private void HighlightCorrelatedPair()
        {
            if (!_graphicsEnabled) return;
            if (lvCorrelatedRefPoints?.SelectedItem is PointData refPoint && lvCorrelatedTestPoints?.SelectedItem is PointData testPoint)
            {
                var start = new Point3d(refPoint.Coordinates.X, refPoint.Coordinates.Y, 0.0);
                var end = new Point3d(testPoint.Coordinates.X, testPoint.Coordinates.Y, 0.0);
                GraphicsCoordinator.Instance.DisplayPoint(start, "REF_CORRELATION", "REF_POINTS", refPoint.Id.ToString());
                GraphicsCoordinator.Instance.DisplayPoint(end, "REF_CORRELATION", "TEST_POINTS", testPoint.Id.ToString());
                GraphicsCoordinator.Instance.DisplayLine(start, end, "REF_CORRELATION", "CORRELATION_LINES");
            }
        }

        private void UpdatePairingAssociationsTable(List<(PointData Reference, PointData Test)> matches)
        {
            lvCorrelatedRefPoints.ItemsSource = matches.Select(m => m.Reference).ToList();
            lvCorrelatedTestPoints.ItemsSource = matches.Select(m => m.Test).ToList();
        }

        private void UpdateRectanglesWithId()
        {
            UpdatePrefilterVisualization();
        }

        /// <summary>
        /// Fills the model combo with the registered models that it does not list yet
        /// </summary>
        private void AvailableModels()
        {
            foreach (var model in ModelRegistry.AvailableModels)
            {
                if (!cboCorrelationModel.Items.OfType<ComboBoxItem>().Any(i => i.Tag?.ToString() == model.Name))
                {
                    cboCorrelationModel.Items.Add(new ComboBoxItem { Content = model.Name, Tag = model.Name });
                }
            }
        }

        private void ShowTabHelp(string tabName)
        {
            UpdateStatus(tabName + ": " + (tabName == "Settings" ? "graphics, markers and logging options" : tabName));
        }

        private void SetCorrelationStatus(string mode)
        {
            if (txtCorrelationStatus != null) txtCorrelationStatus.Text = mode;
        }

        private void SetPointSelectionStatus(string mode)
        {
            if (txtPointSelectionStatus != null) txtPointSelectionStatus.Text = mode;
        }

        /// <summary>
        /// After the automatic run, shows the points and their residuals on the analysis tab
        /// </summary>
        private void ShowAutoProcessResults()
        {
            RefreshPointData();
            UpdateMainResults();
            UpdateAutoProcessButtonState();
        }

        private static T FindControl<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is T element && element.Name == name) return element;
                if (child is DependencyObject dependencyObject)
                {
                    var found = FindControl<T>(dependencyObject, name);
                    if (found != null) return found;
                }
            }
            return null;
        }

        private void SelectAllTextWithDelay(TextBox textBox)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(textBox.SelectAll));
        }

        private void UseCustomTolerance_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox && checkBox.Parent is Panel panel)
            {
                foreach (var textBox in panel.Children.OfType<StackPanel>().SelectMany(s => s.Children.OfType<TextBox>()))
                {
                    textBox.IsEnabled = checkBox.IsChecked == true;
                }
            }
        }

        private void AdvancedButton_OkClick(object sender, RoutedEventArgs e)
        {
            Window dialog = Window.GetWindow((DependencyObject)sender);
            var boxes = FindTextBoxes(dialog).ToList();
            if (boxes.Count < 4) return;
            txtBinSize.Text = boxes[0].Text;
            txtMinMatches.Text = boxes[1].Text;
            txtDistTol.Text = boxes[2].Text;
            txtMinPoints.Text = boxes[3].Text;
            if (double.TryParse(boxes[0].Text, out double binSize)) ModelRegistry.LastUsedOptions[OptionNames.LShapeOptions.BinSize] = binSize;
            if (int.TryParse(boxes[1].Text, out int minMatches)) ModelRegistry.LastUsedOptions[OptionNames.CommonOptions.MinimumMatches] = minMatches;
            if (double.TryParse(boxes[2].Text, out double distTol)) ModelRegistry.LastUsedOptions[OptionNames.LShapeOptions.DistanceTolerance] = distTol;
            if (int.TryParse(boxes[3].Text, out int minPoints)) ModelRegistry.LastUsedOptions[OptionNames.CommonOptions.MinPoints] = minPoints;
            dialog.DialogResult = true;
        }

        private static IEnumerable<TextBox> FindTextBoxes(DependencyObject parent)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is TextBox textBox) yield return textBox;
                else if (child is DependencyObject dependencyObject)
                {
                    foreach (var found in FindTextBoxes(dependencyObject)) yield return found;
                }
            }
        }

        #endregion

        #region Start-up, settings and logging

        private void InitializeUIElements()
        {
            AvailableModels();
            InitializeAlgorithmUI();
            InitializeFilterModels();
            InitialMatchPointFormValues();
            LoadConfiguration();
            InitializeGraphicsOptionHandlers();
            ApplyGraphicsConfiguration();
            LoadCorrelationOptionFields();
            SetupDataGridStyling();
        }

        /// <summary>
        /// Loads the chain, KD-tree and dialog values a correlation sends from the saved options
        /// </summary>
        private void LoadCorrelationOptionFields()
        {
            _minSharedEdges = ModelRegistry.GetOption<int>("MinSharedEdges");
            _minAvgSimilarity = ModelRegistry.GetOption<double>("MinAvgSimilarity");
            _verifyChainSimilarity = ModelRegistry.GetOption<bool>("VerifyChainSimilarity");
            _verifyStructuralSimilarity = ModelRegistry.GetOption<bool>("VerifyStructuralSimilarity");
            _maximumSideDistance = ModelRegistry.GetOption<double>("MaximumSideDistance");
            _kdTreeOptimizedSearch = ModelRegistry.GetOption<bool>("KDTreeOptimizedSearch");
            _kdTreePruningAngle = ModelRegistry.GetOption<double>("KDTreePruningAngle");
            _kdTreeEarlyTermination = ModelRegistry.GetOption<bool>("KDTreeEarlyTermination");
            _kdTreeFineTuning = ModelRegistry.GetOption<bool>("KDTreeFineTuning");
            _spatialIndexingEnabled = ModelRegistry.GetOption<bool>(OptionNames.TriangleChainOptions.UseTriangleBinning);
            _spatialCellSize = ModelRegistry.GetOption<double>(OptionNames.TriangleChainOptions.BinSize);
            _checkAdjacentCells = ModelRegistry.GetOption<bool>(OptionNames.TriangleChainOptions.CheckAdjacentBins);
            _minTriangleChainLength = ModelRegistry.GetOption<int>(OptionNames.TriangleChainOptions.MinChainLength);
            _kdTreeOverlapRatio = ModelRegistry.GetOption<double>(OptionNames.KDTreeOptions.OverlapRatio);
            _kdTreeMaxPoints = ModelRegistry.GetOption<int>(OptionNames.KDTreeOptions.MaxPointsToConsider);
            _useAdaptiveRadius = ModelRegistry.GetOption<bool>(OptionNames.KDTreeOptions.UseAdaptiveRadius);
            _adaptiveRadiusFactor = ModelRegistry.GetOption<double>(OptionNames.KDTreeOptions.AdaptiveRadiusFactor);
        }

        /// <summary>
        /// Selects the first transform target and point sources where none is chosen yet
        /// </summary>
        private void PopulateLayerSelections()
        {
            foreach (var combo in new[] { cboTransformTarget, cboRefPointSource, cboTestPointSource })
            {
                if (combo != null && combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;
            }
        }

        private void SaveCurrentSettings()
        {
            SaveAsLastUsedOptions();
            SaveGraphicsOptions();
            DebugLoggerConfig.Instance.SaveConfig();
        }

        private void CleanupResources()
        {
            ClearViewports();
            _renderedLines.Clear();
        }

        private void ChkEnableLogging_CheckedChanged(object sender, RoutedEventArgs e)
        {
            bool enabled = chkEnableLogging.IsChecked == true;
            DebugLoggerConfig.Instance.EnableLogging = enabled;
            if (enabled && string.IsNullOrEmpty(DebugLogger.Instance.GetLogFilePath()))
            {
                Log.Initialize();
            }
            DebugLogger.Instance.SetEnabled(enabled);
        }

        private void ChkDebugOption_CheckedChanged(object sender, RoutedEventArgs e)
        {
            var config = DebugLoggerConfig.Instance;
            bool isChecked = (sender as CheckBox)?.IsChecked == true;
            if (sender == chkLogTriangleGen) config.LogTriangleGeneration = isChecked;
            else if (sender == chkLogTriangleMatch) config.LogTriangleMatches = isChecked;
            else if (sender == chkLogPointVotes) config.LogPointMappingVotes = isChecked;
            else if (sender == chkLogFinalMatches) config.LogFinalMatches = isChecked;
            else if (sender == chkLogChainMetrics) config.LogChainMetrics = isChecked;
        }

        private void btnSaveDebugSettings_Click(object sender, RoutedEventArgs e)
        {
            bool saved = DebugLoggerConfig.Instance.SaveConfig();
            UpdateStatus(saved ? "Debug settings saved" : "Debug settings could not be saved");
        }

        private void btnClearLog_Click(object sender, RoutedEventArgs e)
        {
            string path = DebugLogger.Instance.GetLogFilePath();
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                Log.Close();
                File.WriteAllText(path, string.Empty);
                Log.Initialize();
            }
            UpdateStatus("Log cleared");
        }

        private void btnResetToDefaults_Click(object sender, RoutedEventArgs e)
        {
            foreach (var box in new[] { chkLogTriangleGen, chkLogTriangleMatch, chkLogPointVotes, chkLogFinalMatches, chkLogChainMetrics })
            {
                box.IsChecked = false;
            }
            cboLogLevel.SelectedIndex = (int)DebugLogger.LogLevel.Info;
        }

        #endregion
    }
}
