/*
 * Builds a fixed ten-point set and a transformed copy of it for the point-pairing code. The copy
 * is scaled and rotated about the origin, translated, and jittered by seeded noise. Each copied
 * point keeps its original Id, so the two lists pair up by Id and by position. GetPointSets uses
 * the default parameters or, on request, asks for them at the AutoCAD command line. The
 * GENERATEPOINTSETS command calls it that way and can print both lists.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using System.Collections.Generic;
using System;
using Autodesk.AutoCAD.Geometry;

namespace PointPairing
{
    public class PointSetGenerator
    {
        /// <summary>
        /// These defaults are used when nothing is prompted and also appear in the prompt text. The
        /// rotation is in degrees.
        /// </summary>
        private const double DEFAULT_SCALE_FACTOR = 1.05;
        private const double DEFAULT_TRANSLATION_X = 5.0;
        private const double DEFAULT_TRANSLATION_Y = 2.0;
        private const double DEFAULT_ROTATION = -1.0;
        private const double DEFAULT_NOISE_LEVEL = 0.1;

        /// <summary>
        /// Returns the untouched originals and the transformed copy. Prompting only happens when
        /// asked for and an active document's editor exists; otherwise the defaults are used
        /// without any message.
        /// </summary>
        public static (List<Proc_Data.PointData> originalPoints, List<Proc_Data.PointData> transformedPoints) GetPointSets(
            bool promptForAdjustment = false)
        {
            var originalPoints = CreateOriginalPointSet();

            double scaleFactor = DEFAULT_SCALE_FACTOR;
            double translationX = DEFAULT_TRANSLATION_X;
            double translationY = DEFAULT_TRANSLATION_Y;
            double rotationAngle = DEFAULT_ROTATION;
            double noiseLevel = DEFAULT_NOISE_LEVEL;

            if (promptForAdjustment)
            {
                // With no active document, doc is null and the null-conditional keeps ed null, so
                // the defaults apply.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var ed = doc?.Editor;

                if (ed != null)
                {
                    var bypassPrompt = new PromptKeywordOptions("Use default transformation parameters? [Yes/No] <Yes>: ");
                    bypassPrompt.Keywords.Add("Yes", "Yes", "Yes");
                    bypassPrompt.Keywords.Add("No", "No", "No");
                    // AllowNone lets a bare Enter return status None instead of forcing a keyword.
                    bypassPrompt.AllowNone = true;
                    var bypassResult = ed.GetKeywords(bypassPrompt);

                    // Enter (status None) takes the <Yes> shown; No or a cancel falls through to
                    // the individual prompts.
                    if (bypassResult.Status == PromptStatus.None || (bypassResult.Status == PromptStatus.OK && bypassResult.StringResult == "Yes"))
                    {
                    }
                    else
                    {
                        // For each prompt, Enter returns the default because UseDefaultValue is
                        // set, and any non-OK status such as a cancel keeps the preset value. Each
                        // parameter therefore falls back on its own, and a cancel does not stop
                        // the later prompts.
                        var scalePrompt = new PromptDoubleOptions($"Enter scale factor <{DEFAULT_SCALE_FACTOR:F2}>: ");
                        scalePrompt.DefaultValue = DEFAULT_SCALE_FACTOR;
                        scalePrompt.UseDefaultValue = true;
                        // Negative and zero scales are refused by the prompt itself. A zero scale
                        // would place every point at the translation offset before noise.
                        scalePrompt.AllowNegative = false;
                        scalePrompt.AllowZero = false;
                        var scaleResult = ed.GetDouble(scalePrompt);
                        if (scaleResult.Status == PromptStatus.OK)
                            scaleFactor = scaleResult.Value;

                        var txPrompt = new PromptDoubleOptions($"Enter X translation <{DEFAULT_TRANSLATION_X}>: ");
                        txPrompt.DefaultValue = DEFAULT_TRANSLATION_X;
                        txPrompt.UseDefaultValue = true;
                        var txResult = ed.GetDouble(txPrompt);
                        if (txResult.Status == PromptStatus.OK)
                            translationX = txResult.Value;

                        var tyPrompt = new PromptDoubleOptions($"Enter Y translation <{DEFAULT_TRANSLATION_Y}>: ");
                        tyPrompt.DefaultValue = DEFAULT_TRANSLATION_Y;
                        tyPrompt.UseDefaultValue = true;
                        var tyResult = ed.GetDouble(tyPrompt);
                        if (tyResult.Status == PromptStatus.OK)
                            translationY = tyResult.Value;

                        // Given in degrees and converted to radians in ApplyTransformation. A
                        // positive value turns the points counterclockwise.
                        var rotPrompt = new PromptDoubleOptions($"Enter rotation angle in degrees <{DEFAULT_ROTATION}>: ");
                        rotPrompt.DefaultValue = DEFAULT_ROTATION;
                        rotPrompt.UseDefaultValue = true;
                        var rotResult = ed.GetDouble(rotPrompt);
                        if (rotResult.Status == PromptStatus.OK)
                            rotationAngle = rotResult.Value;

                        var noisePrompt = new PromptDoubleOptions($"Enter noise level <{DEFAULT_NOISE_LEVEL}>: ");
                        noisePrompt.DefaultValue = DEFAULT_NOISE_LEVEL;
                        noisePrompt.UseDefaultValue = true;
                        // Zero is still accepted here and turns the noise step off entirely.
                        noisePrompt.AllowNegative = false;
                        var noiseResult = ed.GetDouble(noisePrompt);
                        if (noiseResult.Status == PromptStatus.OK)
                            noiseLevel = noiseResult.Value;
                    }
                }
            }

            var transformedPoints = ApplyTransformation(originalPoints, scaleFactor, rotationAngle, 
                                                       translationX, translationY, noiseLevel);

            return (originalPoints, transformedPoints);
        }

        /// <summary>
        /// Ids 1–10: the corners of a 10×10 square from (10,10) to (20,20), its centre (15,15),
        /// four points 3 units from the centre along the axes, and one point at (25,15) outside the
        /// square.
        /// </summary>
        private static List<Proc_Data.PointData> CreateOriginalPointSet()
        {
            return new List<Proc_Data.PointData>
            {
                new Proc_Data.PointData(1, new Point2d(10, 10)),
                new Proc_Data.PointData(2, new Point2d(20, 10)),
                new Proc_Data.PointData(3, new Point2d(20, 20)),
                new Proc_Data.PointData(4, new Point2d(10, 20)),
                new Proc_Data.PointData(5, new Point2d(15, 15)),
                new Proc_Data.PointData(6, new Point2d(12, 15)),
                new Proc_Data.PointData(7, new Point2d(18, 15)),
                new Proc_Data.PointData(8, new Point2d(15, 12)),
                new Proc_Data.PointData(9, new Point2d(15, 18)),
                new Proc_Data.PointData(10, new Point2d(25, 15))
            };
        }

        private static List<Proc_Data.PointData> ApplyTransformation(List<Proc_Data.PointData> originalPoints, 
            double scaleFactor, double rotationAngle, double translationX, double translationY, double noiseLevel)
        {
            var transformedPoints = new List<Proc_Data.PointData>();
            // The fixed seed gives the same noise on every call. Two values are drawn per point,
            // so the offset each point gets depends on the list order.
            var random = new Random(42);

            // For the default -1°, this is about -0.01745 rad.
            double angleRad = rotationAngle * Math.PI / 180.0;

            foreach (var point in originalPoints)
            {
                // Scaling is about the origin rather than the set's centre, so it also moves the
                // points. With the default 1.05, point 1 at (10,10) goes to (10.5,10.5).
                double scaledX = point.Coordinates.X * scaleFactor;
                double scaledY = point.Coordinates.Y * scaleFactor;

                // This is the standard rotation about the origin. With -1° (cos ≈ 0.99985, sin ≈
                // -0.01745), (10.5,10.5) becomes about (10.682, 10.315); the default translation
                // then gives (15.682, 12.315) before noise.
                double rotatedX = scaledX * Math.Cos(angleRad) - scaledY * Math.Sin(angleRad);
                double rotatedY = scaledX * Math.Sin(angleRad) + scaledY * Math.Cos(angleRad);

                double transformedX = rotatedX + translationX;
                double transformedY = rotatedY + translationY;

                if (noiseLevel > 0)
                {
                    // NextDouble is in [0,1), so each offset lies in [-noiseLevel, noiseLevel):
                    // ±0.1 per axis by default.
                    transformedX += (random.NextDouble() * 2 - 1) * noiseLevel;
                    transformedY += (random.NextDouble() * 2 - 1) * noiseLevel;
                }

                // Keeping the original Id is what ties each transformed point to its source.
                var transformedPoint = new Proc_Data.PointData(point.Id, 
                    new Autodesk.AutoCAD.Geometry.Point2d(transformedX, transformedY));
                transformedPoints.Add(transformedPoint);
            }

            return transformedPoints;
        }

        [CommandMethod("GENERATEPOINTSETS", CommandFlags.Modal)]
        public static void GeneratePointSetsCommand()
        {
            // Unlike GetPointSets, this assumes an active document; a null one would throw before
            // the try block.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            // Any exception is reported on the command line and not rethrown, so the command ends
            // quietly.
            try
            {
                var (originalPoints, transformedPoints) = GetPointSets(promptForAdjustment: true);
                
                ed.WriteMessage($"\nGenerated {originalPoints.Count} original points and {transformedPoints.Count} transformed points\n");
                
                // Enter, No or a cancel all skip the listing; only an explicit Yes prints the
                // points.
                var showDetailsPrompt = new PromptKeywordOptions("Show detailed point coordinates? [Yes/No] <No>: ");
                showDetailsPrompt.Keywords.Add("Yes", "Yes", "Yes");
                showDetailsPrompt.Keywords.Add("No", "No", "No");
                showDetailsPrompt.AllowNone = true;
                var showDetailsResult = ed.GetKeywords(showDetailsPrompt);

                if (showDetailsResult.Status == PromptStatus.OK && showDetailsResult.StringResult == "Yes")
                {
                    ed.WriteMessage("\n=== ORIGINAL POINTS ===\n");
                    foreach (var point in originalPoints)
                    {
                        // Coordinates print with three decimals, in the same format for both lists
                        // so rows with the same Id can be compared.
                        ed.WriteMessage($"P{point.Id}: ({point.Coordinates.X:F3}, {point.Coordinates.Y:F3})\n");
                    }

                    ed.WriteMessage("\n=== TRANSFORMED POINTS ===\n");
                    foreach (var point in transformedPoints)
                    {
                        ed.WriteMessage($"P{point.Id}: ({point.Coordinates.X:F3}, {point.Coordinates.Y:F3})\n");
                    }
                }

                ed.WriteMessage("\nUse GEXTRACT, EXLOAD, or FTEST to work with these point sets.\n");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nError generating point sets: {ex.Message}");
            }
        }
    }
}
