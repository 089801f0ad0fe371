/*
 * Runs an interactive editor loop that asks alternately for a reference point and its matching
 * test point, dropping Z from each pick and wrapping it in PointData with a one-based id taken
 * from its list's count. A pair is kept only when both picks succeed; a failed test pick discards
 * its reference point and asks whether to go on. Callers may pass existing lists, which are copied
 * so that numbering continues after them. Before returning, both lists are trimmed to the same
 * length so index i in one matches index i in the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Proc_Data;

namespace PointPairing
{
    public class UserCoSelectionTool
    {
        /// <summary>
        /// Both fields are replaced at the start of each SelectPointPairs call, so an instance
        /// keeps no pairs between calls beyond what the caller passes in.
        /// </summary>
        private List<PointData> referencePoints;
        private List<PointData> testPoints;

        public UserCoSelectionTool()
        {
            referencePoints = new List<PointData>();
            testPoints = new List<PointData>();
        }

        public (List<PointData> refPoints, List<PointData> testPoints) SelectPointPairs()
        {
            // Starting from empty lists makes prompts and ids begin at 1.
            return SelectPointPairs(new List<PointData>(), new List<PointData>());
        }
        
        public (List<PointData> refPoints, List<PointData> testPoints) SelectPointPairs(List<PointData> existingRefPoints, List<PointData> existingTestPoints)
        {
            // Initialize with existing points
            referencePoints = new List<PointData>(existingRefPoints);
            // Copies mean the Add and RemoveAt calls below never change the caller's lists.
            testPoints = new List<PointData>(existingTestPoints);
            
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            
            bool continueLoop = true;
            // One-based number shown in prompts; with 3 existing reference points the first prompt
            // reads #4.
            int pairCount = referencePoints.Count + 1;
            
            ed.WriteMessage("\n=== PROC Data Quality Assurance Process ===");
            
            while (continueLoop)
            {
                try
                {
                    // Step 1: Select Reference Point
                    var refOptions = new PromptPointOptions($"\nSelect Reference Point #{pairCount} (or Enter to finish): ");
                    // AllowNone lets Enter return PromptStatus.None, which ends the session;
                    // Escape gives another non-OK status and also ends it.
                    refOptions.AllowNone = true;
                    
                    PromptPointResult refResult = ed.GetPoint(refOptions);
                    
                    if (refResult.Status == PromptStatus.None)
                    {
                        ed.WriteMessage("\nPoint selection cancelled by user.");
                        break;
                    }
                    else if (refResult.Status != PromptStatus.OK)
                    {
                        ed.WriteMessage("\nNo point selected. Process ended.");
                        break;
                    }
                    
                    // Step 2: Store reference point
                    Point3d refPoint3d = refResult.Value;
                    Point2d refPoint = new Point2d(refPoint3d.X, refPoint3d.Y);
                    // The id is the count plus one, so after 2 stored points the next gets 3; a
                    // reference point removed after a failed test pick frees its id for the next
                    // pick.
                    int refPointId = referencePoints.Count + 1;
                    PointData refPointData = new PointData(refPointId, refPoint);
                    referencePoints.Add(refPointData);
                    
                    // Step 3: Instantly prompt for matching test point
                    var testOptions = new PromptPointOptions($"\nSelect matching Test Point #{pairCount} for accuracy assessment: ");
                    // Any non-OK result here, such as Escape, undoes the reference pick below.
                    PromptPointResult testResult = ed.GetPoint(testOptions);
                    
                    if (testResult.Status != PromptStatus.OK)
                    {
                        // Remove the reference point if test point wasn't selected
                        referencePoints.RemoveAt(referencePoints.Count - 1);
                        
                        // Ask if user wants to continue or stop
                        var continueOptions = new PromptKeywordOptions("\nContinue with more pairs?");
                        continueOptions.Keywords.Add("Yes");
                        continueOptions.Keywords.Add("No");
                        // With Yes as the default, pressing Enter continues the session.
                        continueOptions.Keywords.Default = "Yes";
                        
                        var continueResult = ed.GetKeywords(continueOptions);
                        
                        // Escape at the keyword prompt is a non-OK status, so it stops the session
                        // like choosing No.
                        if (continueResult.Status != PromptStatus.OK || continueResult.StringResult == "No")
                        {
                            ed.WriteMessage("\nProcess ended by user.");
                            break;
                        }
                        else
                        {
                            // Continue without incrementing pair count since we didn't complete this pair
                            continue;
                        }
                    }
                    
                    // Step 4: Store test point
                    Point3d testPoint3d = testResult.Value;
                    Point2d testPoint = new Point2d(testPoint3d.X, testPoint3d.Y);
                    int testPointId = testPoints.Count + 1;
                    PointData testPointData = new PointData(testPointId, testPoint);
                    testPoints.Add(testPointData);
                    
                    // Successfully completed a pair
                    pairCount++;
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\nAn error occurred during the quality assurance process:\n{ex.Message}");
                    
                    // Clean up any incomplete pair
                    if (referencePoints.Count > testPoints.Count)
                    {
                        referencePoints.RemoveAt(referencePoints.Count - 1);
                    }
                    
                    break;
                }
            }
            
            // Final validation
            if (referencePoints.Count != testPoints.Count)
            {
                ed.WriteMessage("\nWarning: Mismatched point pairs detected.");
                
                // Remove any unpaired points
                while (referencePoints.Count > testPoints.Count)
                {
                    referencePoints.RemoveAt(referencePoints.Count - 1);
                }
                while (testPoints.Count > referencePoints.Count)
                {
                    testPoints.RemoveAt(testPoints.Count - 1);
                }
            }
            
            // The returned lists are the same instances held by the fields.
            return (referencePoints, testPoints);
        }
    }
}
