/*
 * Runs an AutoCAD command-line loop in which the user adjusts point-correlation settings and then
 * picks a correlation method. ShowCorrelationOptionsDialog shows the current settings as a keyword
 * prompt. Setting keywords change the caller's ref variables and show the prompt again. Method
 * keywords set the method and end the loop. ConfigurePrefilterOptions and
 * SelectPointNumberingOption handle the sub-prompts that need more than one value. On a confirmed
 * exit, three settings (method, tolerance flag, max-distance flag) are written to the shared
 * ModelRegistry.LastUsedOptions dictionary so later runs can read them; a cancel skips that write.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.Windows;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;

namespace PointPairing
{
    /// <summary>
    /// Handles correlation between two collections of points (e.g., design and field points)
    /// </summary>
    public partial class PointCorrelationCoordinator
    {
        /// <summary>
        /// Shows the correlation options configuration dialog with support for comprehensive false-positive filtering
        /// </summary>
        /// <param name="ed">The AutoCAD editor</param>
        /// <param name="correlationMethod">The correlation method to use: "Distance", "Angle", "Bearing", or "Combined"</param>
        /// <param name="useTolerance">Reference to store whether to use tolerance filtering</param>
        /// <param name="useMaxDistance">Reference to store whether to use maximum distance</param>
        /// <param name="pointNumberingOption">Reference to store the point numbering option</param>
        /// <param name="numberingStartValue">Reference to store the numbering start value</param>
        /// <param name="enablePrefilter">Reference to store whether to enable pre-filtering</param>
        /// <param name="prefilterLevel">Reference to store the pre-filter level</param>
        /// <param name="prefilterMinimumDistance">Reference to store the minimum distance</param>
        /// <param name="prefilterColinearScore">Reference to store the colinear score threshold</param>
        /// <param name="prefilterMaxDeviation">Reference to store the maximum angular deviation</param>
        /// <param name="prefilterMaxPointsForDense">Reference to store the max points before switching to grid-based filtering</param>
        /// <param name="prefilterMinPointsForGrid">Reference to store the minimum points for grid-based filtering</param>
        /// <param name="userMaxDistance">Reference to store the user-defined maximum distance parameter</param>
        /// <returns>True if user confirmed, false if cancelled</returns>
        private bool ShowCorrelationOptionsDialog(
            Editor ed,
            ref string correlationMethod,
            ref bool useTolerance,
            ref bool useMaxDistance,
            ref PointPairing.PointCorrelationModels.CorrelationUtilities.PointNumberingOption pointNumberingOption,
            ref int numberingStartValue,
            ref bool enablePrefilter,
            ref PointPairing.PointCorrelationModels.PrefilterLevel prefilterLevel,
            ref double prefilterMinimumDistance,
            ref int prefilterColinearScore,
            ref double prefilterMaxDeviation,
            ref int prefilterMaxPointsForDense,
            ref int prefilterMinPointsForGrid,
            ref double userMaxDistance)
        {
            // Only the five correlation-method keywords set this to false. Every other keyword
            // falls through to the next pass, which redraws the prompt with the updated values.
            bool loopPrompt = true;
            // Cached two-decimal text for the prompt, for example 12.5 becomes "12.50". It is
            // refreshed only when a new value is accepted under MaximumDistanceValue, so it must
            // be updated together with userMaxDistance.
            string maxDistanceStr = userMaxDistance.ToString("F2");

            // Snapshot of the flag on entry, used only to decide whether the Combined-method note
            // should appear after a toggle.
            bool initialUseMaxDistance = useMaxDistance;

            Proc_Data.Log.Debug($"DEBUG-MAXDIST-UI: Starting max distance configuration with value: {initialUseMaxDistance}", "CorrelationPrompt");

            // Settings changed on earlier passes are written straight into the ref parameters. A
            // later cancel therefore does not undo them for the caller; it only skips the registry
            // write at the end.
            while (loopPrompt)
            {
                string toleranceStatus = useTolerance ? "Enabled" : "Disabled";
                string maxDistanceStatus = useMaxDistance ? "Enabled" : "Disabled";
                string pointNumberingStatus = pointNumberingOption.ToString();
                // The level is shown only while prefiltering is on. Choosing level None in the
                // sub-prompt still leaves the flag on, so the status then reads "Enabled (None)".
                string prefilterStatus = enablePrefilter
                    ? $"Enabled ({prefilterLevel})"
                    : "Disabled";
                string minPointsForGridStatus = prefilterMinPointsForGrid.ToString();

                // Create the prompt options
                var options = new PromptKeywordOptions($"[{correlationMethod}] Correlation Settings:");
                // The keyword list is not added to the message text automatically. The message is
                // built by hand below, so the status lines appear above the prompt.
                options.AppendKeywordsToMessage = false;
                options.Message += $"\nTolerance filtering: {toleranceStatus}" +
                                   $"\nMax distance filtering: {maxDistanceStatus}" +
                                   $"\nPoint numbering: {pointNumberingStatus}" +
                                   $"\nComprehensive pre-filtering: {prefilterStatus}" +
                                   $"\nMinimum points for grid filtering: {minPointsForGridStatus}";
                // The string cached before the loop is shown here rather than userMaxDistance
                // itself, so the text stays at two decimals.
                options.Message += "\n\nCurrent max distance value: " + maxDistanceStr;

                // Correlation method keywords finish the prompt, the others change settings
                options.Keywords.Add("BearingMatch");
                options.Keywords.Add("RecommendedPattern");
                options.Keywords.Add("DistanceMatch");
                options.Keywords.Add("AngleMatch");
                options.Keywords.Add("Tolerance");
                options.Keywords.Add("MaximumDistance");
                options.Keywords.Add("PointNumbering");
                options.Keywords.Add("Prefilter");              // Comprehensive prefilter toggle
                options.Keywords.Add("MinPointsForGrid");       // Minimum points for grid filtering
                options.Keywords.Add("Info");
                options.Keywords.Add("CombinedMatch");
                options.Keywords.Add("MaximumDistanceValue");
                options.Keywords.Add("Cancel");

                // Default to the keyword of the current correlation method
                options.Keywords.Default = correlationMethod == "Distance" || correlationMethod == "DistanceBased" ? "DistanceMatch" :
                                          correlationMethod == "Angle" || correlationMethod == "AngleBased" ? "AngleMatch" :
                                          correlationMethod == "Bearing" ? "BearingMatch" :
                                          correlationMethod == "Combined" ? "CombinedMatch" : "RecommendedPattern";

                // Pressing Enter returns the default keyword. That default is always a method
                // keyword, so Enter confirms the current method and ends the loop.
                var result = ed.GetKeywords(options);

                // Escape or any other non-OK status ends the whole dialog with false. This happens
                // before any registry write.
                if (result.Status != PromptStatus.OK)
                    return false;

                switch (result.StringResult)
                {
                    case "Tolerance":
                        // Toggle tolerance setting
                        useTolerance = !useTolerance;
                        ed.WriteMessage($"\nTolerance filtering set to: {(useTolerance ? "Enabled" : "Disabled")}");
                        break;

                    case "MaximumDistance":
                        // Toggle maximum distance setting
                        useMaxDistance = !useMaxDistance;
                        ed.WriteMessage($"\nMaximum distance filtering set to: {(useMaxDistance ? "Enabled" : "Disabled")}");
                        // After the toggle, !useMaxDistance is the old value, so the log records
                        // old and new values in that order.
                        Proc_Data.Log.Debug($"DEBUG-MAXDIST-UI: Toggled max distance from {!useMaxDistance} to: {useMaxDistance}", "CorrelationPrompt");

                        // The note compares against the value on entry, not the previous pass.
                        // Example: entering with true and toggling twice gives false (note shown),
                        // then true again (no note).
                        if (correlationMethod == "Combined" && useMaxDistance != initialUseMaxDistance)
                        {
                            ed.WriteMessage("\nNote: the maximum distance setting of the Combined method has been changed.");
                        }
                        break;

                    case "PointNumbering":
                        // Configure point numbering setting
                        SelectPointNumberingOption(ed, ref pointNumberingOption, ref numberingStartValue);
                        break;

                    case "Prefilter":
                        // Toggle prefilter setting
                        enablePrefilter = !enablePrefilter;
                        ed.WriteMessage($"\nComprehensive prefilter set to: {(enablePrefilter ? "Enabled" : "Disabled")}");

                        // If enabling prefilter, prompt for level options
                        if (enablePrefilter)
                        {
                            // The grid minimum point count is not among these arguments. It is set
                            // only through the separate MinPointsForGrid keyword.
                            ConfigurePrefilterOptions(ed, ref prefilterLevel, ref prefilterMinimumDistance,
                                                    ref prefilterColinearScore, ref prefilterMaxDeviation,
                                                    ref prefilterMaxPointsForDense);
                        }
                        break;

                    case "MinPointsForGrid":
                        // Set minimum points for grid filtering
                        var minPointOptions = new PromptIntegerOptions("Enter minimum points to use grid-based filtering:");
                        // Using the current value as the default lets Enter keep it. Negatives and
                        // zero are refused, so the stored count is always at least 1 once changed
                        // here.
                        minPointOptions.DefaultValue = prefilterMinPointsForGrid;
                        minPointOptions.UseDefaultValue = true;
                        minPointOptions.AllowNegative = false;
                        minPointOptions.AllowZero = false;
                        var minPointResult = ed.GetInteger(minPointOptions);

                        // On a non-OK result the old count stays and the loop goes on. This
                        // cancels only this sub-prompt, not the whole dialog.
                        if (minPointResult.Status == PromptStatus.OK)
                        {
                            prefilterMinPointsForGrid = minPointResult.Value;
                            ed.WriteMessage($"\nMinimum points for grid filtering set to: {prefilterMinPointsForGrid}");
                        }
                        break;

                    case "Info":
                        // This only prints the current values; the loop then shows the main prompt
                        // again with nothing changed.
                        ShowCorrelationSettingsInfo(ed, correlationMethod, useTolerance, useMaxDistance);
                        break;

                    case "Cancel":
                        // Returns without writing the registry. Any ref values already changed on
                        // earlier passes stay changed.
                        return false;

                    // Each method keyword maps to the internal method name the caller receives.
                    // "DistanceMatch" and "AngleMatch" give "DistanceBased" and "AngleBased", not
                    // the shorter "Distance" and "Angle" that the default mapping above also
                    // accepts.
                    case "BearingMatch":
                        correlationMethod = "Bearing";
                        loopPrompt = false;
                        break;

                    case "RecommendedPattern":
                        // "Pattern" is not matched by the default mapping, so on the next call it
                        // falls to the final branch and RecommendedPattern becomes the default
                        // again.
                        correlationMethod = "Pattern";
                        loopPrompt = false;
                        break;

                    case "DistanceMatch":
                        correlationMethod = "DistanceBased";
                        loopPrompt = false;
                        break;

                    case "AngleMatch":
                        correlationMethod = "AngleBased";
                        loopPrompt = false;
                        break;

                    case "CombinedMatch":
                        correlationMethod = "Combined";
                        loopPrompt = false;
                        break;

                    case "MaximumDistanceValue":
                        // Set maximum distance value
                        var maxDistOptions = new PromptDoubleOptions("Enter maximum distance:");
                        // Zero and negatives are refused, so a stored maximum distance is always
                        // positive. Pressing Enter offers the current value as the default.
                        maxDistOptions.DefaultValue = userMaxDistance;
                        maxDistOptions.UseDefaultValue = true;
                        maxDistOptions.AllowNegative = false;
                        maxDistOptions.AllowZero = false;
                        var maxDistResult = ed.GetDouble(maxDistOptions);

                        if (maxDistResult.Status == PromptStatus.OK)
                        {
                            userMaxDistance = maxDistResult.Value;
                            // Keeps the two-decimal prompt text in step with the new value. The
                            // confirmation message below prints the unformatted double.
                            maxDistanceStr = userMaxDistance.ToString("F2");
                            ed.WriteMessage($"\nMaximum distance set to: {userMaxDistance}");
                        }
                        break;
                }
            }

            // Store the updated values in the static registry for future use
            Proc_Data.Log.Debug("Before storing options", "CorrelationPrompt");
            Proc_Data.Log.Debug("Correlation method to store: " + correlationMethod, "CorrelationPrompt");
            Proc_Data.Log.Debug($"Parameter value to store: {useMaxDistance}", "CorrelationPrompt");
            Proc_Data.Log.Debug($"Tolerance value to store: {useTolerance}", "CorrelationPrompt");

            // The registry dictionary is created lazily on the first confirmed run. Later runs
            // reuse it and overwrite the same keys.
            if (PointPairing.PointCorrelationModels.ModelRegistry.LastUsedOptions == null)
            {
                PointPairing.PointCorrelationModels.ModelRegistry.LastUsedOptions = new Dictionary<string, object>();
            }

            // Only these three keys are stored. Numbering, prefilter settings and the maximum
            // distance value are returned to the caller through ref but not kept in the registry.
            // Values are boxed as object, so readers must cast back to bool or string.
            PointPairing.PointCorrelationModels.ModelRegistry.LastUsedOptions["UseMaxDistance"] = useMaxDistance;
            PointPairing.PointCorrelationModels.ModelRegistry.LastUsedOptions["CorrelationMethod"] = correlationMethod;
            PointPairing.PointCorrelationModels.ModelRegistry.LastUsedOptions["UseTolerance"] = useTolerance;

            // Reached only after a method keyword ended the loop, so correlationMethod here is
            // always one of the five internal names set in the switch.
            return true;
        }

        /// <summary>
        /// Writes the current correlation settings to the command line
        /// </summary>
        private void ShowCorrelationSettingsInfo(Editor ed, string correlationMethod, bool useTolerance, bool useMaxDistance)
        {
            // Shows only method, tolerance and max-distance state. Numbering and prefilter details
            // appear only in the main prompt's status lines.
            ed.WriteMessage($"\nCorrelation method: {correlationMethod}" +
                            $"\nTolerance filtering: {(useTolerance ? "Enabled" : "Disabled")}" +
                            $"\nMax distance filtering: {(useMaxDistance ? "Enabled" : "Disabled")}");
        }

        /// <summary>
        /// Prompts for the prefilter distance, angle and deviation thresholds
        /// </summary>
        private void ConfigurePrefilterThresholds(Editor ed,
            ref double prefilterMinimumDistance,
            ref int prefilterColinearScore,
            ref double prefilterMaxDeviation)
        {
            // Get minimum distance
            var minDistOptions = new PromptDoubleOptions("Enter minimum distance:");
            // The current value is the default, so Enter keeps it. Negatives and zero are refused.
            minDistOptions.DefaultValue = prefilterMinimumDistance;
            minDistOptions.UseDefaultValue = true;
            minDistOptions.AllowNegative = false;
            minDistOptions.AllowZero = false;
            var minDistResult = ed.GetDouble(minDistOptions);

            // Each of the three prompts is independent. Cancelling one keeps that value and still
            // moves on to the next prompt.
            if (minDistResult.Status == PromptStatus.OK)
                prefilterMinimumDistance = minDistResult.Value;

            // Get angle tolerance
            var colinearScoreOptions = new PromptIntegerOptions("Enter angle tolerance in degrees:");
            // The integer value is presented to the user as an angle tolerance in degrees, and is
            // stored in the colinear score parameter.
            colinearScoreOptions.DefaultValue = prefilterColinearScore;
            colinearScoreOptions.UseDefaultValue = true;
            colinearScoreOptions.AllowNegative = false;
            colinearScoreOptions.AllowZero = false;
            var colinearScoreResult = ed.GetInteger(colinearScoreOptions);

            if (colinearScoreResult.Status == PromptStatus.OK)
                prefilterColinearScore = colinearScoreResult.Value;

            // Get maximum deviation
            var maxDevOptions = new PromptDoubleOptions("Enter maximum deviation:");
            // Like the two prompts above, a value is needed only to change the deviation;
            // cancelling keeps the old one.
            maxDevOptions.DefaultValue = prefilterMaxDeviation;
            maxDevOptions.UseDefaultValue = true;
            maxDevOptions.AllowNegative = false;
            maxDevOptions.AllowZero = false;
            var maxDevResult = ed.GetDouble(maxDevOptions);

            if (maxDevResult.Status == PromptStatus.OK)
                prefilterMaxDeviation = maxDevResult.Value;
        }

        /// <summary>
        /// Configures prefilter options
        /// </summary>
        private void ConfigurePrefilterOptions(Editor ed,
            ref PointPairing.PointCorrelationModels.PrefilterLevel prefilterLevel,
            ref double prefilterMinimumDistance,
            ref int prefilterColinearScore,
            ref double prefilterMaxDeviation,
            ref int prefilterMaxPointsForDense)
        {
            // Ask for the prefilter level
            var levelOptions = new PromptKeywordOptions("Select prefilter level:");
            // The four keywords match the PrefilterLevel members used in the switch below.
            levelOptions.Keywords.Add("None");
            levelOptions.Keywords.Add("Basic");
            levelOptions.Keywords.Add("Standard");
            levelOptions.Keywords.Add("Comprehensive");
            // The current level's name is the default keyword, so Enter keeps the existing level.
            levelOptions.Keywords.Default = prefilterLevel.ToString();
            // An empty reply is not accepted as a separate answer; Enter picks the default level
            // instead.
            levelOptions.AllowNone = false;

            var levelResult = ed.GetKeywords(levelOptions);
            // If the level prompt is cancelled, the level stays as it was, and the threshold
            // prompts below still run.
            if (levelResult.Status == PromptStatus.OK)
            {
                switch (levelResult.StringResult)
                {
                    case "None":
                        prefilterLevel = PointPairing.PointCorrelationModels.PrefilterLevel.None;
                        ed.WriteMessage("\nPrefilter level set to None, no further options needed.");
                        // Returns early, so none of the four threshold prompts run for level None
                        // and the stored thresholds keep their old values.
                        return;
                    case "Basic":
                        prefilterLevel = PointPairing.PointCorrelationModels.PrefilterLevel.Basic;
                        break;
                    case "Standard":
                        prefilterLevel = PointPairing.PointCorrelationModels.PrefilterLevel.Standard;
                        break;
                    case "Comprehensive":
                        prefilterLevel = PointPairing.PointCorrelationModels.PrefilterLevel.Comprehensive;
                        break;
                }
            }

            // Get minimum distance
            var minDistOptions = new PromptDoubleOptions("Enter minimum distance:");
            // These three prompts repeat the steps in ConfigurePrefilterThresholds, with the same
            // defaults and limits, so changes to one should be matched in the other.
            minDistOptions.DefaultValue = prefilterMinimumDistance;
            minDistOptions.UseDefaultValue = true;
            minDistOptions.AllowNegative = false;
            minDistOptions.AllowZero = false;
            var minDistResult = ed.GetDouble(minDistOptions);

            if (minDistResult.Status == PromptStatus.OK)
            {
                prefilterMinimumDistance = minDistResult.Value;
            }

            // Get angle tolerance
            var colinearScoreOptions = new PromptIntegerOptions("Enter angle tolerance in degrees:");
            colinearScoreOptions.DefaultValue = prefilterColinearScore;
            colinearScoreOptions.UseDefaultValue = true;
            colinearScoreOptions.AllowNegative = false;
            colinearScoreOptions.AllowZero = false;
            var colinearScoreResult = ed.GetInteger(colinearScoreOptions);

            // A non-OK status leaves the previous angle tolerance in place; the next prompt still
            // follows.
            if (colinearScoreResult.Status == PromptStatus.OK)
            {
                prefilterColinearScore = colinearScoreResult.Value;
            }

            // Get maximum deviation
            var maxDevOptions = new PromptDoubleOptions("Enter maximum deviation:");
            maxDevOptions.DefaultValue = prefilterMaxDeviation;
            maxDevOptions.UseDefaultValue = true;
            maxDevOptions.AllowNegative = false;
            maxDevOptions.AllowZero = false;
            var maxDevResult = ed.GetDouble(maxDevOptions);

            if (maxDevResult.Status == PromptStatus.OK)
            {
                prefilterMaxDeviation = maxDevResult.Value;
            }

            // Get maximum density threshold for grid-based filtering using integer options
            var maxPointOptions = new PromptIntegerOptions("Enter maximum points for dense pair to use grid-based filtering:");
            // This count goes only to prefilterMaxPointsForDense. The separate minimum count for
            // grid filtering is set from the main prompt's MinPointsForGrid keyword.
            maxPointOptions.DefaultValue = prefilterMaxPointsForDense;
            maxPointOptions.UseDefaultValue = true;
            maxPointOptions.AllowNegative = false;
            maxPointOptions.AllowZero = false;
            var maxPointResult = ed.GetInteger(maxPointOptions);

            if (maxPointResult.Status == PromptStatus.OK)
            {
                // The last prompt of the sequence. Each value was written as soon as it was
                // accepted, so a cancel here keeps all earlier answers.
                prefilterMaxPointsForDense = maxPointResult.Value;
            }
        }
    }
}
