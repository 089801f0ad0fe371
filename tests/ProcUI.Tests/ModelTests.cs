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
        static readonly int[] Subset = { 0, 2, 3, 5, 6, 8, 9, 11 };

        static List<PointData> Reference() =>
            Enumerable.Range(0, 12).Select(i => new PointData(i + 1, new Point2d(Xy[i, 0], Xy[i, 1]))).ToList();

        static List<PointData> Test(double degrees, double dx, double dy)
        {
            double a = degrees * Math.PI / 180;
            return Subset.Select((k, i) => new PointData(101 + i, new Point2d(
                Xy[k, 0] * Math.Cos(a) - Xy[k, 1] * Math.Sin(a) + dx, Xy[k, 0] * Math.Sin(a) + Xy[k, 1] * Math.Cos(a) + dy))).ToList();
        }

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
        public void CorrespondenceModes_IndexIgnoresPositionDistanceBasedUsesIt()
        {
            var far = Test(30, 500, -300);
            AssertAllPaired(new RansacModel { CorrespondenceMode = CorrespondenceMode.Index }, far);
            Assert.Empty(new RansacModel { CorrespondenceMode = CorrespondenceMode.DistanceBased }.CorrelatePointSets(Reference(), far).ReferencePoints);
            AssertAllPaired(new RansacIcpModel { CorrespondenceMode = CorrespondenceMode.DistanceBased, RansacDistanceThreshold = 2 }, Test(1, 0.5, -0.3));
        }

        [Fact]
        public void Transformation_FromTwoSeedPairsLandsTestOnReference()
        {
            var refs = Reference();
            var test = Test(30, 500, -300);
            var t = TriangleChainUtility.ComputeTransformation(new List<PointData> { refs[0], refs[2] }, test.Take(2).ToList(), false);
            Assert.Equal(-30, t.Rotation * 180 / Math.PI, 9);
            var placed = TriangleChainUtility.ApplyTransformation(test, t);
            for (int i = 0; i < placed.Count; i++)
                Assert.True(placed[i].Coordinates.GetDistanceTo(refs[Subset[i]].Coordinates) < 1e-9);
        }
    }
}
