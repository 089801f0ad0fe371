/*
 * Walks the user through choosing a point correlation model and its numbering settings at the
 * AutoCAD command line, then applies those settings to the paired point lists. PromptForModelType
 * returns a model instance. PromptForCommonModelOptions writes NumberingOption and
 * AutoNumberingStartValue onto that instance and hands off to a type-specific parameter prompt.
 * HandlePointNumbering later reads those same two properties to rebuild both lists, so the prompts
 * must run before numbering for the user's choice to take effect. Without an editor, no prompting
 * happens and the model keeps whatever settings it already had.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Web;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Proc_Data;
using PointPairing.PointCorrelationModels;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;
using System.Windows;

namespace PointPairing
{
    public partial class PointCorrelationCoordinator
    {
        /// <summary>
        /// Prompts the user to select a point correlation model.
        /// </summary>
        private IPointCorrelationModel PromptForModelType(Editor editor = null)
        {
            // If no editor provided, return default model
            if (editor == null)
            {
                // Non-interactive callers skip every prompt and get the RANSAC model with its
                // existing settings.
                return ModelRegistry.GetModel("RANSAC");
            }

            // Display available models
            editor?.WriteMessage("\nAvailable point correlation models:");
            // The models are listed here only as information for the user; the keyword list below
            // is built from the same registry so the names match.
            foreach (var model in ModelRegistry.AvailableModels)
            {
                editor?.WriteMessage($"\n  • {model.Name}: {model.Description}");
            }

            // Create model selection options
            var modelOptions = new PromptKeywordOptions("\nSelect point correlation model:");
            foreach (var model in ModelRegistry.AvailableModels)
            {
                modelOptions.Keywords.Add(model.Name);
            }
            // Pressing Enter picks RANSAC, which relies on a registered model having exactly that
            // name.
            modelOptions.Keywords.Default = "RANSAC";
            modelOptions.AllowNone = false;

            // Get model selection
            var modelResult = editor.GetKeywords(modelOptions);

            // Escape or any other non-OK status stops the whole command by throwing, not by
            // returning null.
            if (modelResult.Status != PromptStatus.OK)
                throw new OperationCanceledException("Operation cancelled by user.");

            // Get selected model
            var selectedModel = ModelRegistry.GetModel(modelResult.StringResult);

            // This guards against a keyword that the registry cannot resolve back to a model.
            if (selectedModel == null)
                throw new InvalidOperationException($"Unable to find model with name: {modelResult.StringResult}");

            return selectedModel;
        }

        /// <summary>
        /// Prompts for common model options.
        /// </summary>
        private void PromptForCommonModelOptions(IPointCorrelationModel model, Editor editor)
        {
            // Early return if editor is null
            if (editor == null) return;

            // Point Numbering Options
            var numberingOptions = new PromptKeywordOptions("\nSelect point numbering approach:");
            numberingOptions.Keywords.Add("AutoRenumber");
            numberingOptions.Keywords.Add("RetainIDs");
            numberingOptions.Keywords.Add("CustomStart");
            numberingOptions.Keywords.Default = "AutoRenumber";
            numberingOptions.AllowNone = false;

            // If this prompt is not OK, NumberingOption is left as it was and the model-specific
            // prompts below still run.
            var numberingResult = editor.GetKeywords(numberingOptions);
            if (numberingResult.Status == PromptStatus.OK)
            {
                // Set numbering option based on user selection
                switch (numberingResult.StringResult)
                {
                    case "RetainIDs":
                        model.NumberingOption = PointNumberingOption.PreserveReferenceIds;
                        break;
                    case "CustomStart":
                        // The option is set before the start number is asked for. If that second
                        // prompt is cancelled, the mode stays CustomStartNumber with the previous
                        // AutoNumberingStartValue.
                        model.NumberingOption = PointNumberingOption.CustomStartNumber;
                        // Prompt for starting number
                        var startingNumberOption = new PromptIntegerOptions("\nEnter starting point number:");
                        startingNumberOption.DefaultValue = 1;
                        startingNumberOption.UseDefaultValue = true;
                        // Negative starts are refused at input. The default of 1 gives the same
                        // numbers as AutoRenumber.
                        startingNumberOption.AllowNegative = false;

                        var startingNumberResult = editor.GetInteger(startingNumberOption);
                        if (startingNumberResult.Status == PromptStatus.OK)
                            model.AutoNumberingStartValue = startingNumberResult.Value;
                        break;
                    // An unrecognised keyword also falls back to automatic renumbering.
                    case "AutoRenumber":
                    default:
                        model.NumberingOption = PointNumberingOption.AutoRenumber;
                        break;
                }
            }

            // Handle specific model types
            switch (model)
            {
                // Cases are tested in order, so the first matching type wins. Model types not
                // listed here get no extra prompts.
                case RansacModel ransacModel:
                    PromptRansacParameters(ransacModel, editor);
                    break;
                case IcpModel icpModel:
                    PromptIcpParameters(icpModel, editor);
                    break;
                case RansacIcpModel hybridModel:
                    PromptRansacIcpParameters(hybridModel, editor);
                    break;
                case APTriangleChainModel trianglePatternModel:
                    PromptApTriangleChainParameters(trianglePatternModel, editor);
                    break;
                case DelaunayTriangleChainModel delaunayTriangleModel:
                    PromptForTriangleChainParameters(delaunayTriangleModel, editor);
                    break;
                case KeypointAPTModel keypointTrianglePatternModel:
                    PromptForKeypointAptParameters(keypointTrianglePatternModel, editor);
                    break;
            }
        }


        /// <summary>
        /// Handles point numbering based on selected option.
        /// </summary>
        private (List<PointData> referencePoints, List<PointData> inputPoints)
            HandlePointNumbering(List<PointData> referencePoints, List<PointData> inputPoints, IPointCorrelationModel model)
        {
            // Both results are new lists whose length equals referencePoints.Count. Points are
            // paired by index, so inputPoints needs at least that many entries, and any input
            // points beyond that count are not carried over.
            var resultReferencePoints = new List<PointData>();
            var resultInputPoints = new List<PointData>();

            // Apply numbering based on option
            for (int i = 0; i < referencePoints.Count; i++)
            {
                // The reference point is always rebuilt as a new PointData, so the caller's list
                // items are not reused in the result. The Auto and Custom cases replace it again
                // with a renumbered instance.
                PointData refPoint = new PointData(referencePoints[i]);
                PointData inputPoint;

                // Every case assigns inputPoint, which the compiler requires before the Add calls
                // below.
                switch (model.NumberingOption)
                {
                    // Only the input side changes: it takes the reference ID at the same index
                    // while keeping its own coordinates, status and residual.
                    case PointPairing.PointCorrelationModels.CorrelationUtilities.PointNumberingOption.PreserveReferenceIds:
                        // Keep reference IDs, create matching input points based on reference ID
                        inputPoint = new PointData(referencePoints[i].Id, inputPoints[i].Coordinates)
                        {
                            Status = inputPoints[i].Status,
                            Residual = inputPoints[i].Residual
                        };
                        break;

                    // For example, index 0 becomes ID 1 and index 4 becomes ID 5 in both lists, so
                    // each pair shares an ID.
                    case PointPairing.PointCorrelationModels.CorrelationUtilities.PointNumberingOption.AutoRenumber:
                        // Number both sets sequentially starting from 1
                        refPoint = new PointData(i + 1, referencePoints[i].Coordinates)
                        {
                            Status = referencePoints[i].Status,
                            Residual = referencePoints[i].Residual
                        };
                        inputPoint = new PointData(i + 1, inputPoints[i].Coordinates)
                        {
                            Status = inputPoints[i].Status,
                            Residual = inputPoints[i].Residual
                        };
                        break;

                    // With a start value of 100, index 0 becomes 100 and index 2 becomes 102 in
                    // both lists. Status and residual are copied so that only the ID changes.
                    case PointPairing.PointCorrelationModels.CorrelationUtilities.PointNumberingOption.CustomStartNumber:
                        // Apply custom start number to both sets

                        refPoint = new PointData(model.AutoNumberingStartValue + i, referencePoints[i].Coordinates)
                        {
                            Status = referencePoints[i].Status,
                            Residual = referencePoints[i].Residual
                        };
                        inputPoint = new PointData(model.AutoNumberingStartValue + i, inputPoints[i].Coordinates)
                        {
                            Status = inputPoints[i].Status,
                            Residual = inputPoints[i].Residual
                        };
                        break;

                    // For any other option value, both points keep their original IDs.
                    default:
                        // Keep input points as-is
                        inputPoint = new PointData(inputPoints[i]);
                        break;
                }

                resultReferencePoints.Add(refPoint);
                resultInputPoints.Add(inputPoint);
            }

            // The reference and input results have the same index order, so position i in each
            // list still forms one pair.
            return (resultReferencePoints, resultInputPoints);
        }
    }
}
