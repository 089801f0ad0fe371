/*
 * Gathers the current state of the matching control's widgets, plus a set of fixed values, into a
 * string-keyed options dictionary and passes it to ModelRegistry.SaveOptions. It also reads part
 * of that store back when a point-source combo box switches to its entity item. Saving and loading
 * both call ModelInitializer first, so the registry is set up before it is used. A key written
 * twice keeps only its last value. The loaders read back four keys the saver writes:
 * RefIncludeXrefs, RefTolerance, TestIncludeXrefs and TestTolerance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using PointPairing;
using PointPairing.PointCorrelationModels;
using Proc_Data;

namespace ProcUI
{
    /// <summary>
    ///     Main UI control for point correlation matching between reference and test point sets.
    /// </summary>
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        ///     Saves all current user settings as last-used options on the main control.
        ///     These values will be retrieved when the control is reopened.
        /// </summary>
        private void SaveAsLastUsedOptions()
        {
            // An exception anywhere in the body jumps to the catch before SaveOptions runs, so
            // nothing from this call reaches the registry and the failure is only logged. Examples
            // are a selected combo item with a null Tag, or an Enum.Parse failure further down.
            try
            {
                // Ensure models are registered
                ModelInitializer.EnsureInitialized();

                // Collect UI values into a dictionary
                var options = ModelRegistry.LastUsedOptions ?? new Dictionary<string, object>();

                // Algorithm model settings
                if (cboCorrelationModel.SelectedItem is ComboBoxItem cboItem)
                    options["ModelType"] = cboItem.Tag.ToString();

                // A missing checkbox and an indeterminate (null) IsChecked both store false, so
                // these three keys are written on every save whatever the UI state.
                options["UseKDTree"] = chkUseKDTree?.IsChecked ?? false;
                options["UseTriangleChains"] = chkUseTriangleChains?.IsChecked ?? false;
                options["UsePrefilter"] = chkUsePrefilter?.IsChecked ?? false;
                options["DynamicNormalization"] = true;  // Always enable dynamic normalization

                // If the text does not parse (empty, non-numeric, or a format the current culture
                // rejects), neither key is written and any value already in the dictionary stays.
                // On success the same number goes to both keys, so "12.5" stores 12.5 under each.
                if (double.TryParse(txtKDTreeDistance?.Text, out var kdDist))
                {
                    options["KDTreeMaxDistance"] = kdDist;
                    options["DefaultMaxDistance"] = kdDist;
                }

                // double.TryParse uses the current culture, the same culture the loaders below use
                // with ToString, so a value saved and reloaded on one machine comes back
                // unchanged.
                if (double.TryParse(txtAngleSimilarityThreshold?.Text, out var angThresh))
                    options["AngleSimilarityThreshold"] = angThresh;

                // Triangle-based model hardcoded defaults
                options["TriangleEdgeToleranceFactor"] = TriangleEdgeToleranceFactor;
                // These triangle-model entries are constants. Any value stored under these keys
                // earlier is replaced on every save, so changing a literal here changes what every
                // later load sees.
                options["RotationFilterCutoffMultiplier"] = 2.5;
                options["RotationFilterCutoffMethod"] = "Mean";
                options["DistanceTieMargin"] = 0.02;  // Fixed default
                options["ColorPriorityWeight"] = 0.7;
                options["DiversityPenaltyWeight"] = 0.4;
                options["TriangleDistanceTieMargin"] = 0.6;
                options["SmartPointSelectionEnabled"] = true;  // Enabled by default
                options["TriangleNoiseThreshold"] = 0.001;  // Fixed noise threshold
                options["UseBidirectionalPrefilter"] = true;  // Always enabled
                options["TriangleSubsampleRatio"] = 0.01;  // Fixed subsample ratio

                // Prefiltering settings
                if (cboPrefilterLevel?.SelectedItem is ComboBoxItem prefilterCboItem)
                    options["PrefilterLevel"] = prefilterCboItem.Tag.ToString();

                // XYSlopeThreshold and the corner and middle values keep their previously stored
                // value when their text box is null or holds unparseable text.
                if (double.TryParse(txtXYSlopeThreshold?.Text, out var xySlopeThreshold))
                    options["XYSlopeThreshold"] = xySlopeThreshold;

                // Bin counts use int.TryParse, so text such as "8.0" is rejected rather than
                // rounded, and the old count is kept.
                if (int.TryParse(txtCornerRadialBins?.Text, out var cornerRadialBins))
                    options["CornerRadialBins"] = cornerRadialBins;

                if (double.TryParse(txtCornerZThreshold?.Text, out var cornerZThreshold))
                    options["CornerZThreshold"] = cornerZThreshold;

                if (int.TryParse(txtMiddleRadialBins?.Text, out var middleRadialBins))
                    options["MiddleRadialBins"] = middleRadialBins;

                // Save radial edge trim percentage settings
                options["TotalEdgeTrimPercent"] = TotalEdgeTrimPercent;
                // These values come from properties of the control rather than from text boxes.
                // They are written again near the end of the method from the same properties.
                options["RadialEdgeTrimPercent"] = RadialEdgeTrimPercent;

                // Save multi-pass prefilter settings
                options["ZAngleTolerance"] = ZAngleTolerance;
                options["RadialGapMultiplier"] = RadialGapMultiplier;
                options["MinStepsForOutlier"] = MinStepsForOutlier;
                options["MinMutualPoints"] = MinMutualPoints;
                options["UseAngularGrouping"] = UseAngularGrouping;

                // Unlike the three checkboxes near the top, a null control here leaves the key
                // untouched instead of storing false.
                if (chkIncludeScale != null)
                    options["IncludeScale"] = chkIncludeScale.IsChecked ?? false;

                // Advanced Assignment Refinement settings
                if (int.TryParse(txtIterations?.Text, out var iterations))
                    options["AdvancedRefinementIterations"] = iterations;

                if (double.TryParse(txtThreshold?.Text, out var threshold))
                    options["AdvancedRefinementThreshold"] = threshold;

                // FilterMode, NumberingOption, LogLevel and TestPointSource store the item's
                // Content text, while ModelType and PrefilterLevel store its Tag. Changing either
                // the displayed captions or the tags therefore changes what gets saved.
                if (cboFilterModel?.SelectedItem is ComboBoxItem matchingModelCboItem)
                    options["FilterMode"] = matchingModelCboItem.Content.ToString();

                // Numbering Options
                if (cboNumberingOption?.SelectedItem is ComboBoxItem numberingCboItem)
                    options["NumberingOption"] = numberingCboItem.Content.ToString();

                // CustomStartNumber is parsed again from the same text box further down; both
                // writes produce the same value.
                if (int.TryParse(txtCustomStartNumber?.Text, out var customStart))
                    options["CustomStartNumber"] = customStart;

                // Tolerance & Entity Options
                if (double.TryParse(txtRefTolerance?.Text, out var refTolerance))
                    options["RefTolerance"] = refTolerance;

                if (chkRefIncludeXrefs != null)
                    options["RefIncludeXrefs"] = chkRefIncludeXrefs.IsChecked ?? false;

                if (double.TryParse(txtTestTolerance?.Text, out var testTolerance))
                    options["TestTolerance"] = testTolerance;

                if (chkTestIncludeXrefs != null)
                    options["TestIncludeXrefs"] = chkTestIncludeXrefs.IsChecked ?? false;

                // This stores the display text. The SelectionChanged handlers compare the same
                // Content against "选择Entity点".
                if (cboTestPointSource?.SelectedItem is ComboBoxItem testSourceItem)
                    options["TestPointSource"] = testSourceItem.Content.ToString();

                // Debug & Logging Options
                if (chkEnableLogging != null)
                    options["EnableLogging"] = chkEnableLogging.IsChecked ?? false;

                if (cboLogLevel?.SelectedItem is ComboBoxItem logLevelItem)
                    options["LogLevel"] = logLevelItem.Content.ToString();

                options["LogAdditionalInfoToDebugDir"] = "";  // Fixed empty (not a UI option)

                // The five log-detail keys written here under a null check are all written again
                // unconditionally later in the method, and that later write is the one kept.
                if (chkLogTriangleGen != null)
                    options["LogTriangleGenDetails"] = chkLogTriangleGen.IsChecked ?? false;

                if (chkLogTriangleMatch != null)
                    options["LogTriangleMatchDetails"] = chkLogTriangleMatch.IsChecked ?? false;

                if (chkLogPointVotes != null)
                    options["LogPointToPointVotes"] = chkLogPointVotes.IsChecked ?? false;

                if (chkLogFinalMatches != null)
                    options["LogFinalMatches"] = chkLogFinalMatches.IsChecked ?? false;

                if (chkLogChainMetrics != null)
                    options["LogChainMetrics"] = chkLogChainMetrics.IsChecked ?? false;

                // Graphical Options
                if (chkEnableGraphics != null)
                    options["ShowGraphics"] = chkEnableGraphics.IsChecked ?? false;

                if (double.TryParse(txtGraphicsSizeFactor?.Text, out var graphicsSizeFactor))
                    options["GraphicsSizeFactor"] = graphicsSizeFactor;

                // Save type-based options
                if (cboIncludedColor != null)
                    options["IncludedColor"] = GetColorFromComboBox(cboIncludedColor);

                // Each colour combo is stored as the short code from GetColorFromComboBox: the
                // third entry (index 2) saves 3, and no selection saves 7.
                if (cboRemovedColor != null)
                    options["RemovedColor"] = GetColorFromComboBox(cboRemovedColor);

                if (cboForcedColor != null)
                    options["ForcedColor"] = GetColorFromComboBox(cboForcedColor);

                if (cboReferenceColor != null)
                    options["ReferenceColor"] = GetColorFromComboBox(cboReferenceColor);

                if (cboTestColor != null)
                    options["TestColor"] = GetColorFromComboBox(cboTestColor);

                if (cboConnectionColor != null)
                    options["ConnectionColor"] = GetColorFromComboBox(cboConnectionColor);

                // Hardcoded graphical options
                options["MatchSize"] = (short)4;

                // Shapes are stored as names; any index past 2, or no selection, saves "Circle".
                if (cboIncludedShape != null)
                    options["IncludedShape"] = GetShapeFromComboBox(cboIncludedShape);

                if (cboRemovedShape != null)
                    options["RemovedShape"] = GetShapeFromComboBox(cboRemovedShape);

                if (cboForcedShape != null)
                    options["ForcedShape"] = GetShapeFromComboBox(cboForcedShape);

                if (cboReferenceShape != null)
                    options["ReferenceShape"] = GetShapeFromComboBox(cboReferenceShape);

                if (cboTestShape != null)
                    options["TestShape"] = GetShapeFromComboBox(cboTestShape);

                // Save hardcoded output options
                options["MaxPairCombinations"] = 50;
                // These output settings are fixed on every save and do not depend on any control.
                options["MinSlopeDifference"] = 0.0001;
                options["TestDiscoveryPass"] = "Auto";
                options["FilteredMarkTypes"] = true;

                // Normalize prefilter options (hardcoded defaults)
                options["NormalizeRefPrefilterOptions"] = false;
                // MaxPairCombinations and AutoDupBigPointDistance are boxed as int, not double. A
                // reader that unboxes these entries must use that exact type.
                options["AutoDupBigPointDistance"] = 30;

                // This replaces the string written under PrefilterLevel earlier with the parsed
                // PrefilterLevel enum value, so the saved entry is the enum. A Tag that is not a
                // member name of PrefilterLevel makes Enum.Parse throw and aborts the whole save.
                if (cboPrefilterLevel?.SelectedItem is ComboBoxItem prefilterLevelItem)
                    options["PrefilterLevel"] = Enum.Parse<PrefilterLevel>(prefilterLevelItem.Tag.ToString());

                if (int.TryParse(txtCustomStartNumber?.Text, out var startNumber))
                    options["CustomStartNumber"] = startNumber;

                // These unconditional writes replace the guarded ones above. For a null checkbox
                // they store false, where the guarded version would have left the old value.
                options["LogTriangleGenDetails"] = chkLogTriangleGen?.IsChecked ?? false;
                options["LogTriangleMatchDetails"] = chkLogTriangleMatch?.IsChecked ?? false;
                options["LogPointToPointVotes"] = chkLogPointVotes?.IsChecked ?? false;
                options["LogFinalMatches"] = chkLogFinalMatches?.IsChecked ?? false;
                options["LogChainMetrics"] = chkLogChainMetrics?.IsChecked ?? false;

                options["TriangleEdgeToleranceFactor"] = TriangleEdgeToleranceFactor;
                options["UseAngularGrouping"] = UseAngularGrouping;
                options["MinStepsForOutlier"] = MinStepsForOutlier;
                options["MinMutualPoints"] = MinMutualPoints;
                // This replaces the KDTreeMaxDistance parsed from txtKDTreeDistance with the
                // control's property, while DefaultMaxDistance keeps the parsed text value. The
                // two entries differ whenever the property and the text box hold different
                // numbers.
                options["KDTreeMaxDistance"] = KDTreeMaxDistance;
                options["TotalEdgeTrimPercent"] = TotalEdgeTrimPercent;
                options["RadialEdgeTrimPercent"] = RadialEdgeTrimPercent;
                options["ZAngleTolerance"] = ZAngleTolerance;
                options["RadialGapMultiplier"] = RadialGapMultiplier;

                // Reached only when every step above succeeded, so the registry receives either
                // the complete dictionary or nothing from this call.
                ModelRegistry.SaveOptions(options);
                Log.Info("Options save completed.", "ProcUI");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace is not recorded.
                Log.Error($"Error saving last-used options: {ex.Message}", "ProcUI");
            }
        }

        /// <summary>
        ///     Maps a ComboBox selection index to an AutoCAD color index.
        /// </summary>
        /// <param name="comboBox">The ComboBox control.</param>
        /// <returns>The color value.</returns>
        private short GetColorFromComboBox(ComboBox comboBox)
        {
            // Indexes 0 to 5 map to 1 to 6, so index 3 gives 4. Any other index, including -1 for
            // no selection, gives 7. A null combo box also gives 7, because its null SelectedIndex
            // falls through to the discard.
            return comboBox?.SelectedIndex switch
            {
                0 => (short)1,
                1 => (short)2,
                2 => (short)3,
                3 => (short)4,
                4 => (short)5,
                5 => (short)6,
                _ => (short)7
            };
        }

        /// <summary>
        ///     Maps a ComboBox selection index to a shape name.
        /// </summary>
        /// <param name="comboBox">The ComboBox control.</param>
        /// <returns>The shape name.</returns>
        private string GetShapeFromComboBox(ComboBox comboBox)
        {
            // Index 0 and every unmatched case give "Circle", including no selection (-1) and a
            // null combo box. Only indexes 1 and 2 produce other shapes.
            return comboBox?.SelectedIndex switch
            {
                0 => "Circle",
                1 => "Square",
                2 => "Diamond",
                _ => "Circle"  // Default to circle
            };
        }

        /// <summary>
        ///     Handles the change event for the Reference Point Source ComboBox.
        ///     Shows/hides the reference entity options expander based on selection.
        /// </summary>
        private void cboRefPointSource_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
        {
            // A selection that is not a ComboBoxItem, or no selection at all, leaves both the
            // expander and the option controls as they were.
            if (cboRefPointSource.SelectedItem is ComboBoxItem selectedItem)
            {
                // The expander is shown only when the item's Content text equals this fixed
                // literal exactly. The same literal is tested again below and in the test-source
                // handler, so a caption change in the UI must be matched in every place.
                expRefEntityOptions.Visibility = selectedItem.Content.ToString() ==
                                                 "选择Entity点"
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;

                // Load last-used reference options when switching to Entity source
                if (selectedItem.Content.ToString() == "选择Entity点")
                    try
                    {
                        // Options are reloaded on every switch to the entity item, replacing
                        // whatever the user typed into these two controls since the last save.
                        ModelInitializer.EnsureInitialized();

                        // Load reference options
                        chkRefIncludeXrefs.IsChecked =
                            ModelRegistry.GetOption<bool>("RefIncludeXrefs");
                        // The double is formatted with the current culture, which is what
                        // double.TryParse in SaveAsLastUsedOptions expects when the value is saved
                        // again.
                        txtRefTolerance.Text =
                            ModelRegistry.GetOption<double>("RefTolerance").ToString();

                        Log.Info(
                            "Loaded last-used reference entity options when Entity selected",
                            "ProcUI");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(
                            $"Error loading last-used reference options on Entity selection: {ex.Message}",
                            "ProcUI");
                        // Second attempt: calls Initialize instead of EnsureInitialized and
                        // repeats the same two reads. If either read throws, the controls keep
                        // their current values, except any control already assigned before the
                        // failure.
                        try
                        {
                            ModelInitializer.Initialize();
                            chkRefIncludeXrefs.IsChecked =
                                ModelRegistry.GetOption<bool>("RefIncludeXrefs");
                            txtRefTolerance.Text =
                                ModelRegistry.GetOption<double>("RefTolerance").ToString();
                        }
                        catch
                        {
                            // The inner exception is swallowed without its message, so the log
                            // shows only this fixed text.
                            Log.Error(
                                "Failed to load reference entity options - using control defaults",
                                "ProcUI");
                        }
                    }
            }
        }

        /// <summary>
        ///     Handles the change event for the Test Point Source ComboBox.
        ///     Shows/hides the test entity options expander based on selection.
        /// </summary>
        private void cboTestPointSource_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
        {
            // Follows the same steps as the reference handler, using the test expander and the
            // TestIncludeXrefs and TestTolerance keys.
            if (cboTestPointSource.SelectedItem is ComboBoxItem selectedItem)
            {
                expTestEntityOptions.Visibility = selectedItem.Content.ToString() ==
                                                  "选择Entity点"
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;

                // Load last-used test options when switching to Entity source
                if (selectedItem.Content.ToString() == "选择Entity点")
                    try
                    {
                        // The two reads run in order. If the tolerance read throws, the checkbox
                        // has already taken its new value while the text box keeps its old one.
                        ModelInitializer.EnsureInitialized();

                        // Load test options
                        chkTestIncludeXrefs.IsChecked =
                            ModelRegistry.GetOption<bool>("TestIncludeXrefs");
                        txtTestTolerance.Text =
                            ModelRegistry.GetOption<double>("TestTolerance").ToString();

                        Log.Info("Loaded last-used test entity options when Entity selected", "ProcUI");
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Error loading last-used test options on Entity selection: {ex.Message}", "ProcUI");
                        try
                        {
                            // Fallback retry with a full Initialize; the same partial-update
                            // behaviour applies if a read fails here.
                            ModelInitializer.Initialize();
                            chkTestIncludeXrefs.IsChecked =
                                ModelRegistry.GetOption<bool>("TestIncludeXrefs");
                            txtTestTolerance.Text =
                                ModelRegistry.GetOption<double>("TestTolerance").ToString();
                        }
                        catch
                        {
                            // The inner exception is discarded; the controls keep whatever values
                            // they held.
                            Log.Error("Failed to load test entity options - using control defaults", "ProcUI");
                        }
                    }
            }
        }
    }
}
