/*
 * Drives the options tab of the correlation panel. It toggles which option inputs are enabled,
 * renumbers paired reference and test points by the chosen scheme, and gathers option values into
 * a string-keyed parameter dictionary. AddApplicationParameters first fills that dictionary
 * through the helper chosen by the tab name, then layers the K-D Tree and prefilter values on top,
 * so a later write to a shared key such as NGNCapture replaces an earlier one. Recorrelation
 * reruns the correlate button handler and refreshes the results list when _correlationResult holds
 * reference points; the reject-pair button logic reads the same _correlationResult to decide
 * whether another pair may be removed.
 */
using PointPairing;
using static PointPairing.PointCorrelationCoordinator;
using PointPairing.PointCorrelationModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Proc_Data;
using WpfTreeView = System.Windows.Controls.TreeView;
using System.Text.Json;
using WinPoint = System.Windows.Point;
using Autodesk.AutoCAD.GraphicsInterface;
using AcadProject = Autodesk.AutoCAD.ApplicationServices.Application;
using AculAlignEntity = Autodesk.Civil.DatabaseServices.Alignment;
using AcadAppServices = Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace ProcUI
{
    public partial class ProcMainControl : UserControl
    {

        /// <summary>
        /// Handles checkbox state changes for the chkUseKDTree toggle.
        /// Enables or disables the K-D Tree controls and logs the action.
        /// </summary>
        private void chkUseKDTree_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // A null IsChecked, the indeterminate state, counts as unchecked, so the K-D Tree
            // inputs are disabled in that case.
            bool isEnabled = chkUseKDTree.IsChecked.GetValueOrDefault();

            EnableTextContent(isEnabled);

            Log.Debug($"K-D Tree checkbox {isEnabled}", "PC_Correlation");
        }


        /// <summary>
        /// The null checks let this run before the named controls are assigned, as while the XAML
        /// is still loading, without throwing.
        /// </summary>
        private void EnableTriangle(bool isEnabled)
        {
            if (txtAngleSimilarityThreshold != null) txtAngleSimilarityThreshold.IsEnabled = isEnabled;
            if (btnTriangleChainAdvanced != null) btnTriangleChainAdvanced.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Same guarded pattern for the K-D Tree distance box and its advanced button; the K-D Tree
        /// checkbox handler above calls it with the checkbox state.
        /// </summary>
        private void EnableTextContent(bool isEnabled)
        {
            if (txtKDTreeDistance != null) txtKDTreeDistance.IsEnabled = isEnabled;
            if (btnKDTreeAdvanced != null) btnKDTreeAdvanced.IsEnabled = isEnabled;
        }


        /// <summary>
        /// Builds new lists rather than editing the inputs, pairing entries by index so that
        /// reference point i goes with test point i, and copies Status and Residual onto each new
        /// point. The loops run over the reference count, so the test list must hold at least that
        /// many points, since a shorter one throws ArgumentOutOfRangeException; extra test points
        /// are left out. A SelectedIndex outside 0 to 2, such as -1 with nothing chosen, returns
        /// two empty lists.
        /// </summary>
        public (List<PointData> numberedRef, List<PointData> numberedTest) HandlePointNumbering(
    List<PointData> rawRefPoints, List<PointData> rawTestPoints)
        {
            var numberedRef = new List<PointData>();
            var numberedTest = new List<PointData>();

            switch (cboNumberingOption.SelectedIndex)
            {
                case 0: // Sequential numbering for each list independently
                    // Both sides restart at 1, so with three pairs each list gets Ids 1, 2, 3
                    // whatever their original Ids were.
                    for (int i = 0; i < rawRefPoints.Count; i++)
                    {
                        numberedRef.Add(new PointData(i + 1, rawRefPoints[i].Coordinates)
                        {
                            Status = rawRefPoints[i].Status,
                            Residual = rawRefPoints[i].Residual
                        });

                        numberedTest.Add(new PointData(i + 1, rawTestPoints[i].Coordinates)
                        {
                            Status = rawTestPoints[i].Status,
                            Residual = rawTestPoints[i].Residual
                        });
                    }
                    break;

                case 1: // Match reference numbering on test points (default)
                    for (int i = 0; i < rawRefPoints.Count; i++)
                    {
                        // The reference point is built from the existing point and keeps its own
                        // Id; only the test side changes, taking the reference Id, so a pair whose
                        // reference Id is 57 gives the test point Id 57 as well.
                        numberedRef.Add(new PointData(rawRefPoints[i])); // No change in reference

                        numberedTest.Add(new PointData(rawRefPoints[i].Id, rawTestPoints[i].Coordinates)
                        {
                            Status = rawTestPoints[i].Status,
                            Residual = rawTestPoints[i].Residual
                        });
                    }
                    break;

                case 2: // Start with custom number, increment sequentially
                    // An empty or non-numeric start box falls back to 1, which numbers the same
                    // way as case 0; a start of 100 with three pairs yields 100, 101, 102 on both
                    // sides.
                    int startNumber = 1;
                    if (int.TryParse(txtCustomStartNumber.Text, out int parsedStart))
                        startNumber = parsedStart;

                    for (int i = 0; i < rawRefPoints.Count; i++)
                    {
                        numberedRef.Add(new PointData(startNumber + i, rawRefPoints[i].Coordinates)
                        {
                            Status = rawRefPoints[i].Status,
                            Residual = rawRefPoints[i].Residual
                        });

                        numberedTest.Add(new PointData(startNumber + i, rawTestPoints[i].Coordinates)
                        {
                            Status = rawTestPoints[i].Status,
                            Residual = rawTestPoints[i].Residual
                        });
                    }
                    break;
            }

            return (numberedRef, numberedTest);
        }


        /// <summary>
        /// Exceptions from refreshing the form values are logged and swallowed, so a failed refresh
        /// leaves the tab as it was without interrupting the caller.
        /// </summary>
        private void UpdateOptionsTab()
        {
            try
            {
                Log.Info("Updating options tab", "PC_Correlation");

                // Just update the generic parameters display
                InitialMatchPointFormValues();
            }
            catch (Exception ex)
            {
                Log.Error("Error in UpdateOptionsTab: " + ex.Message, "PC_Correlation");
            }
        }


        /// <summary>
        /// The correlation always reruns here by calling the correlate click handler directly with
        /// null event arguments; the results list and message are refreshed only when that run
        /// leaves a result with at least one reference point.
        /// </summary>
        private void TriggerRecorrelationIfTabSelected()
        {
            try
            {
                Log.Info("Triggering recorrelation if results tab is selected", "PC_Correlation");

                // Get current parameters and rerun correlation
                btnCorrelate_Click(this, null);

                // Update the results display if we have results
                if (_correlationResult != null && _correlationResult.ReferencePoints != null && _correlationResult.ReferencePoints.Count > 0)
                {
                    UpdateCorrelationResultsList();

                    // Update the results text
                    if (txtInitialResults != null)
                    {
                        txtInitialResults.Text = "Results updated with new parameters. View the 'Correlated Points' tab for details.";
                    }
                }

                Log.Info("Recorrelation completed for results tab", "PC_Correlation");
            }
            catch (Exception ex)
            {
                Log.Error("Error during recorrelation: " + ex.Message, "PC_Correlation");
                throw; // Re-throw to ensure correlation failure is visible
            }
        }

        /// <summary>
        /// Any CheckBox wired to this handler drives the same target, the txtLeafSize box in the
        /// extended grid. Senders that are not CheckBoxes are ignored, and if the box is not found
        /// only the enable step is skipped.
        /// </summary>
        private void refParameter_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Get the checkbox that was toggled
            var checkbox = sender as CheckBox;
            if (checkbox != null)
            {
                bool isEnabled = checkbox.IsChecked.GetValueOrDefault();
                Log.Debug($"Reference parameter checkbox {isEnabled}", "PC_Correlation");

                // Enable or disable the corresponding reference parameter
                var refTextBox = FindControl<TextBox>(gridOptionsExtended, "txtLeafSize");
                if (refTextBox != null)
                {
                    refTextBox.IsEnabled = isEnabled;
                }

                Log.Debug($"Updated reference TextBox {isEnabled}", "PC_Correlation");
            }
        }

        /// <summary>
        /// Tab names other than the three listed add nothing from a tab grid, but the K-D Tree and
        /// prefilter blocks below still run. Because those blocks come after the tab helper, their
        /// values replace any tab value stored under the same key.
        /// </summary>
        private void AddApplicationParameters(string tabName, Dictionary<string, object> result)
        {
            switch (tabName)
            {
                case "Tab_Numbering":
                    AddNumberingParameters(result);
                    break;
                case "Tab_Advanced":
                    AddReferenceParameters(result);
                    break;
                case "Tab_Basic":
                    AddBasicParameters(result);
                    break;
            }

            // K-D Tree parameters
            if (chkUseKDTree.IsChecked.GetValueOrDefault())
            {

                // Text is parsed with the current culture's number format. An unparseable distance
                // leaves NGNCapture and MaxCorrelationDistance as the tab helper set them, while
                // the four K-D Tree keys below are written regardless.
                if (double.TryParse(txtKDTreeDistance.Text, out var spacing))
                {
                    result["NGNCapture"] = spacing;
                    result["MaxCorrelationDistance"] = spacing;
                }

                // These four entries come from stored fields, not from text boxes on this tab.
                result["KDTreeMaxDistance"] = _confidenceThreshold;
                result["KDTreeKNeighbors"] = _pointNumberingOption;     // kNeighbors
                result["KDTreeIncludeKParams"] = _numbersAlreadyNormalized; // includeKParams
                result["KDTreeMaxScaleDistortion"] = _rotationTolerance;
            }

            // Prefilter parameters from the prefilter grid
            if (chkUsePrefilter.IsChecked.GetValueOrDefault())
            {
                // Ensure models are initialized
                ModelInitializer.EnsureInitialized();

                // Get selected model from combo box Item.
                if (cboPrefilterLevel.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag != null)
                {
                    // The model name comes from the item's Tag, not its displayed text; with no
                    // selection or a null Tag the key is left unset.
                    result["PrefilterModel"] = selectedItem.Tag.ToString();
                }

                // Get values from the 4 Textbox controls

                //NGN Capture Parameter
                if (!double.TryParse(txtFuzzyTolerance.Text, out var prefilterSpacing))
                {
                    // Each prefilter box falls back to the registry default for its key when its
                    // text does not parse, which relies on EnsureInitialized having run just
                    // above. All four keys are therefore always written while the prefilter is on,
                    // overriding any NGNCapture, SearchRadius or MaxScaleDistortion set earlier.
                    prefilterSpacing = ModelRegistry.GetOption<double>("NGNCapture");
                }
                result["NGNCapture"] = prefilterSpacing;

                //Maximum Knn Search Points Parameter
                if (!int.TryParse(txtOrientationTolerance.Text, out var prefilterMaxKnnSearchPoints))
                {
                    // SearchRadius is stored as an int here but as a double by AddBasicParameters,
                    // so the boxed type under this key depends on which path wrote it last.
                    prefilterMaxKnnSearchPoints = ModelRegistry.GetOption<int>("SearchRadius");
                }
                result["SearchRadius"] = prefilterMaxKnnSearchPoints;

                //Max Distance from Last Match Parameter
                if (!double.TryParse(txtFuzzyMaxPointDistance.Text, out var prefilterMaxDistFromLastMatch))
                {
                    prefilterMaxDistFromLastMatch = ModelRegistry.GetOption<double>("MaxScaleDistortion");
                }
                result["MaxScaleDistortion"] = prefilterMaxDistFromLastMatch;

                //Kernel Neighbor Points
                if (!int.TryParse(txtFuzzyScaleTolerancePercent.Text, out var prefilterKernelNeighborPoints))
                {
                    prefilterKernelNeighborPoints = ModelRegistry.GetOption<int>("CapStrength");
                }
                result["CapStrength"] = prefilterKernelNeighborPoints;
            }
        }

        /// <summary>
        /// Adds numbering parameters from the numbering grid to the result dictionary
        /// </summary>
        private void AddNumberingParameters(Dictionary<string, object> result)
        {
            // Find numbering-related controls
            if (gridOptionsKDTree != null)
            {
                // Controls are looked up by name inside gridOptionsKDTree. A null grid adds
                // nothing, and each control that is not found just skips its key.
                var optionSelector = FindControl<ComboBox>(gridOptionsKDTree, "cboNumberingOption");
                var startNumberBox = FindControl<TextBox>(gridOptionsKDTree, "txtCustomStartNumber");

                if (optionSelector != null)
                {
                    // Only index 0 maps to "Sequential"; every other index, including 1 and the -1
                    // of no selection, is stored as "StartWith".
                    result["NumberingOption"] = optionSelector.SelectedIndex == 0 ? "Sequential" : "StartWith";
                }

                if (startNumberBox != null && double.TryParse(startNumberBox.Text, out var startNumber))
                {
                    // The start number is kept as a double, while HandlePointNumbering reads
                    // txtCustomStartNumber as an int, so "5.5" is stored here as 5.5 but falls
                    // back to 1 there.
                    result["StartNumber"] = startNumber;
                }
            }
        }

        /// <summary>
        /// Adds reference parameters from the reference grid to the result dictionary
        /// </summary>
        private void AddReferenceParameters(Dictionary<string, object> result)
        {
            // A null gridOptionsStepwise skips these two keys, but the triangle chain block below
            // still runs.
            if (gridOptionsStepwise != null)
            {
                // Get reference grid controls
                var ngnCapture = FindControl<TextBox>(gridOptionsStepwise, "txtNGNCapture");
                var resultTransform = FindControl<CheckBox>(gridOptionsStepwise, "chkResultTransform");

                // Add to result dictionary if values are valid
                if (ngnCapture != null && double.TryParse(ngnCapture.Text, out var spacing))
                {
                    result["NGNCapture"] = spacing;
                }

                if (resultTransform != null)
                {
                    result["ResultTransform"] = resultTransform.IsChecked.GetValueOrDefault();
                }
            }
            // Triangle chain parameters
            if (chkUseTriangleChains.IsChecked.GetValueOrDefault())
            {
                // When triangle chains are on, NGNCapture is replaced by KDTreeMaxDistance,
                // discarding any txtNGNCapture value written just above.
                result["TriagChainIterations"] = _maxReasonableTranslation; // nIterations
                result["TriagChainSimilarityThreshold"] = _partialChainAngleSimilarityThreshold; // similarityThreshold
                result["TriagChainUseSignedAngles"] = _useKDTreeOptimization; // useSignedAngles
                result["NGNCapture"] = KDTreeMaxDistance; // spacing
                result["TriagChainUseLengthRatios"] = _usePartialTriangleChainsPhase2; // useLengthRatios
            }
        }

        /// <summary>
        /// Adds basic parameters from the basic grid to the result dictionary
        /// </summary>
        private void AddBasicParameters(Dictionary<string, object> result)
        {
            // Every numeric box is parsed as a double, including counts such as MaxPoints and
            // MinPointsForTransform. Each key is added only when its control is found and its text
            // parses.
            if (gridOptionsExtended != null)
            {
                // Get basic grid controls
                var UpperTolerance = FindControl<TextBox>(gridOptionsExtended, "txtUpperTolerance");
                var AdditionTolerance = FindControl<TextBox>(gridOptionsExtended, "txtAdditionTolerance");
                var XYTolerance = FindControl<TextBox>(gridOptionsExtended, "txtXYTolerance");
                var ZTolerance = FindControl<TextBox>(gridOptionsExtended, "txtZTolerance");
                var MaxPoints = FindControl<TextBox>(gridOptionsExtended, "txtMaxLocalPoints");
                var KDoFitRigidBody = FindControl<TextBox>(gridOptionsExtended, "txtKDoFitRigidBody");
                var chkVerifyOrientation = FindControl<CheckBox>(gridOptionsExtended, "chkVerifyOrientation");
                var chkUseNormals = FindControl<CheckBox>(gridOptionsExtended, "chkUseNormals");
                var chkAlgorithmSolver = FindControl<TextBox>(gridOptionsExtended, "txtLeafSize");



                if (UpperTolerance != null && double.TryParse(UpperTolerance.Text, out var spacing))
                {
                    result["NGNCapture"] = spacing;
                }
                if (AdditionTolerance != null && double.TryParse(AdditionTolerance.Text, out var additionTolerance))
                {
                    result["maxCorrelationDistance"] = additionTolerance;
                }
                if (XYTolerance != null && double.TryParse(XYTolerance.Text, out var xyTolerance))
                {
                    result["xyTolerance"] = xyTolerance;
                }
                if (ZTolerance != null && double.TryParse(ZTolerance.Text, out var zTolerance))
                {
                    result["zTolerance"] = zTolerance;
                }
                if (MaxPoints != null && double.TryParse(MaxPoints.Text, out var maxPoints))
                {
                    result["MaxPoints"] = maxPoints;
                }
                if (KDoFitRigidBody != null && double.TryParse(KDoFitRigidBody.Text, out var kdoFitRigidBody))
                {
                    result["MinPointsForTransform"] = kdoFitRigidBody;
                }
                if (chkVerifyOrientation!= null)
                {
                    result["VerifyOrientation"] = chkVerifyOrientation.IsChecked.GetValueOrDefault();
                }
                if (chkUseNormals != null)
                {
                    result["RejectOutliers"] = chkUseNormals.IsChecked.GetValueOrDefault();
                    Log.Debug($"Reference parameter checkbox {chkUseNormals.IsChecked}", "PC_Correlation");
                }
                // The txtLeafSize box supplies SearchRadius here; refParameter_CheckedChanged
                // enables and disables this same box.
                if (chkAlgorithmSolver != null && double.TryParse(chkAlgorithmSolver.Text, out var algorithmSolver))
                {
                    result["SearchRadius"] = algorithmSolver;
                    Log.Debug($"Added reference NGN Capture {algorithmSolver} to result", "PC_Correlation");
                }
            }

            // Triangle Chains Method filters
            if (chkUseTriangleChains.IsChecked.GetValueOrDefault())
            {
                // UseTriangleChains is written in both branches, so the dictionary always states
                // whether chains are used. When they are on, NGNCapture again takes
                // KDTreeMaxDistance over the txtUpperTolerance value.
                result["UseTriangleChains"] = true;
                result["TriagChainIterations"] = _maxReasonableTranslation; // nIterations
                result["TriagChainSimilarityThreshold"] = _partialChainAngleSimilarityThreshold; // similarityThreshold
                result["TriagChainUseSignedAngles"] = _useKDTreeOptimization; // useSignedAngles
                result["NGNCapture"] = KDTreeMaxDistance; // spacing
                result["TriagChainUseLengthRatios"] = _usePartialTriangleChainsPhase2; // useLengthRatios
            }
            else
            {
                result["UseTriangleChains"] = false;
            }
        }

        private void UpdateRejectPairButtonState()
        {
            try
            {
                // With no result to act on, the button is disabled and its tooltip is left
                // unchanged.
                if (btnRejectPair == null || _correlationResult == null)
                {
                    if (btnRejectPair != null) btnRejectPair.IsEnabled = false;
                    return;
                }

                // A pair can be rejected only when both selected points are still active
                bool hasValidSelection = lvCorrelatedRefPoints.SelectedItem is PointData refPoint
                    && lvCorrelatedTestPoints.SelectedItem is PointData testPoint
                    && refPoint.Status != PointStatus.Removed
                    && testPoint.Status != PointStatus.Removed;

                // Counts reference points that are still active. A null ReferencePoints list
                // throws here and is only logged by the catch, leaving the button in its previous
                // state.
                int activePairs = _correlationResult.ReferencePoints.Count(p => p.Status != PointStatus.Removed);
                // At least four active pairs are needed so that one rejection still leaves three:
                // with 4 active the button can be enabled, with 3 it is disabled.
                bool tooFewPairs = activePairs <= 3;

                btnRejectPair.IsEnabled = hasValidSelection && !tooFewPairs;

                // Both conditions can hold at once; the too-few-pairs message takes priority over
                // the missing-selection one.
                if (tooFewPairs)
                {
                    btnRejectPair.ToolTip = "Not enough correlated pairs remain to reject another pair";
                }
                else if (!hasValidSelection)
                {
                    btnRejectPair.ToolTip = "Select an active correlated pair to reject";
                }
                else
                {
                    btnRejectPair.ToolTip = "Reject the selected correlated pair";
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error updating reject pair button: " + ex.Message, "PC_Correlation");
            }
        }
    }
}
