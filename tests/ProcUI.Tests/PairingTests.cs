using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using PointPairing;
using PointPairing.PointCorrelationModels;
using Proc_Data;
using Xunit;

namespace ProcUI.Tests
{
    public class PairingTests
    {
        /// <summary>Runs a script through the host example on a drawing given as its lines.</summary>
        internal static string RunHost(string drawing, params string[] script)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, drawing);
            var output = new StringWriter();
            AcadHost.Host.Run(path, new StringReader(string.Join("\n", script) + "\n"), output);
            return output.ToString();
        }

        [Fact]
        public void CorrelatePointsPairsGeneratedSetsAndExports()
        {
            string export = Path.Combine(Path.GetTempPath(), "pairing_export.txt");
            File.Delete(export);
            string output = RunHost("", "CORRELATEPOINTS", "Oid", "Yes", "Oid", "", "", "", "", "Yes", "Yes", export);

            Assert.Contains("找到 10 对匹配点", output);
            // Yes to the visualisation draws a marker per pair.
            Assert.Contains("[AddTransient] Circle center (25,15,0)", output);
            var transformed = PointSetGenerator.GetPointSets().transformedPoints;
            string[] rows = File.ReadAllLines(export).Skip(1).ToArray();
            Assert.Equal(10, rows.Length);
            foreach (string[] cells in rows.Select(r => r.Split(',')))
            {
                // Each reference Id is paired with the generated test point of the same Id.
                Point2d test = transformed.Single(p => p.Id == int.Parse(cells[0])).Coordinates;
                Assert.Equal(test.X, double.Parse(cells[3]), 4);
                Assert.Equal(test.Y, double.Parse(cells[4]), 4);
                Assert.InRange(double.Parse(cells[5]), 0, 0.1);
            }
        }

        [Fact]
        public void CorrelatePointsNeedsThreeReferencePoints()
        {
            string output = RunHost("POINT 0 0\nPOINT 5 5\n", "CORRELATEPOINTS", "PickEntities", "WithSelection", "No", "", "ALL");
            Assert.Contains("参考点数量不足，至少需要3个点", output);
        }

        [Fact]
        public void TriangleProperties()
        {
            var t = new Triangle(P(1, 0, 0), P(2, 4, 0), P(3, 0, 3), true);
            Assert.Equal(6, t.Area, 9);
            Assert.Equal(12, t.Perimeter, 9);
            Assert.Equal(0.5, t.APRatio, 9);
            Assert.Equal(2.5, t.CircumcircleRadius, 9);
            Assert.Equal(new Point2d(2, 1.5), t.CircumcircleCenter);
            // The keypoint is the vertex with the smallest angle, and it comes first.
            Assert.Equal(2, t.KeyPoint.Id);
            Assert.Equal(Math.Atan2(3, 4), t.KeypointAngle, 9);
            Assert.Equal(new[] { 2, 3, 1 }, t.OrderedPoints.Select(p => p.Id));
            // A rotated, shifted copy maps vertex to vertex.
            var moved = new Triangle(P(11, 10, 10), P(12, 10, 14), P(13, 7, 10), true);
            Assert.Equal(new Dictionary<int, int> { [2] = 12, [3] = 13, [1] = 11 }, t.CreatePointMapping(moved));
            // SAS quality: the same keypoint angle with sides 5:5 instead of 4:5 loses the side-ratio share.
            Assert.Equal(1, t.CalculateSASQuality(moved), 9);
            Assert.Equal(0.92, t.CalculateSASQuality(new Triangle(P(21, 0, 0), P(22, 5, 0), P(23, 4, 3), true)), 9);
        }

        [Fact]
        public void LineHashIgnoresDirection()
        {
            var a = new PointLine(P(1, 0, 0), P(2, 3, 4));
            var b = new PointLine(P(2, 3, 4), P(1, 0, 0));
            Assert.Equal(5, a.Length, 9);
            Assert.Equal(a.Hash, b.Hash);
            Assert.Equal(a, b);
            Assert.NotEqual(a.Hash, new PointLine(P(1, 0, 0), P(3, 3, 4)).Hash);
            var points = Enumerable.Range(1, 5).Select(i => P(i, i, i * i)).ToList();
            Assert.Equal(10, new LineHashBin().GenerateLinesFromPoints(points).Count);
        }

        [Fact]
        public void CorrelationAnalysisWritesEachRunsProgressOnce()
        {
            var output = new StringWriter();
            // Enter takes the default model and options, in both runs.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = new Autodesk.AutoCAD.ApplicationServices.Document(
                "analysis", new Autodesk.AutoCAD.DatabaseServices.Database(), new StringReader(new string('\n', 100)), output);
            var refs = Enumerable.Range(0, 8).Select(i => P(i + 1, 10 * i + i * i, 7 * i % 5 * 9)).ToList();
            var coordinator = new PointCorrelationCoordinator();
            coordinator.PerformCorrelationAnalysis(refs, refs);
            string first = output.ToString();
            coordinator.PerformCorrelationAnalysis(refs, refs);
            Assert.Equal(first.Trim(), output.ToString().Substring(first.Length).Trim());
        }

        [Fact]
        public void TriangleMatchingKeepsATestTrianglesBestQuality()
        {
            Triangle Make(int id, double height) => new Triangle(P(id, 0, 0), P(id + 1, 4, 0), P(id + 2, 0, height), true);
            // The exact match comes first, a close one last: the test triangle keeps the exact match's quality.
            var test = Make(11, 3);
            var pairs = new TrianglePropertyBinner { BinSize = 0.1, AngleSimilarityThreshold = 0.5 }.FindPotentialMatches(new List<Triangle> { Make(1, 3), Make(4, 3.2) }, new List<Triangle> { test }, 0.1);
            Assert.Equal(2, pairs.Count);
            Assert.Equal(1, test.MatchQuality, 9);
            test = Make(11, 3);
            Assert.Equal(2, TriangleChainUtility.MatchTriangles(new List<Triangle> { Make(1, 3), Make(4, 3.2) }, new List<Triangle> { test }, TriangleComparisonProperty.APRatio, 0.1, 0.5).Count);
            Assert.Equal(1, test.MatchQuality, 9);
        }

        [Fact]
        public void VoteAccumulationRules()
        {
            var votes = new MappingVoteAccumulator { MinVoteCount = 2, MaxTestPerRef = 2 };
            for (int i = 0; i < 5; i++) votes.AddVote(1, 1, i);
            votes.AddVote(3, 4); votes.AddVote(3, 5); votes.AddVote(3, 6);
            votes.AddVote(4, 7);
            for (int i = 0; i < 3; i++) votes.AddVote(5, 8, i);
            votes.AddVote(6, 8); votes.AddVote(6, 8);

            var mappings = votes.GetFilteredMappings();
            Assert.Contains((1, 1), mappings);
            // Below the threshold, and one test point per mapping: the stronger reference keeps it.
            Assert.DoesNotContain(mappings, m => m.refId == 4 || m.refId == 6);
            Assert.Contains((5, 8), mappings);
            var discarded = votes.GetDiscardedRefPoints(2);
            Assert.Contains(discarded, d => d.Item1 == 3 && d.Item2.Contains("3 > 2"));
            Assert.Contains(discarded, d => d.Item1 == 4);
        }

        [Fact]
        public void RegistryFindsTheModelEachCallerNames()
        {
            ModelInitializer.EnsureInitialized();
            // Reloading the options after they were dropped does not register the models twice.
            ModelRegistry.LastUsedOptions = null;
            ModelInitializer.EnsureInitialized();
            Assert.Equal(6, ModelRegistry.AvailableModels.Count);
            var expected = new Dictionary<string, string>
            {
                ["RANSAC"] = "RansacModel", ["APT"] = "APTriangleChainModel", ["APTriangleChain"] = "APTriangleChainModel",
                ["KeypointAPT"] = "KeypointAPTModel", ["Auto"] = "RansacModel", ["KDTreeTriangleMatching"] = "APTriangleChainModel",
                ["UnorderedTriangleMatching"] = "DelaunayTriangleChainModel", ["KDTreeMatching"] = "IcpModel",
                ["StepwiseMatching"] = "RansacIcpModel", ["ExtendedMatching"] = "KeypointAPTModel",
                ["Delaunay Pattern Recognition"] = "DelaunayTriangleChainModel"
            };
            foreach (var pair in expected)
                Assert.Equal(pair.Value, ModelRegistry.GetModel(pair.Key).GetType().Name);
            Assert.IsType<RansacModel>(ModelRegistry.GetModel(null));
            Assert.Null(ModelRegistry.GetModel("NoSuchModel"));
        }

        [Fact]
        public void PrefilterLevels()
        {
            var reference = Enumerable.Range(1, 12).Select(i => P(i, i * 7 % 13 * 3.0, i * 5 % 11 * 4.0)).ToList();
            var test = reference.Select(p => P(p.Id, p.Coordinates.X + 0.01, p.Coordinates.Y)).ToList();
            foreach (PrefilterLevel level in Enum.GetValues(typeof(PrefilterLevel)))
            {
                var matches = new PrefilterCoordinator { FilterLevel = level }.FilterPotentialMatches(reference, test);
                Assert.All(reference, p => Assert.Contains(p.Id, matches[p.Id]));
                if (level == PrefilterLevel.None)
                    Assert.All(matches.Values, list => Assert.Equal(12, list.Count));
            }
        }

        private static PointData P(int id, double x, double y) => new PointData(id, new Point2d(x, y));
    }
}
