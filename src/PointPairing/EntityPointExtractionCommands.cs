/*
 * Registers the AutoCAD command EXTRACTPOINTS. It asks three questions in order: the extraction
 * scope, a Yes/No option for duplicate checking and a duplicate tolerance. It passes the answers
 * to one EntityPointExtraction instance, then prints the count and each returned point's ID with
 * its X and Y values. If any prompt ends with a status other than OK, the command returns without
 * output. Exceptions are caught and shown as a message line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Proc_Data;

namespace PointPairing
{
    public class EntityPointExtractionCommands
    {
        [CommandMethod("EXTRACTPOINTS")]
        public void ExtractPointsCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;
            
            try
            {
                EntityPointExtraction extractor = new EntityPointExtraction();
                
                // Ask user for options
                PromptKeywordOptions keywordOptions = new PromptKeywordOptions("\nSelect extraction method [SelectionSet/AllVisible]:");
                keywordOptions.Keywords.Add("SelectionSet");
                keywordOptions.Keywords.Add("AllVisible");
                keywordOptions.AllowNone = false;
                keywordOptions.Keywords.Default = "SelectionSet";
                
                PromptResult keywordResult = editor.GetKeywords(keywordOptions);
                if (keywordResult.Status != PromptStatus.OK)
                    return;
                    
                // Ask if points should be included in duplicate checking
                PromptKeywordOptions pointsOption = new PromptKeywordOptions("\nInclude points in duplicate checking [Yes/No]:");
                pointsOption.Keywords.Add("Yes");
                pointsOption.Keywords.Add("No");
                pointsOption.AllowNone = false;
                pointsOption.Keywords.Default = "No";
                
                PromptResult pointsResult = editor.GetKeywords(pointsOption);
                if (pointsResult.Status != PromptStatus.OK)
                    return;
                    
                // Only the exact keyword "Yes" sets includePoints; the default "No" leaves it
                // false.
                bool includePoints = (pointsResult.StringResult == "Yes");
                
                // Ask for duplicate tolerance
                PromptDoubleOptions doubleOptions = new PromptDoubleOptions("\nEnter duplicate point tolerance:");
                doubleOptions.AllowNegative = false;
                doubleOptions.AllowZero = false;
                // The prompt itself rejects zero and negative values, so the tolerance is always
                // positive; pressing Enter accepts 0.001.
                doubleOptions.DefaultValue = 0.001;
                doubleOptions.UseDefaultValue = true;
                
                PromptDoubleResult doubleResult = editor.GetDouble(doubleOptions);
                if (doubleResult.Status != PromptStatus.OK)
                    return;
                    
                double duplicateTolerance = doubleResult.Value;
                
                List<Proc_Data.PointData> points;
                
                // The option is set on the extractor before extraction so that whichever
                // extraction call runs sees the user's choice.
                extractor.IncludePoints = includePoints;
                // Any keyword result other than "SelectionSet" falls through to the AllVisible
                // branch.
                if (keywordResult.StringResult == "SelectionSet")
                {
                    points = extractor.ExtractPointsFromSelection(false, duplicateTolerance);
                }
                else
                {
                    points = extractor.ExtractPointsFromAllVisible(false, duplicateTolerance);
                }
                
                editor.WriteMessage($"\nExtracted {points.Count} points from entities.");
                
                // Display the points
                editor.WriteMessage("\nExtracted points:");
                foreach (var point in points)
                {
                    // Only X and Y are printed, each rounded to six decimals, so 1.23456789 shows
                    // as 1.234568.
                    editor.WriteMessage($"\nID: {point.Id}, X: {point.Coordinates.X:F6}, Y: {point.Coordinates.Y:F6}");
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception's message is shown, and the command then ends normally.
                editor.WriteMessage("\nError extracting points: " + ex.Message);
            }
        }
    }
}
