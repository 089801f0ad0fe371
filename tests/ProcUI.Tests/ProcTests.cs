using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Proc;
using Proc_Data;
using Xunit;
using static Proc.ResidualFilter;

namespace ProcUI.Tests
{
    public class ProcTests
    {
        private static string Run(string drawing, string script)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, drawing);
            var output = new StringWriter();
            AcadHost.Host.Run(path, new StringReader(script), output);
            return output.ToString();
        }

        [Fact]
        public void ProcValidateRecoversTheAppliedTransform()
        {
            string output = Run("", "PROCVALIDATE\n");
            Assert.Contains("Actual Scale: 1.1000, Rotation: 15.00°, Translation: (1.000, 1.000)", output);
            Assert.Contains("Difference: Scale: 0.000000, Rotation: 0.00°, Translation: 0.0000", output);
        }

        [Fact]
        public void ProcFitsTheTestSetFiltersTheOutlierAndEditsStatuses()
        {
            // Test set (in another order), then the reference set: the test set rotated 30° and
            // shifted by (100, 50); (14, 4) and the last reference point are an outlier 0.6 off.
            string drawing = "POINT 10 10\nPOINT 0 0\nPOINT 14 4\nPOINT 5 3\nPOINT 10 0\nPOINT 0 10\n"
                + "POINT 100 50\nPOINT 108.660254 55\nPOINT 103.660254 63.660254\nPOINT 95 58.660254\n"
                + "POINT 102.830127 55.098076\nPOINT 110.724356 60.464102\n";
            string pick = "PickEntities\nWithSelection\nNo\n\n";
            string output = Run(drawing, "PROC\nThreshold\n0.2\nFilter\nIQR\nAnalyze\n" + pick + "W 90,40 120,70\n"
                + pick + "W -1,-1 15,11\n\n\n\n\nYes\nResults\n4\nForced\n4\n");
            Assert.Contains("Rotation: 30.0000 degrees", output);
            Assert.Contains("Translation X: 100.0000", output);
            Assert.Contains("Translation Y: 50.0000", output);
            Assert.DoesNotContain("Insufficient points", output);
            Assert.Contains("PointData ID 3: Status=Removed, Residual=0.60", output);
            Assert.Contains("PointData ID 4 status set to Removed.", output);
            Assert.Contains("PointData ID 4: Status=Forced, Residual=0.00", output);
            // The script ends at the dialog: the cancel leaves as Exit does and erases every marker.
            Assert.Equal(output.Split("[AddTransient]").Length, output.Split("[EraseTransient]").Length);
        }

        [Fact]
        public void FitSkipsRemovedPairsAndNeedsTwoPairs()
        {
            Application.DocumentManager.MdiActiveDocument = new Document("fit", new Database(), TextReader.Null, TextWriter.Null);
            var reference = new List<PointData>();
            var test = new List<PointData>();
            var origin = new[] { new Point2d(0, 0), new Point2d(3, 0), new Point2d(0, 4), new Point2d(7, 7) };
            for (int i = 0; i < origin.Length; i++)
            {
                // reference = 2 * R(90°) * test + (5, -3)
                reference.Add(new PointData(i + 1, new Point2d(5 - 2 * origin[i].Y, -3 + 2 * origin[i].X)));
                test.Add(new PointData(i + 1, origin[i]));
            }
            test[3] = new PointData(4, new Point2d(9, 9)) { Status = PointStatus.Removed };
            // An included test point without a reference point keeps its old residual, out of the statistics.
            test.Add(new PointData(5, new Point2d(1, 1)) { Residual = 100 });

            ProcrustesResult fit = new ProcAnalysis().PerformAnalysis(reference, test);
            Assert.Equal(0, fit.MaxResidual, 9);
            Assert.Equal(2, fit.Scale, 9);
            Assert.Equal(Math.PI / 2, fit.Rotation, 9);
            Assert.Equal(5, fit.Translation.X, 9);
            Assert.Equal(-3, fit.Translation.Y, 9);
            Assert.Equal(Math.Sqrt(32), test[3].Residual, 9);

            ProcrustesResult rigid = new ProcAnalysis { IncludeScale = false }.PerformAnalysis(reference, test);
            Assert.Equal(1, rigid.ScaleUsed);
            Assert.True(rigid.Mean > 1);

            test[1].Status = PointStatus.Removed;
            test[2].Status = PointStatus.Removed;
            Assert.Null(new ProcAnalysis().PerformAnalysis(reference, test));
        }

        [Fact]
        public void ReverseTransformMovesReferencePointsOntoTheTestSet()
        {
            var db = new Database();
            var test = new List<PointData>();
            var reference = new List<PointData>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (var p in new[] { new Point2d(0, 0), new Point2d(3, 0), new Point2d(0, 4) })
                {
                    // reference = 2 * R(90°) * test + (5, -3); a point is drawn at each reference point
                    test.Add(new PointData(test.Count + 1, p));
                    reference.Add(new PointData(test.Count, new Point2d(5 - 2 * p.Y, -3 + 2 * p.X)));
                    var point = new DBPoint(new Point3d(5 - 2 * p.Y, -3 + 2 * p.X, 0));
                    modelSpace.AppendEntity(point);
                    tr.AddNewlyCreatedDBObject(point, true);
                }
                tr.Commit();
            }
            Application.DocumentManager.MdiActiveDocument = new Document("reverse", db, new StringReader("ALL\n"), TextWriter.Null);
            var controller = new ProcController();
            controller.SetCorelRefPoints(reference);
            controller.SetCorelTestPoints(test);
            controller.RunIterativeAnalysis(1);
            controller.TransformObjects(false, "Dynamic");

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                var moved = modelSpace.Cast<ObjectId>().Select(id => ((DBPoint)tr.GetObject(id, OpenMode.ForRead)).Position).ToList();
                for (int i = 0; i < test.Count; i++)
                {
                    Assert.Equal(test[i].Coordinates.X, moved[i].X, 9);
                    Assert.Equal(test[i].Coordinates.Y, moved[i].Y, 9);
                }
            }
        }

        private static List<PointData> Residuals(params double[] residuals)
        {
            return residuals.Select((r, i) => new PointData(i + 1, new Point2d(i, 0)) { Residual = r }).ToList();
        }

        private static int[] Removed(List<PointData> points, FilterOptions options)
        {
            ResidualFilter.FilterPoints(points, options);
            return points.Where(p => p.Status == PointStatus.Removed).Select(p => p.Id).ToArray();
        }

        [Fact]
        public void FiltersApplyTheirOwnRule()
        {
            double[] r = { .01, .02, .015, .012, 5.0 };
            // StdDev: automatic threshold mean + 2σ cannot reach a single outlier of five; an explicit one does.
            var stdDev = new FilterOptions { FilterMethod = FilterType.StdDev };
            Assert.Empty(Removed(Residuals(r), stdDev));
            Assert.Equal(5.000006, stdDev.CalculatedThreshold, 6);
            Assert.Equal(new[] { 5 }, Removed(Residuals(r), new FilterOptions { FilterMethod = FilterType.StdDev, Threshold = 1 }));
            // MAD: 0.2 MAD + 0.8 σ about the median.
            var mad = new FilterOptions { FilterMethod = FilterType.MAD };
            Assert.Equal(new[] { 5 }, Removed(Residuals(r), mad));
            Assert.Equal(1.78449, mad.CalculatedThreshold, 5);
            // IQR: Q1 - 1.2 IQR .. Q3 + 1.2 IQR, or the median ± an explicit threshold.
            Assert.Equal(new[] { 5 }, Removed(Residuals(r), new FilterOptions { FilterMethod = FilterType.IQR }));
            Assert.Equal(new[] { 1, 2, 5 }, Removed(Residuals(r), new FilterOptions { FilterMethod = FilterType.IQR, Threshold = .004 }));
        }

        [Fact]
        public void FiltersKeepForcedPointsAndStopBelowTheMinimum()
        {
            var points = Residuals(.01, .02, .015, .012, 5.0);
            points[4].Status = PointStatus.Forced;
            Assert.Empty(Removed(points, new FilterOptions { FilterMethod = FilterType.MAD, Threshold = 1 }));
            Assert.Equal(PointStatus.Forced, points[4].Status);

            points = Residuals(.01, .02, .015, .012, 5.0);
            Assert.Equal(0, ResidualFilter.FilterPoints(points, new FilterOptions { MinRequiredPoints = 6 }));
            Assert.All(points, p => Assert.Equal(PointStatus.Included, p.Status));
        }

        [Fact]
        public void FiltersCountOnlyThePointsThisPassRemoves()
        {
            foreach (var method in new[] { FilterType.StdDev, FilterType.MAD, FilterType.IQR })
            {
                var points = Residuals(.01, .02, .015, .012, 5.0);
                var options = new FilterOptions { FilterMethod = method, Threshold = 1 };
                Assert.Equal(1, ResidualFilter.FilterPoints(points, options));
                Assert.Equal(0, ResidualFilter.FilterPoints(points, options));
            }
        }
    }
}
