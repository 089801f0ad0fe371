using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PointPairing;
using PointPairing.PointCorrelationModels;
using Proc;
using Proc_Data;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ProcUI.Tests
{
    /// <summary>The back-end calls the PROCUI window makes, with the arguments it builds.</summary>
    public class WindowTests
    {
        // Reference points 1-8; the test set is the same points turned 30 degrees and moved (ids 101-108).
        static readonly double[,] Xy = { { 10, 12 }, { 62, 15 }, { 88, 5 }, { 48, 33 }, { 75, 45 }, { 5, 70 }, { 40, 65 }, { 90, 92 } };

        static List<PointData> Points(int firstId, double degrees, double dx, double dy)
        {
            double a = degrees * Math.PI / 180;
            return Enumerable.Range(0, 8).Select(i => new PointData(firstId + i, new Point2d(
                Xy[i, 0] * Math.Cos(a) - Xy[i, 1] * Math.Sin(a) + dx, Xy[i, 0] * Math.Sin(a) + Xy[i, 1] * Math.Cos(a) + dy))).ToList();
        }

        static Document OpenDrawing(string script)
        {
            var document = new Document("window.dwg", new Database(), new StringReader(script), new StringWriter());
            Application.DocumentManager.MdiActiveDocument = document;
            return document;
        }

        /// <summary>
        /// What Start analysis does after a correlation: result to the controller, pairs loaded and
        /// numbered 1, 2, ... with their original test Ids mapped (PopulateCorelRefPoints), fit run.
        /// </summary>
        static ProcController Analysed(PointCorrelationCoordinator.CorrelationResult result)
        {
            var controller = new ProcController();
            controller.SetCorrelationResult(result);
            controller.SetCorelRefPoints(result.ReferencePoints.Select(p => new PointData(p.Id, p.Coordinates)).ToList());
            controller.SetCorelTestPoints(result.TestPoints.Select(p => new PointData(p.Id, p.Coordinates)).ToList());
            controller.ClearIdMapping();
            for (int i = 0; i < result.ReferencePoints.Count; i++)
            {
                controller.AddIdMapping(i + 1, controller.GetCorelTestPoints()[i].Id);
                controller.GetCorelRefPoints()[i].Id = controller.GetCorelTestPoints()[i].Id = i + 1;
            }
            controller.RunIterativeAnalysis(3);
            return controller;
        }

        static PointCorrelationCoordinator.CorrelationResult Pairs() => new PointCorrelationCoordinator.CorrelationResult
        {
            ReferencePoints = Points(1, 0, 0, 0),
            TestPoints = Points(101, 30, 500, -300)
        };

        [Fact]
        public void Correlate_WithTheWindowsOptions_PairsEachTestPointWithItsReference()
        {
            OpenDrawing("");
            var options = new Dictionary<string, object>
            {
                { "UseTriangleChains", true }, { "UseKDTree", true }, { "UsePrefilter", true }, { "SelectedModel", "StepwiseMatching" },
                { "DefaultMaxDistance", 0.05 }, { "DistanceThreshold", 0.05 }, { "KDTreeOptimizedSearch", true }, { "KDTreePruningAngle", 45.0 },
                { "KDTreeOverlapRatio", 0.8 }, { "KDTreeMaxPointsToConsider", 15 }, { "UseTriangleBinning", true }, { "TriangleBinSize", 5.0 },
                { "AngleSimilarityThreshold", 0.85 }, { "PrefilterLevel", PrefilterLevel.Standard }, { "PrefilterBinSize", 100.0 }, { "PrefilterMinMatches", 2 }
            };

            var result = new PointCorrelationCoordinator().CorrelatePointsWithOptions(Points(1, 0, 0, 0), Points(101, 30, 500, -300), "StepwiseMatching", options);

            Assert.Equal(8, result.ReferencePoints.Count);
            for (int i = 0; i < 8; i++)
            {
                Assert.Equal(result.ReferencePoints[i].Id + 100, result.TestPoints[i].Id);
            }
        }

        [Fact]
        public void StartAnalysis_AfterSetCorrelationResult_FitsTheLoadedPairs()
        {
            OpenDrawing("");

            var controller = Analysed(Pairs());

            Assert.NotEmpty(controller.GetIterationResults());
            Assert.Equal(30, Math.Abs(controller.GetCurrentTransform().Rotation) * 180 / Math.PI, 3);
            Assert.All(controller.GetCorelTestPoints(), p => Assert.True(p.Residual < 1e-6));
        }

        [Fact]
        public void Transform_MovesTheSelectedEntityOntoTheReference()
        {
            Document document = OpenDrawing("ALL\n");
            var controller = Analysed(Pairs());
            ObjectId id;
            using (Transaction tr = document.Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)tr.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                Point2d test = Points(101, 30, 500, -300)[3].Coordinates;
                id = modelSpace.AppendEntity(new DBPoint(new Point3d(test.X, test.Y, 0)));
                tr.AddNewlyCreatedDBObject(tr.GetObject(id, OpenMode.ForWrite), true);
                tr.Commit();
            }

            controller.TransformObjects(true, "Dynamic");

            using (Transaction tr = document.Database.TransactionManager.StartTransaction())
            {
                Point3d moved = ((DBPoint)tr.GetObject(id, OpenMode.ForRead)).Position;
                Assert.Equal(Xy[3, 0], moved.X, 6);
                Assert.Equal(Xy[3, 1], moved.Y, 6);
            }
        }

        [Fact]
        public void ExportReport_ListsTheFitAndEveryPoint()
        {
            OpenDrawing("");
            var result = Pairs();
            var controller = Analysed(result);
            var rows = controller.GetCorelTestPoints().Select(p => new PointGridItem(p, 0, 0)).ToList();

            string report = new CompReportGenerator(controller, result, new Dictionary<string, object> { ["FilterMode"] = "MAD" }, rows).GenerateReport();

            Assert.All(rows, r => Assert.Contains(r.Id.ToString(), report));
            Assert.Contains("MAD", report);
        }

        /// <summary>
        /// The COGO point push first looks for existing COGO points within the tolerance of each point
        /// (a square box) and for the next free run of point numbers; CreatePointsAndGroup itself shows
        /// a WPF message box, so it is checked by reading.
        /// </summary>
        [Fact]
        public void CogoPush_FindsPointsWithinToleranceAndTheNextFreeNumbers()
        {
            PairingTests.RunHost("COGO 1 100 200 10\nCOGO 2 150 200 10\nCOGO 4 300 300 10\n");
            var points = new List<PointData> { new PointData(1, new Point2d(100.05, 199.95)), new PointData(2, new Point2d(150.2, 200)) };

            var conflicts = C3DUtil.Civil3DPointUtilities.CheckForExistingPoints(points, 0.1);
            var range = C3DUtil.Civil3DPointUtilities.ValidatePointNumberRange(Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.CogoPoints, 2);

            Assert.Equal(new[] { 1 }, conflicts.Select(c => c.ExistingPointNumber));
            Assert.Equal((false, 3u), (range.isValid, range.startingNumber));
            Assert.Equal(new[] { 4u }, range.conflictingNumbers);
        }

        [Fact]
        public void EnableLogging_MakesLogWriteTheFile()
        {
            DebugLoggerConfig.Instance.EnableLogging = true;
            Log.Initialize();
            DebugLogger.Instance.SetEnabled(true);

            Log.Info("window logging check", "WindowTests");
            Log.Close();

            Assert.Contains("window logging check", File.ReadAllText(DebugLogger.Instance.GetLogFilePath()));
        }
    }
}
