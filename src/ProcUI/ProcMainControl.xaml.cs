/*
 * Hosts the main WPF user control. On load it validates the license first and closes the host
 * window if validation fails or throws. Otherwise it builds the UI elements and fills the layer
 * choices, then restores each matching, logging and graphics option from the model registry or the
 * debug logger configuration and wires up its change handlers. On unload it saves settings,
 * releases resources and closes the log. InitializeMainContainerLayout builds the tab grids
 * separately and only logs the active correlation model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Proc_Data;
using Line = System.Windows.Shapes.Line;
using System.Diagnostics.CodeAnalysis;
using ProcUI.Licensing;
using System.Security.Cryptography;
using PointPairing;
using PointPairing.PointCorrelationModels;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Windows.Shapes.Rectangle;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Proc;


namespace ProcUI
{
    /// <summary>
    /// Interaction logic for ProcMainControl.xaml
    /// </summary>
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// Source of the iteration results read by HasEnoughIterations. That property dereferences
        /// this field without a null check, so it must be assigned before the property is read;
        /// with 2 results the property is false and with 3 it is true.
        /// </summary>
        private ProcController _procController;
        // Add these fields to store the last processing results
        private List<PointData> _lastReferencePoints;
        private List<PointData> _lastTargetPoints;
        private List<PointData> _selectedPoints;
        private PointPairing.PointCorrelationCoordinator.CorrelationResult _lastCorrelationResults;
        private Stopwatch _correlateWatch;
        
        private Rectangle _backgroundGridRect;
        private Rectangle _gridLines;
        private TextBox _txtHorizAnisotropy;
        private TextBox _txtVertAnisotropy;
        private TextBox _txtDistanceAnisotropy;
        private TextBox _txtResidualAnisotropy;
        private double _minAngleThreshold;
        private bool _knnLogsEnabled;
        private bool _kdTreeVisible;
        private double _minLinksSliderValue ;
        private double _minLinksMaxValue;
        private double _progressiveReductionValue;
        private int _minLinksThreshold;
        private bool _detailedLoggingEnabled;
        private double _kdTreeDistance;
        private int _customStartNumber;
        private bool _customStartSpecified;
        private PointPairing.PointCorrelationCoordinator _correlationCoordinator;
        private TextBlock _txtKdTreeCoreDistance;
        private TextBlock _txtKdTreeConnectedLinks;
        private TabItem _visualizationTab;
        private bool _prefilteringEnabled;
        private bool _isProcessing;
        private ControlState _controlState;
        /// <summary>
        /// Filled from the ShowGraphics registry option during load, before the graphics checkbox
        /// state is restored. Any Checked handler that the restore triggers therefore already sees
        /// this value.
        /// </summary>
        private bool _graphicsEnabled;
        private Grid _pointSelectionGrid;
        private Grid _correlationGrid;
        private Grid _analysisGrid;
        private Grid _optionsGrid;
        private Grid _transformGrid;

        /// <summary>
        /// Checks if we have enough iterations for analysis
        /// </summary>
        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "<Pending>")]
        private bool HasEnoughIterations => _procController.GetIterationResults() != null && 
                                           _procController.GetIterationResults().Count >= 3;

        /// <summary>
        /// Builds the grids of the main container tabs
        /// </summary>
        private void InitializeMainContainerLayout()
        {
            // Any exception from a grid builder stops the builders after it, so the later grid
            // fields keep their earlier values, null if never set. For example, if
            // CreateFallbackUI throws, the analysis, transform and options grids stay unassigned.
            // The error is logged and not rethrown.
            try
            {
                Log.Debug("Initializing main container layout", "MainLayout");
                // Each builder's result is stored in the grid field for its tab, in this fixed
                // order.
                _pointSelectionGrid = CreateMissingPrefixControl();
                Log.Debug("Point selection grid created", "MainLayout");
                _correlationGrid = CreateFallbackUI();
                Log.Debug("Correlation grid created", "MainLayout");
                _analysisGrid = DynamicAccuracyControl();
                Log.Debug("Analysis grid created", "MainLayout");
                _transformGrid = ArrowsControl();
                Log.Debug("Transform grid created", "MainLayout");
                _optionsGrid = CreateFilterOptionsPanel();
                Log.Debug("Options grid created", "MainLayout");

                // The registry is initialized before ActiveModelId is read. The value is only
                // written to the log here and does not affect the layout.
                PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();
                string activeModel = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<string>("ActiveModelId");
                Log.Debug("Active correlation model: " + activeModel, "MainLayout");
                Log.Debug("Main container layout initialization completed", "MainLayout");
            }
            catch (Exception ex)
            {
                // The message goes to both the debugger output and the log, and the stack trace is
                // logged as a separate entry.
                Debug.WriteLine("Error initializing main container layout: " + ex.Message);
                Log.Error("Error initializing main container layout: " + ex.Message, "MainLayout");
                Log.Error("Stack trace: " + ex.StackTrace, "MainLayout");
            }
        }
        
        /// <summary>
        /// Loads the control and performs license validation and UI initialization
        /// </summary>
        private void ProcMainControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The outer try covers the license check and every option restore. An unexpected
            // exception shows a message box, and the two source-selection calls after the catch
            // still run.
            try
            {
                // Initialize model registry
                ModelInitializer.EnsureInitialized();
                
                // License check
                try
                {
                    Log.Info("Performing license validation on control load", "ProcMainControl");
                    // The boolean result alone decides whether loading goes on; the status message
                    // is used only for logging.
                    bool isLicensed = LemonSqueezyLicense.ValidateLicense();
                    
                    if (!isLicensed)
                    {
                        // Show the license dialog
                        Log.Warning("License validation failed: " + LemonSqueezyLicense.StatusMessage, "ProcMainControl");
                        
                        // Create and show the license dialog
                        var licenseDialog = new LicenseRequestDialog();
                        // Making the host window the owner keeps the dialog modal to it, and
                        // ShowDialog blocks until the user closes it. When it returns, the host
                        // window is closed without calling ValidateLicense again.
                        licenseDialog.Owner = Window.GetWindow(this);
                        licenseDialog.ShowDialog();
                        
                        // If still not licensed after dialog closes, close the application
                        Log.Info("License dialog closed - shutting down application", "ProcMainControl");
                        
                        // Get parent window and close it, which will exit the application
                        var parentWindow = System.Windows.Window.GetWindow(this);
                        // Window.GetWindow returns null when the control has no WPF Window
                        // ancestor, so the null-conditional call skips closing in that case. The
                        // return leaves the whole method, so the source-selection calls at the end
                        // do not run either.
                        parentWindow?.Close();
                        return;
                    }
                    
                    // Check if this is a trial license - show days remaining
                    if (LemonSqueezyLicense.IsTrialLicense)
                    {
                        // The remaining day count is only logged; trial and standard licenses load
                        // the same way from here on.
                        Log.Info($"Trial license active: {LemonSqueezyLicense.DaysRemaining} days remaining", "ProcMainControl");
                    }
                    else
                    {
                        Log.Info("Standard license validated successfully", "ProcMainControl");
                    }
                }
                catch (Exception licEx)
                {
                    // Log the error
                    Log.Error("License validation error: " + licEx.Message, "ProcMainControl");
                    
                    // Without a validated license the control does not continue loading
                    Log.Info("License could not be validated - shutting down application", "ProcMainControl");
                    // An exception during the license check is handled like a failed validation:
                    // the host window is closed and loading stops before any option is restored.
                    var parentWindow = System.Windows.Window.GetWindow(this);
                    parentWindow?.Close();
                    return;
                }

                // Everything below touches named controls, so InitializeUIElements has to run
                // before any of them.
                Log.Info("Initializing control settings", "ProcMainControl");
                
                // Initialize UI elements FIRST before using them
                InitializeUIElements();
                // Layer choices are filled before any option is restored or any source-selection
                // handler runs.
                PopulateLayerSelections();
                
                // Initialize model registry and state
                PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();
                
                // Each option block checks its control for null, so a missing control only skips
                // that one option and does not throw.
                if (chkUsePrefilter != null)
                {
                    // Get the current value from registry (which should already be initialized)
                    var prefiltering = ModelRegistry.GetOption<bool>("UsePrefilter");
                    
                    // IsChecked is assigned before the handlers are attached, so restoring the
                    // saved value does not run chkUsePrefilter_Changed. EnablePrefilterControls is
                    // then called directly to bring the dependent controls in line with the
                    // restored value.
                    chkUsePrefilter.IsChecked = prefiltering;
                    chkUsePrefilter.Checked += chkUsePrefilter_Changed;
                    chkUsePrefilter.Unchecked += chkUsePrefilter_Changed;
                    EnablePrefilterControls(prefiltering);
                }
                
                // Initialize prefilter dropdown
                if (cboPrefilterLevel != null)
                {
                    // Get the current value from registry
                    var level = ModelRegistry.GetOption<PrefilterLevel>("PrefilterLevel");
                
                    // Set the dropdown selection
                    foreach (ComboBoxItem item in cboPrefilterLevel.Items)
                    {
                        // An item is selected when the text of its Tag equals the enum value's
                        // name. If no item matches, the selection is left as it was. An item that
                        // is not a ComboBoxItem fails the foreach cast, and a null Tag throws;
                        // both go to the outer catch.
                        if (item.Tag.ToString() == level.ToString())
                        {
                            // Only the first matching item is selected. This happens before
                            // SelectionChanged is subscribed, so restoring the level raises no
                            // change handling.
                            cboPrefilterLevel.SelectedItem = item;
                            break;
                        }
                    }
                
                    // Add change handler
                    cboPrefilterLevel.SelectionChanged += cboPrefilterLevel_Changed;
                }
                
                // Initialize triangle chains controls
                if (chkUseTriangleChains != null)
                {
                    // Get the current value from registry
                    var useTriangles = ModelRegistry.GetOption<bool>("UseTriangleChains");
                    
                    // Set the checkbox state
                    chkUseTriangleChains.IsChecked = useTriangles;
                    // The same handler serves both Checked and Unchecked. The saved state was set
                    // just before it was attached, so EnableTriangle is called explicitly to
                    // update the dependent controls.
                    chkUseTriangleChains.Checked += ChkUseTriangleChains_Changed;
                    chkUseTriangleChains.Unchecked += ChkUseTriangleChains_Changed;
                    
                    // Update UI visibility
                    EnableTriangle(useTriangles);
                }
                
                // Initialize KD-tree controls
                if (chkUseKDTree != null)
                {
                    // Same pattern as the prefilter option: restore the state, then attach the
                    // handlers, then pass the restored flag to EnableTextContent to sync the
                    // related controls.
                    var useKDTree = ModelRegistry.GetOption<bool>("UseKDTree");
                    chkUseKDTree.IsChecked = useKDTree;
                    chkUseKDTree.Checked += chkUseKDTree_CheckedChanged;
                    chkUseKDTree.Unchecked += chkUseKDTree_CheckedChanged;
                    EnableTextContent(useKDTree);
                }

                // Set up logging checkboxes if loaded
                if (chkEnableLogging != null)
                {
                    // Unlike the matching options, the handlers are attached before IsChecked is
                    // assigned. If the assignment changes the checkbox state,
                    // ChkEnableLogging_CheckedChanged runs during load.
                    chkEnableLogging.Checked += ChkEnableLogging_CheckedChanged;
                    chkEnableLogging.Unchecked += ChkEnableLogging_CheckedChanged;
                    chkEnableLogging.IsChecked = DebugLoggerConfig.Instance.EnableLogging;
                }

                if (cboLogLevel != null)
                {
                    // The handler is attached first, so setting SelectedIndex runs
                    // cboLogLevel_SelectionChanged whenever the index changes. The index is the
                    // enum's numeric value, so the item order must follow the enum order; for
                    // example, value 2 selects the third item.
                    cboLogLevel.SelectionChanged += cboLogLevel_SelectionChanged;
                    cboLogLevel.SelectedIndex = (int)DebugLoggerConfig.Instance.GetLogLevelEnum();
                }

                if (btnSaveDebugSettings != null)
                {
                    // The button click handlers are attached only when their buttons exist.
                    btnSaveDebugSettings.Click += btnSaveDebugSettings_Click;
                }

                if (btnClearLog != null)
                {
                    btnClearLog.Click += btnClearLog_Click;
                }

                if (btnResetToDefaults != null)
                {
                    btnResetToDefaults.Click += btnResetToDefaults_Click;
                    
                    // Change button appearance to indicate it's disabled
                    btnResetToDefaults.IsEnabled = false;
                    btnResetToDefaults.Background = new SolidColorBrush(Colors.LightGray);
                    
                    // Add tooltip to indicate functionality is not fully implemented
                    ToolTipService.SetShowOnDisabled(btnResetToDefaults, true);
                    btnResetToDefaults.ToolTip = "This functionality is not fully implemented in this version";
                }

                if (chkLogTriangleGen != null)
                {
                    // The five debug-log checkboxes share ChkDebugOption_CheckedChanged, so the
                    // handler can tell which option changed only through its sender. Their
                    // handlers are attached before each state is restored, so restoring a state
                    // that differs from the current one runs the handler.
                    chkLogTriangleGen.Checked += ChkDebugOption_CheckedChanged;
                    chkLogTriangleGen.Unchecked += ChkDebugOption_CheckedChanged;
                    chkLogTriangleGen.IsChecked = DebugLoggerConfig.Instance.LogTriangleGeneration;
                }

                if (chkLogTriangleMatch != null)
                {
                    chkLogTriangleMatch.Checked += ChkDebugOption_CheckedChanged;
                    chkLogTriangleMatch.Unchecked += ChkDebugOption_CheckedChanged;
                    chkLogTriangleMatch.IsChecked = DebugLoggerConfig.Instance.LogTriangleMatches;
                }

                if (chkLogPointVotes != null)
                {
                    chkLogPointVotes.Checked += ChkDebugOption_CheckedChanged;
                    chkLogPointVotes.Unchecked += ChkDebugOption_CheckedChanged;
                    chkLogPointVotes.IsChecked = DebugLoggerConfig.Instance.LogPointMappingVotes;
                }

                if (chkLogFinalMatches != null)
                {
                    chkLogFinalMatches.Checked += ChkDebugOption_CheckedChanged;
                    chkLogFinalMatches.Unchecked += ChkDebugOption_CheckedChanged;
                    chkLogFinalMatches.IsChecked = DebugLoggerConfig.Instance.LogFinalMatches;
                }

                if (chkLogChainMetrics != null)
                {
                    chkLogChainMetrics.Checked += ChkDebugOption_CheckedChanged;
                    chkLogChainMetrics.Unchecked += ChkDebugOption_CheckedChanged;
                    chkLogChainMetrics.IsChecked = DebugLoggerConfig.Instance.LogChainMetrics;
                }
                
                // Now safe to initialize graphics controls
                if (chkEnableGraphics != null)
                {
                    // Unlike the matching options, the handlers are attached before IsChecked is
                    // assigned. Restoring a true value therefore runs ChkEnableGraphics_Checked
                    // during load.
                    chkEnableGraphics.Checked += ChkEnableGraphics_Checked;
                    chkEnableGraphics.Unchecked += ChkEnableGraphics_Unchecked;
                    // The registry is initialized again right before ShowGraphics is read, so this
                    // block does not rely on the earlier calls having succeeded.
                    PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();
                    var graphicsEnabled = PointPairing.PointCorrelationModels.ModelRegistry
                        .GetOption<bool>("ShowGraphics");
                    // The field is set before IsChecked, so when ChkEnableGraphics_Checked runs
                    // because of the assignment, the field already holds the restored value.
                    _graphicsEnabled = graphicsEnabled;
                    chkEnableGraphics.IsChecked = graphicsEnabled;
                }
            }
            catch (Exception ex)
            {
                // After the message box the method goes on, so a failed option restore still
                // leaves the source-selection updates below to run.
                MessageBox.Show(
                    $@"Error initializing Point Pairing UI: {ex.Message}",
                    "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // These calls sit outside the try and pass null event args, so the reference and test
            // source panels are refreshed even after an initialization error. An exception thrown
            // here is not caught by this method.
            cboRefPointSource_SelectionChanged(cboRefPointSource, null);
            cboTestPointSource_SelectionChanged(cboTestPointSource, null);
        }

        /// <summary>
        /// Saves settings, releases resources and closes the log when the control is unloaded
        /// </summary>
        private void ProcMainControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // The steps run in this order: save settings, release resources, then close the log
            // last so the earlier steps can still write to it.
            try
            {
                SaveCurrentSettings();
                Log.Info("Settings saved on unload", "ProcMainControl");
                Debug.WriteLine("ProcMainControl unloading");
                CleanupResources();
                Log.Info("Resources released, closing log", "ProcMainControl");
                Log.Close();
            }
            catch (Exception ex)
            {
                // If SaveCurrentSettings or CleanupResources throws, the steps after it are
                // skipped, but the log is still closed here.
                Debug.WriteLine("Error during unload: " + ex.Message);
                Log.Error("Error during unload: " + ex.Message, "ProcMainControl");
                Log.Close();
            }
        }
    }
}
