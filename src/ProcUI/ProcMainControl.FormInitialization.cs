using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Proc_Data;
using ProcUI;

using PointPairing.PointCorrelationModels;

namespace ProcUI
{
    /// <summary>
    /// Interaction logic for ProcMainControl.xaml
    /// </summary>
    public partial class ProcMainControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Creates the hidden text boxes that hold the fuzzy matching tolerances.
        /// Initializes all the default values for each model and prepares for use.
        /// </summary>
        private void InitializeAlgorithmUI()
        {
            // Initialize model parameters
            ModelInitializer.EnsureInitialized();
            // These boxes are created in code and collapsed, so they never show on the panel;
            // their Text is the only copy the control keeps of these four tolerances.
            txtFuzzyTolerance = new System.Windows.Controls.TextBox { Text = ModelRegistry.GetOption<double>("FuzzyTolerance").ToString(), Visibility = Visibility.Collapsed };
            txtOrientationTolerance = new System.Windows.Controls.TextBox { Text = ModelRegistry.GetOption<int>("OrientationTolerance").ToString(), Visibility = Visibility.Collapsed };
            txtFuzzyMaxPointDistance = new System.Windows.Controls.TextBox { Text = ModelRegistry.GetOption<double>("FuzzyMaxPointDistance").ToString(), Visibility = Visibility.Collapsed };
            txtFuzzyScaleTolerancePercent = new System.Windows.Controls.TextBox { Text = ModelRegistry.GetOption<int>("FuzzyScaleTolerancePercent").ToString(), Visibility = Visibility.Collapsed };
            // The boxes join the visual tree only when the root content is a Panel; otherwise they
            // exist unattached and still hold their values.
            if (Content is System.Windows.Controls.Panel panel)
            {
                // Each call adds four more collapsed boxes to the panel, so running this method
                // again leaves earlier copies in the tree.
                panel.Children.Add(txtFuzzyTolerance);
                panel.Children.Add(txtOrientationTolerance);
                panel.Children.Add(txtFuzzyMaxPointDistance);
                panel.Children.Add(txtFuzzyScaleTolerancePercent);
            }
            // These fields mirror registry options and are loaded again at the end of
            // InitialMatchPointFormValues, so both places must read the same keys.
            _useKDTreeOptimization = ModelRegistry.GetOption<bool>("UseKDTreeOptimization");
            KDTreeMaxDistance = ModelRegistry.GetOption<double>("KDTreeMaxDistance");
            _usePartialTriangleChainsPhase2 = ModelRegistry.GetOption<bool>("UsePartialTriangleChainsPhase2");
            // This value is read here but not in the later reload, so it keeps whatever was stored
            // when this method ran.
            _partialChainAngleSimilarityThreshold = ModelRegistry.GetOption<double>("PartialChainAngleSimilarityThreshold");
            _maxReasonableTranslation = ModelRegistry.GetOption<int>("MaxReasonableTranslation");
            _kdTreeTolerance = ModelRegistry.GetOption<double>("KDTreeTolerance");
            _confidenceThreshold = ModelRegistry.GetOption<double>("ConfidenceThreshold");
            _pointNumberingOption = ModelRegistry.GetOption<int>("PointNumberingOption");
            _numbersAlreadyNormalized = ModelRegistry.GetOption<bool>("NumbersAlreadyNormalized");
            _rotationTolerance = ModelRegistry.GetOption<double>("RotationTolerance");
        }
        public bool AreGraphicsEnabled() => _graphicsEnabled;
        /// <summary>
        /// Retrieves a value from the given dictionary if it exists and is of the expected type.
        /// Falls back to ModelRegistry if the value is not found in the dictionary.
        /// </summary>
        /// <typeparam name="T">The expected type of the value</typeparam>
        /// <param name="dict">The dictionary containing form state</param>
        /// <param name="key">The key to look for</param>
        /// <returns>The value from the dictionary, or from ModelRegistry if not found</returns>
        private T GetDictValueOrRegistryValue<T>(Dictionary<string, object> dict, string key)
        {
            // First ensure models are initialized so ModelRegistry has values
            ModelInitializer.EnsureInitialized();

            // Try to get from dictionary
            if (dict.TryGetValue(key, out object value) && value is T typedValue)
            {
                // The dictionary value is used only when it already has type T; a boxed int stored
                // under a key read as double fails the type test and falls through to the
                // registry.
                return typedValue;
            }

            // Fall back to ModelRegistry
            return ModelRegistry.GetOption<T>(key);
        }

        /// <summary>
        /// Selection is routed through a delayed helper, likely because selecting during mouse-down
        /// would be undone when the click places the caret.
        /// </summary>
        private void TextBox_PreviewMouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                SelectAllTextWithDelay(textBox);
            }
        }

        // Selects the saved filter model, or the first one if it is not listed
        private void InitializeFilterModels()
        {
            // An empty or missing dropdown is left untouched, because selecting index 0 on an
            // empty list would select nothing.
            if (cboFilterModel != null && cboFilterModel.Items.Count > 0)
            {
                // Find and select the currently selected filter model
                string selectedModel = ModelRegistry.GetOption<string>("FilterMode");

                // Loop through items to find matching model
                foreach (object item in cboFilterModel.Items)
                {
                    // Content is compared by its string form; a non-ComboBoxItem entry is skipped
                    // and never selected.
                    if (item is ComboBoxItem cbi && cbi.Content.ToString() == selectedModel)
                    {
                        cboFilterModel.SelectedItem = cbi;
                        Log.Info("Selected existing filter model: " + selectedModel, "ProcMainControl");
                        // Returning here keeps the fallback below from replacing a stored model
                        // that was found.
                        return;
                    }
                }

                // If no item matched, default to first item
                cboFilterModel.SelectedIndex = 0;
                Log.Info("No filter model selected, defaulting to first item", "ProcMainControl");
            }
        }
        // Loads the form controls from the model registry
        private void InitialMatchPointFormValues()
        {
            // Runs once per control: the flag is set only after every control has loaded, so a
            // failed pass is retried on the next call while a successful one is never repeated.
            if (_formValuesLoaded) return;
            try
            {
                Log.Info("Initializing UI elements from model values", "ProcMainControl");

                // Ensure models are initialized
                ModelInitializer.EnsureInitialized();

                // Initialize advanced options panel
                if (cboTestPointSource != null)
                {
                    // The test point source is not read from the registry; this fixed caption is
                    // selected every time the form loads.
                    string savedSource = "All points in window";
                    foreach (System.Windows.Controls.ComboBoxItem item in cboTestPointSource.Items)
                    {
                        if (item.Content.ToString() == savedSource)
                        {
                            cboTestPointSource.SelectedItem = item;
                            break;
                        }
                    }
                }
                // Initialize algorithm dropdown from ModelRegistry
                Log.Debug("Setting correlation model dropdown...", "ProcMainControl");
                string modelName = ModelRegistry.GetOption<string>("ModelType");
                Log.Debug("Selected model name: " + modelName, "ProcMainControl");

                // Try to select the model in the dropdown
                foreach (System.Windows.Controls.ComboBoxItem item in cboCorrelationModel.Items)
                {
                    // Correlation models are matched on the item Tag, not on the displayed
                    // Content, so a Tag that is missing or differs from the stored name leaves the
                    // dropdown on its previous selection.
                    if (item.Tag.ToString() == modelName)
                    {
                        cboCorrelationModel.SelectedItem = item;

                        break;
                    }
                }

                

                chkUseKDTree.IsChecked = ModelRegistry.GetOption<bool>(ModelConstants.UseKDTree);
                // Fixed four-decimal formatting: a stored 0.5 shows as "0.5000".
                txtKDTreeDistance.Text = ModelRegistry.GetOption<double>(ModelConstants.KDTreeSearchDist).ToString("0.0000");

                chkUseTriangleChains.IsChecked = ModelRegistry.GetOption<bool>(ModelConstants.UseTriangleChains);
                txtAngleSimilarityThreshold.Text = ModelRegistry.GetOption<double>(ModelConstants.AngleThreshold).ToString("0.0000");

                // FuzzyMatchPoints
                chkUsePrefilter.IsChecked = ModelRegistry.GetOption<bool>("UsePrefilter");
                var currentLevel = ModelRegistry.GetOption<PrefilterLevel>("PrefilterLevel");

                foreach (System.Windows.Controls.ComboBoxItem item in cboPrefilterLevel.Items)
                {
                    // Prefilter levels are matched by comparing the Tag text with the enum's
                    // ToString name, so each Tag must spell the enum member exactly.
                    if (item.Tag.ToString() == currentLevel.ToString())
                    {
                        cboPrefilterLevel.SelectedItem = item;
                        break;
                    }
                }

                // Load scale compatibility settings
                if (chkIncludeScale != null)
                    chkIncludeScale.IsChecked = ModelRegistry.GetOption<bool>(FilterModelConstants.IncludeScale);

                // Load iteration and threshold settings
                if (txtIterations != null)
                    txtIterations.Text = ModelRegistry.GetOption<int>(FilterModelConstants.Iterations).ToString();

                if (txtThreshold != null)
                    txtThreshold.Text = ModelRegistry.GetOption<double>(FilterModelConstants.ThresholdPercent).ToString("0.0000");

                // Load selected filter model
                string selectedFilterModel = ModelRegistry.GetOption<string>("FilterMode");

                // Find and select the matching item in filter model dropdown
                foreach (System.Windows.Controls.ComboBoxItem item in cboFilterModel.Items)
                {
                    // Filter models, numbering options and log levels are matched on displayed
                    // Content, so renaming an item's caption stops the stored value from being
                    // found and the previous selection stays in place.
                    if (item.Content.ToString() == selectedFilterModel)
                    {
                        cboFilterModel.SelectedItem = item;
                        break;
                    }
                }

                if (cboNumberingOption != null)
                {
                    string selectedNumbering = ModelRegistry.GetOption<string>("NumberingOption");
                    Log.Debug("Selected numbering option from ModelRegistry: " + selectedNumbering, "ProcMainControl");

                    // Log all available items in the dropdown
                    
                    foreach (ComboBoxItem item in cboNumberingOption.Items)
                    {
                        // Each item is logged before it is compared, which lists every caption up
                        // to the match when a stored option is not found.
                        Log.Debug($"Dropdown item: {item.Content}", "ProcMainControl");
                        if (item.Content.ToString() == selectedNumbering)
                        {
                            cboNumberingOption.SelectedItem = item;
                            Log.Info("Selected numbering option: " + selectedNumbering, "ProcMainControl");
                            break;
                        }
                    }
                }

                // Initialize custom start number if available
                if (txtCustomStartNumber != null)
                    txtCustomStartNumber.Text = ModelRegistry.GetOption<int>(FilterModelConstants.StartNum).ToString();

                // Load reference tolerance values
                if (txtRefTolerance != null)
                    txtRefTolerance.Text = ModelRegistry.GetOption<double>("RefTolerance").ToString();

                if (chkRefIncludeXrefs != null)
                    chkRefIncludeXrefs.IsChecked = ModelRegistry.GetOption<bool>("RefIncludeXrefs");

                // Load test tolerance values
                if (txtTestTolerance != null)
                    txtTestTolerance.Text = ModelRegistry.GetOption<double>("TestTolerance").ToString();

                if (chkTestIncludeXrefs != null)
                    chkTestIncludeXrefs.IsChecked = ModelRegistry.GetOption<bool>("TestIncludeXrefs");

                if (chkEnableGraphics != null)
                    chkEnableGraphics.IsChecked = ModelRegistry.GetOption<bool>("ShowGraphics");

                if (txtGraphicsSizeFactor != null)
                    txtGraphicsSizeFactor.Text = ModelRegistry.GetOption<double>("GraphicsSizeFactor").ToString("0.00");

                // Graphics color dropdowns
                if (cboIncludedColor != null) cboIncludedColor.SelectedIndex = GetColorIndex("IncludedColor");
                if (cboRemovedColor != null) cboRemovedColor.SelectedIndex = GetColorIndex("RemovedColor");
                if (cboForcedColor != null) cboForcedColor.SelectedIndex = GetColorIndex("ForcedColor");
                if (cboReferenceColor != null) cboReferenceColor.SelectedIndex = GetColorIndex("ReferenceColor");
                if (cboTestColor != null) cboTestColor.SelectedIndex = GetColorIndex("TestColor");
                // The connection colour has no matching shape dropdown; only five shapes are
                // loaded below.
                if (cboConnectionColor != null) cboConnectionColor.SelectedIndex = GetColorIndex("ConnectionColor");

                // Graphics shape dropdowns
                if (cboIncludedShape != null) cboIncludedShape.SelectedIndex = GetShapeIndex("IncludedShape");
                if (cboRemovedShape != null) cboRemovedShape.SelectedIndex = GetShapeIndex("RemovedShape");
                if (cboForcedShape != null) cboForcedShape.SelectedIndex = GetShapeIndex("ForcedShape");
                if (cboReferenceShape != null) cboReferenceShape.SelectedIndex = GetShapeIndex("ReferenceShape");
                if (cboTestShape != null) cboTestShape.SelectedIndex = GetShapeIndex("TestShape");

                // Load logging checkbuttons & dropdown
                if (chkEnableLogging != null)
                    chkEnableLogging.IsChecked = ModelRegistry.GetOption<bool>("EnableLogging");

                if (cboLogLevel != null)
                {
                    string currentLogLevel = ModelRegistry.GetOption<string>("LogLevel");
                    foreach (System.Windows.Controls.ComboBoxItem item in cboLogLevel.Items)
                    {
                        if (item.Content.ToString() == currentLogLevel)
                        {
                            cboLogLevel.SelectedItem = item;
                            break;
                        }
                    }
                }

                if (chkLogTriangleGen != null)
                    chkLogTriangleGen.IsChecked = ModelRegistry.GetOption<bool>("LogTriangleGenDetails");

                if (chkLogTriangleMatch != null)
                    chkLogTriangleMatch.IsChecked = ModelRegistry.GetOption<bool>("LogTriangleMatchDetails");

                if (chkLogPointVotes != null)
                    chkLogPointVotes.IsChecked = ModelRegistry.GetOption<bool>("LogPointToPointVotes");

                if (chkLogFinalMatches != null)
                    chkLogFinalMatches.IsChecked = ModelRegistry.GetOption<bool>("LogFinalMatches");

                if (chkLogChainMetrics != null)
                    chkLogChainMetrics.IsChecked = ModelRegistry.GetOption<bool>("LogChainMetrics");

                // Load values from ModelRegistry for the non-dialog controls
                if (txtFuzzyTolerance != null)
                    txtFuzzyTolerance.Text = ModelRegistry.GetOption<double>("FuzzyTolerance").ToString();

                if (txtOrientationTolerance != null)
                    txtOrientationTolerance.Text = ModelRegistry.GetOption<int>("OrientationTolerance").ToString();

                if (txtFuzzyMaxPointDistance != null)
                    txtFuzzyMaxPointDistance.Text = ModelRegistry.GetOption<double>("FuzzyMaxPointDistance").ToString();

                if (txtFuzzyScaleTolerancePercent != null)
                    txtFuzzyScaleTolerancePercent.Text = ModelRegistry.GetOption<int>("FuzzyScaleTolerancePercent").ToString();

                // Initialize local variables from ModelRegistry
                _useKDTreeOptimization = ModelRegistry.GetOption<bool>("UseKDTreeOptimization");
                KDTreeMaxDistance = ModelRegistry.GetOption<double>("KDTreeMaxDistance");
                _usePartialTriangleChainsPhase2 = ModelRegistry.GetOption<bool>("UsePartialTriangleChainsPhase2");
                _pointNumberingOption = ModelRegistry.GetOption<int>("PointNumberingOption");
                _maxReasonableTranslation = ModelRegistry.GetOption<int>("MaxReasonableTranslation");
                _kdTreeTolerance = ModelRegistry.GetOption<double>("KDTreeTolerance");
                _confidenceThreshold = ModelRegistry.GetOption<double>("ConfidenceThreshold");
                _numbersAlreadyNormalized = ModelRegistry.GetOption<bool>("NumbersAlreadyNormalized");
                _rotationTolerance = ModelRegistry.GetOption<double>("RotationTolerance");
                // Set last so that an exception anywhere above leaves the flag false and the next
                // call loads the form again.
                _formValuesLoaded = true;
                Log.Info("Successfully initialized all UI elements", "ProcMainControl");
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is swallowed, so the panel stays
                // usable with whatever controls were filled before the failure.
                Log.Error("Error initializing UI details: " + ex.Message, "ProcMainControl");
                // Don't throw exception to prevent UI from crashing
            }
        }

        /// <summary>
        /// Maps a stored color number (1 to 7) to its position in the color dropdowns.
        /// Any other value selects the first entry.
        /// </summary>
        private int GetColorIndex(string key)
        {
            short colorNumber = ModelRegistry.GetOption<short>(key);
            // Stored colour numbers map one to one: 1 becomes index 0 and 7 becomes index 6. Zero,
            // negatives and anything above 7 fall back to index 0, so the dropdown must list
            // exactly seven colours in numeric order.
            if (colorNumber >= 1 && colorNumber <= 7)
                return colorNumber - 1;
            return 0;
        }

        /// <summary>
        /// Maps a stored shape name to its position in the shape dropdowns.
        /// Unknown names select the first entry.
        /// </summary>
        private int GetShapeIndex(string key)
        {
            // The index order is fixed: unknown names and any first-position shape give 0,
            // "Square" gives 1 and "Diamond" gives 2, so the shape dropdown items must stay in
            // that order.
            switch (ModelRegistry.GetOption<string>(key))
            {
                case "Square":
                    return 1;
                case "Diamond":
                    return 2;
                default:
                    return 0;
            }
        }
      
    }
}
