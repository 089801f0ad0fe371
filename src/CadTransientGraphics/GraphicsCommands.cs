/*
 * Defines AutoCAD commands that draw, animate and remove test shapes through the shared
 * TransientGraphicsManager singleton. TestShapes clears the manager, then draws a circle, diamond,
 * plus, line, closed polyline and a text label. It keeps only the three marker shapes in static
 * fields. TestFlicker works only while those fields are set, so TestShapes must run first.
 * StopFlicker halts the animation but leaves the shapes drawn, and ClearGraphics removes
 * everything and resets the fields.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTransientGraphics
{
    public class GraphicsCommands
    {
        /// <summary>
        /// Shared by all commands for the life of the session: TestShapes sets these, ClearGraphics
        /// nulls them, and TestFlicker reads them to decide whether it can run.
        /// </summary>
        private static TransientCircle _circle;
        private static TransientDiamond _diamond;
        private static TransientPlus _plus;

        [CommandMethod("TestShapes")]
        public static void TestShapesCommand()
        {
            // The active document's editor is used only to write command-line feedback.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;

            // Clear any existing graphics first
            TransientGraphicsManager.Instance.ClearAll();

            // Create and draw shapes
            _circle = TransientGraphicsManager.Instance.AddCircle(
                new Point3d(0, 0, 0),
                0.05,
                1,
                "CIRCLE",
                TextPosition.Bottom,
                0.01
            );

            _diamond = TransientGraphicsManager.Instance.AddDiamond(
                new Point3d(2, 0, 0),
                0.04,
                2,                // Yellow
                "DIAMOND",
                TextPosition.Top,
                0.01
            );

            _plus = TransientGraphicsManager.Instance.AddPlus(
                new Point3d(4, 0, 0),
                0.03,
                3,                // Green
                "PLUS",
                TextPosition.Left,
                0.01
            );

            // Draw simple lines
            TransientGraphicsManager.Instance.AddLine(
                new Point3d(0, -2, 0),
                new Point3d(4, -2, 0),
                5,
                "LINE",
                TextPosition.Bottom,
                0.01
            );

            // Draw a polyline
            Point3dCollection points = new Point3dCollection();
            // The first and last points are equal, so the outline closes into a four-sided loop:
            // (0,-4) to (2,-3) to (4,-4) to (2,-5) and back to the start.
            points.Add(new Point3d(0, -4, 0));
            points.Add(new Point3d(2, -3, 0));
            points.Add(new Point3d(4, -4, 0));
            points.Add(new Point3d(2, -5, 0));
            points.Add(new Point3d(0, -4, 0));

            TransientGraphicsManager.Instance.AddPolyline(
                points,
                4,
                "POLYLINE",
                TextPosition.Bottom,
                0.01
            );

            // Draw text
            TransientGraphicsManager.Instance.AddText(
                new Point3d(2, -7, 0),
                "TEST TEXT",
                0.05,
                7                 // White
            );

            editor.WriteMessage("\nStatic test graphics created.");
        }

        [CommandMethod("TestFlicker")]
        public static void TestFlickerCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;

            // All three handles are set only after TestShapes and before ClearGraphics; otherwise
            // the user is told to create the shapes first.
            if (_circle != null && _diamond != null && _plus != null)
            {
                // Start flickering with different patterns
                TransientGraphicsManager.Instance.StartVisibilityFlicker(_circle, 500);
                // The circle toggles visibility, while the diamond and plus get colour flicker,
                // each with its own extra colour index and interval.
                TransientGraphicsManager.Instance.StartColorFlicker(_diamond, 4, 300);
                TransientGraphicsManager.Instance.StartColorFlicker(_plus, 1, 700);

                editor.WriteMessage("\nFlickering started. Type StopFlicker to stop.");
            }
            else
            {
                editor.WriteMessage("\nCreate test shapes first using TestShapes command.");
            }
        }

        [CommandMethod("StopFlicker")]
        public static void StopFlickerCommand()
        {
            // Only the animation stops; the shapes and handles are kept, so TestFlicker can start
            // it again without redrawing.
            TransientGraphicsManager.Instance.StopAllFlicker();

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;
            editor.WriteMessage("\nAll flicker stopped.");
        }

        [CommandMethod("ClearGraphics")]
        public static void ClearGraphicsCommand()
        {
            TransientGraphicsManager.Instance.ClearAll();
            // Resetting the handles together with ClearAll keeps TestFlicker from acting on shapes
            // that were removed.
            _circle = null; _diamond = null; _plus = null;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;
            editor.WriteMessage("\nAll transient graphics cleared.");
        }
    }
}
