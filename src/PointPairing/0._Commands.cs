/*
 * Defines the SELECTPOINTPAIRS AutoCAD command, which runs an interactive session collecting
 * reference and test point pairs, then writes each pair's X and Y to the command line; any
 * exception escaping that work is reported as a message instead of propagating.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace PointPairing
{
    public class Commands
    {
        [CommandMethod("SELECTPOINTPAIRS")]
        public void SelectPointPairsCommand()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            
            try
            {
                // Create tool and select pairs
                var tool = new UserCoSelectionTool();
                var (refPoints, testPoints) = tool.SelectPointPairs();
                
                // Display results
                ed.WriteMessage($"\nSelected {refPoints.Count} point pairs:");
                ed.WriteMessage($"\nProcess completed successfully!");
                
                // Indexing testPoints with the reference index relies on SelectPointPairs
                // returning lists trimmed to equal length.
                for (int i = 0; i < refPoints.Count; i++)
                {
                    ed.WriteMessage($"\nPair {i + 1}: Ref(X:{refPoints[i].Coordinates.X}, Y:{refPoints[i].Coordinates.Y}) <-> Test(X:{testPoints[i].Coordinates.X}, Y:{testPoints[i].Coordinates.Y})");
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nError: {ex.Message}");
            }
        }
    }
}
