using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using PointPairing.PointCorrelationModels;
using Proc_Data;
using Xunit;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;

namespace ProcUI.Tests
{
    public class ModelTests
    {
        // 12 well-spread reference points (ids 1-12); the test set is 8 of them (ids 101-108).
        static readonly double[,] Xy = { { 10, 12 }, { 35, 8 }, { 62, 15 }, { 88, 5 }, { 20, 40 }, { 48, 33 },
            { 75, 45 }, { 95, 38 }, { 5, 70 }, { 40, 65 }, { 68, 80 }, { 90, 92 } };
        static readonly int[] Subset = { 0, 1, 2, 4, 5, 6, 9, 10 };

        static List<PointData> Reference() =>
            Enumerable.Range(0, 12).Select(i => new PointData(i + 1, new Point2d(Xy[i, 0], Xy[i, 1]))).ToList();

        static List<PointData> Test(double degrees, double dx, double dy, double scale = 1, Random noise = null)
        {
            double a = degrees * Math.PI / 180;
            double Noise() => noise == null ? 0 : (noise.NextDouble() * 2 - 1) * 0.05;
            return Subset.Select((k, i) => new PointData(101 + i, new Point2d(
                scale * (Xy[k, 0] * Math.Cos(a) - Xy[k, 1] * Math.Sin(a)) + dx + Noise(), scale * (Xy[k, 0] * Math.Sin(a) + Xy[k, 1] * Math.Cos(a)) + dy + Noise()))).ToList();
        }

        static string Cogo(List<PointData> set, string group) => string.Concat(set.Select(p => $"COGO {p.Id} {p.Coordinates.X} {p.Coordinates.Y} 0\n"))
            + $"GROUP {group} {string.Join(" ", set.Select(p => p.Id))}\n";

        static void AssertAllPaired(IPointCorrelationModel model, List<PointData> test)
        {
            var (refs, tests) = model.CorrelatePointSets(Reference(), test);
            Assert.Equal(8, refs.Count);
            for (int i = 0; i < refs.Count; i++)
            {
                Assert.Equal(Subset[tests[i].Id - 101] + 1, refs[i].Id);
                Assert.Equal(test.First(t => t.Id == tests[i].Id).Coordinates, tests[i].Coordinates);
            }
        }

        [Fact]
        public void Ransac_PairsRotatedShiftedSubset() => AssertAllPaired(new RansacModel(), Test(30, 500, -300));

        [Fact]
        public void RansacIcp_PairsRotatedShiftedSubset() => AssertAllPaired(new RansacIcpModel(), Test(30, 500, -300));

        [Fact]
        public void Icp_PairsSlightlyMovedSubset() => AssertAllPaired(new IcpModel(), Test(1, 0.5, -0.3));

        [Fact]
        public void CorrelatePoints_TheModelPromptRunsTheChosenModelWithItsOptions()
        {
            string output = PairingTests.RunHost(Cogo(Reference(), "REF") + Cogo(Test(1, 0.5, -0.3), "TEST"),
                "CORRELATEPOINTS", "CivilPointGroup", "1", "CivilPointGroup", "2", "ICP", "", "", "0.5", "No", "No");
            Assert.Contains("找到 8 对匹配点", output);
            Assert.Equal(0.5, ((IcpModel)ModelRegistry.GetModel("ICP")).OverlapRatio);
        }

        [Fact]
        public void ScaledNoisySubset_PairsWithTheTolerancesGivenThroughTheCoordinator()
        {
            var test = Test(30, 500, -300, 1.05, new Random(1));
            // APT through CORRELATEPOINTS: no preset, ratio tolerance 0.5, chain length, scale and distance at their defaults.
            string export = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "apt_scaled_export.txt");
            System.IO.File.Delete(export);
            PairingTests.RunHost(Cogo(Reference(), "REF") + Cogo(test, "TEST"), "CORRELATEPOINTS", "CivilPointGroup", "1", "CivilPointGroup", "2",
                new APTriangleChainModel().Name, "", "No", "0.5", "", "", "", "No", "Yes", export);
            string[] rows = System.IO.File.ReadAllLines(export).Skip(1).ToArray();
            Assert.Equal(8, rows.Length);
            foreach (string[] cells in rows.Select(r => r.Split(',')))
            {
                var truth = test[Array.IndexOf(Subset, int.Parse(cells[0]) - 1)].Coordinates;
                Assert.Equal(truth.X, double.Parse(cells[3]), 4);
                Assert.Equal(truth.Y, double.Parse(cells[4]), 4);
            }
            // Delaunay through the coordinator's options: K-d refinement on, quality tolerance 1.
            var result = new PointPairing.PointCorrelationCoordinator().CorrelatePointsWithOptions(Reference(), test, "UnorderedTriangleMatching",
                new Dictionary<string, object> { ["UseKDTree"] = true, ["QualityTolerance"] = 1.0 });
            Assert.Equal(8, result.ReferencePoints.Where((p, i) => Subset[result.TestPoints[i].Id - 101] + 1 == p.Id).Count());
        }

        [Fact]
        public void CorrespondenceModes_IndexIgnoresPositionDistanceBasedUsesIt()
        {
            var far = Test(30, 500, -300);
            AssertAllPaired(new RansacModel { CorrespondenceMode = CorrespondenceMode.Index }, far);
            Assert.Empty(new RansacModel { CorrespondenceMode = CorrespondenceMode.DistanceBased }.CorrelatePointSets(Reference(), far).ReferencePoints);
            AssertAllPaired(new RansacIcpModel { CorrespondenceMode = CorrespondenceMode.DistanceBased, RansacDistanceThreshold = 2 }, Test(1, 0.5, -0.3));
        }

        [Fact]
        public void APTriangleChain_PairsRotatedShiftedSubset() => AssertAllPaired(new APTriangleChainModel(), Test(30, 500, -300));

        [Fact]
        public void DelaunayWithKdTree_PairsRotatedShiftedSubset() => AssertAllPaired(new DelaunayTriangleChainModel { UseKDTree = true }, Test(30, 500, -300));

        [Fact]
        public void KeypointApt_PairsRotatedShiftedSubset()
        {
            AssertAllPaired(new KeypointAPTModel(), Test(30, 500, -300));
            // Given only pre-generated lines, the K-d refinement (on by default) has no point lists to search: the chain's pairs stay.
            var (refs, tests) = new KeypointAPTModel().CorrelatePointSets(null, null,
                new PointPairing.LineHashBin().GenerateLinesFromPoints(Reference()), new PointPairing.LineHashBin().GenerateLinesFromPoints(Test(30, 500, -300)));
            Assert.NotEmpty(refs);
            Assert.All(refs.Zip(tests), pair => Assert.Equal(Subset[pair.Second.Id - 101] + 1, pair.First.Id));
        }

        // 40 spread reference points (ids 1-40) and 25 of them rotated 30 degrees and shifted (ids + 100).
        static (List<PointData> Refs, List<PointData> Test) Forty()
        {
            var random = new Random(7);
            var refs = new List<PointData>();
            while (refs.Count < 40)
            {
                var c = new Point2d(random.NextDouble() * 100, random.NextDouble() * 100);
                if (refs.All(r => r.Coordinates.GetDistanceTo(c) > 6))
                    refs.Add(new PointData(refs.Count + 1, c));
            }
            double a = Math.PI / 6;
            return (refs, refs.Where((_, i) => i % 8 < 5).Select(r => new PointData(r.Id + 100, new Point2d(
                r.Coordinates.X * Math.Cos(a) - r.Coordinates.Y * Math.Sin(a) + 500, r.Coordinates.X * Math.Sin(a) + r.Coordinates.Y * Math.Cos(a) - 300))).ToList());
        }

        [Fact]
        public void KeypointApt_VotingPathChosenInTheOptionsPairsForty()
        {
            // Triangle chains off through the coordinator's options: the point votes pair all 25 (the chains pair none right).
            var (refs, test) = Forty();
            var result = new PointPairing.PointCorrelationCoordinator().CorrelatePointsWithOptions(refs, test, "KeypointAPT",
                new Dictionary<string, object> { ["UseTriangleChains"] = false });
            Assert.Equal(25, result.ReferencePoints.Where((p, i) => p.Id + 100 == result.TestPoints[i].Id).Count());
        }

        [Fact]
        public void Prefilter_EachLevelGivesTheUnfilteredPairsAndCountsWhatItFiltered()
        {
            var (refs, test) = Forty();
            string Pairs((List<PointData> ReferencePoints, List<PointData> TestPoints) r) =>
                string.Join(" ", r.ReferencePoints.Select((p, i) => $"{p.Id}-{r.TestPoints[i].Id}").OrderBy(x => x));
            var plain = new DelaunayTriangleChainModel { UseKDTree = true }.CorrelatePointSets(refs, test);
            Assert.Equal(25, plain.ReferencePoints.Where((p, i) => p.Id + 100 == plain.TestPoints[i].Id).Count());
            foreach (PrefilterLevel level in Enum.GetValues(typeof(PrefilterLevel)))
            {
                var decorator = new PrefilterModelDecorator(new DelaunayTriangleChainModel { UseKDTree = true }, new PointPairing.PrefilterCoordinator { FilterLevel = level });
                Assert.Equal(Pairs(plain), Pairs(decorator.CorrelatePointSets(refs, test)));
                if (level == PrefilterLevel.None)
                    continue;
                var stats = decorator.LastRunStatistics;
                Assert.Equal((40, 25), (stats.OriginalReferencePointCount, stats.OriginalTestPointCount));
                Assert.InRange(stats.FilteredReferencePointCount, 25, 40);
            }
        }

        [Fact]
        public void ChainCorrespondences_RecoverAPointOutsideTheFirstTriangle()
        {
            PointData P(int id, double x, double y) => new PointData(id, new Point2d(x, y));
            // The test set is the reference shifted by (100,100), with point 104 moved 0.5, so the angle votes of the second pair give 3->104 and 4->103: point 4 loses 103 to point 3, and its vertex slot gives it 104 back.
            var chain = new TriangleChain(new List<(PointPairing.Triangle, PointPairing.Triangle)>
            {
                (new PointPairing.Triangle(P(1, 0, 0), P(2, 10, 0), P(3, 3, 7), true), new PointPairing.Triangle(P(101, 100, 100), P(102, 110, 100), P(103, 103, 107), true)),
                (new PointPairing.Triangle(P(2, 10, 0), P(3, 3, 7), P(4, 16.9, 6.9), true), new PointPairing.Triangle(P(102, 110, 100), P(103, 103, 107), P(104, 116.9, 106.4), true)),
            });
            var (refs, tests) = TriangleChainUtility.ExtractPointCorrespondences(chain);
            Assert.Equal(new[] { "1-101", "2-102", "3-103", "4-104" }, refs.Select((r, i) => $"{r.Id}-{tests[i].Id}").OrderBy(x => x));
        }

        [Fact]
        public void Transformation_FromTwoSeedPairsLandsTestOnReference()
        {
            var refs = Reference();
            var test = Test(30, 500, -300);
            var t = TriangleChainUtility.ComputeTransformation(new List<PointData> { refs[Subset[0]], refs[Subset[1]] }, test.Take(2).ToList(), false);
            Assert.Equal(-30, t.Rotation * 180 / Math.PI, 9);
            var placed = TriangleChainUtility.ApplyTransformation(test, t);
            for (int i = 0; i < placed.Count; i++)
                Assert.True(placed[i].Coordinates.GetDistanceTo(refs[Subset[i]].Coordinates) < 1e-9);
        }
    }
}
