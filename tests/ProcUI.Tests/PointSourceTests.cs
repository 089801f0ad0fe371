using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Proc_Data;
using Xunit;
using static ProcUI.Tests.PairingTests;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ProcUI.Tests
{
    public class PointSourceTests
    {
        private const string CrossingLines = "LINE 0 0 10 10\nLINE 0 10 10 0\n";

        [Fact]
        public void ExtractPointsGivesEndsAndCrossing()
        {
            string output = RunHost(CrossingLines, "EXTRACTPOINTS", "SelectionSet", "No", "", "ALL");
            Assert.Contains("Extracted 5 points from entities.", output);
            Assert.Contains("ID: 4, X: 10.000000, Y: 0.000000", output);
            Assert.Contains("ID: 5, X: 5.000000, Y: 5.000000", output);
        }

        [Fact]
        public void ExtractPointsMergesDuplicatesAndFollowsTheTypeFilter()
        {
            const string drawing = "LINE 0 0 10 0\nLINE 10.0005 0 20 0\nPOINT 50 50\nCIRCLE 80 80 1\n";
            string without = RunHost(drawing, "EXTRACTPOINTS", "AllVisible", "No", "0.001");
            Assert.Contains("Extracted 3 points from entities.", without);
            Assert.DoesNotContain("X: 10.000500", without);
            string with = RunHost(drawing, "EXTRACTPOINTS", "AllVisible", "Yes", "0.0001");
            Assert.Contains("Extracted 5 points from entities.", with);
            Assert.Contains("ID: 5, X: 50.000000, Y: 50.000000", with);
        }

        [Fact]
        public void ExtractedXrefPointsArePlacedByTheXrefsInsertion()
        {
            var database = new Database();
            Application.DocumentManager.MdiActiveDocument = new Document("xref", database, new StringReader(""), new StringWriter());
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                var xref = (BlockTableRecord)tr.GetObject(database.AttachXref("survey.dwg", "survey"), OpenMode.ForWrite);
                xref.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(10, 10, 0)));
                xref.AppendEntity(new Line(new Point3d(0, 10, 0), new Point3d(10, 0, 0)));
                var blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                modelSpace.AppendEntity(new BlockReference(new Point3d(100, 50, 0), xref.ObjectId) { Rotation = Math.PI / 2 });
                tr.Commit();
            }
            var points = new PointPairing.EntityPointExtraction().ExtractPointsFromAllVisible(true, 0.001);
            // A quarter turn, then moved to (100,50): the ends and the crossing (5,5) land at these points.
            Assert.Equal(new[] { "100,50", "100,60", "90,50", "90,60", "95,55" },
                points.Select(p => $"{Math.Round(p.Coordinates.X, 6)},{Math.Round(p.Coordinates.Y, 6)}").OrderBy(x => x));
        }

        [Fact]
        public void CorrelatePointsSourcesReturnTheirPoints()
        {
            const string drawing = "POINT 0 0\nPOINT 10 0\nPOINT 0 10\nLINE 20 0 30 0\nCOGO 7 100 100 5\nCOGO 8 110 100 5\nCOGO 9 100 110 5\nGROUP G1 7 8 9\n";
            string output = RunHost(drawing, "CORRELATEPOINTS", "PickEntities", "WithSelection", "No", "", "ALL", "CivilPointGroup", "1", "", "", "", "");
            Assert.Contains("已提取 3 个点, 参考点集", output);
            Assert.Contains("点编组中的点: ID=9, X=100.000, Y=110.000", output);
            Assert.Contains("找到 3 对匹配点", output);
            output = RunHost(drawing, "CORRELATEPOINTS", "ExistCivilPoints", "ALL", "PickEntities", "AllVisible", "Yes", "");
            Assert.Contains("选定点: ID=8, X=110.000, Y=100.000", output);
            Assert.Contains("已提取 5 个点, 测试点集", output);
        }

        [Fact]
        public void GeneratePointSetsAppliesTheAdjustedParameters()
        {
            string output = RunHost("", "GENERATEPOINTSETS", "No", "", "", "", "", "0", "Yes");
            Assert.Contains("P1: (15.682, 12.315)", output);
            Assert.Contains("P2: (26.180, 12.132)", output);
        }

        [Fact]
        public void SelectPointPairsDropsAReferenceWithoutTestPoint()
        {
            string output = RunHost("", "SELECTPOINTPAIRS", "0,0", "5,2", "10,0", "*Cancel*", "Yes", "10,0", "15,2", "");
            Assert.Contains("Selected 2 point pairs:", output);
            Assert.Contains("Pair 2: Ref(X:10, Y:0) <-> Test(X:15, Y:2)", output);
        }

        [Fact]
        public void TestVoteAccumulatorLogsTheExpectedMappings()
        {
            DebugLoggerConfig.Instance.EnableLogging = true;
            Log.Initialize(Path.GetTempFileName());
            string output = RunHost("", "TestVoteAccumulator");
            Log.Close();
            DebugLoggerConfig.Instance.EnableLogging = false;

            Assert.Contains("投票累积器测试完成", output);
            string log = File.ReadAllText(DebugLogger.Instance.GetLogFilePath());
            Assert.Contains("验证1: 参考点1匹配到测试点1 = True", log);
            Assert.Contains("验证3: 参考点3存在映射 = False", log);
            Assert.Contains("验证5: 参考点5->测试点8 = True, 参考点6->测试点8 = False", log);
        }
    }
}
