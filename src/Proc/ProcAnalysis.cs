/*
 * Fits a two-dimensional similarity transform (rotation, uniform scale and translation) that
 * carries test points onto reference points by least squares, working on coordinates centered on
 * each set's centroid. PerformAnalysis pairs points by Id where both sides are Included or Forced.
 * It estimates the transform from those pairs, applies it to every test point and writes the
 * resulting residuals back onto the caller's test points. It then summarizes residual statistics
 * over the paired points. CalculateFinalTransformation runs the same centroid, rotation, scale and
 * translation chain on two lists paired by position and always applies the fitted scale. The two
 * settings properties steer PerformAnalysis only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Proc_Data;

namespace Proc
{
    /// <summary>
    /// Holds no state between calls beyond its two settings, so one instance can be reused for
    /// several analyses.
    /// </summary>
    public class ProcAnalysis
    {
        /// <summary>
        /// When false, PerformAnalysis still computes and reports the fitted scale but transforms
        /// with 1.0.
        /// </summary>
        public bool IncludeScale { get; set; } = true;
        /// <summary>
        /// Only read here for logging and to copy CalculatedThreshold into the result; filtering
        /// itself happens elsewhere.
        /// </summary>
        public ResidualFilter.FilterOptions FilterOptions { get; set; } = new ResidualFilter.FilterOptions();

        public ProcrustesResult PerformAnalysis(List<PointData> referencePoints, List<PointData> testPoints)
        {
            var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            editor.WriteMessage("\n開始執行分析...");

            Log.Info("開始執行分析...", "Analysis");
            Log.Info($"使用濾波方法: {FilterOptions.FilterMethod}, 閾值: {FilterOptions.Threshold}, 最少點數: {FilterOptions.MinRequiredPoints}", "Analysis");
            Log.Info($"點集大小: 參考點 {referencePoints.Count}, 測試點 {testPoints.Count}", "Analysis");

            // These per-status counts feed only the log lines below; a point whose status is none
            // of the three is counted nowhere.
            var refIncludedCount = 0;
            var refRemovedCount = 0;
            var refForcedCount = 0;
            foreach (var p in referencePoints)
            {
                if (p.Status == PointStatus.Included) refIncludedCount++;
                else if (p.Status == PointStatus.Removed) refRemovedCount++;
                else if (p.Status == PointStatus.Forced) refForcedCount++;
            }
            var testIncludedCount = 0;
            var testRemovedCount = 0;
            var testForcedCount = 0;
            foreach (var p in testPoints)
            {
                if (p.Status == PointStatus.Included) testIncludedCount++;
                else if (p.Status == PointStatus.Removed) testRemovedCount++;
                else if (p.Status == PointStatus.Forced) testForcedCount++;
            }
            Log.Info($"參考點狀態: Included={refIncludedCount}, Removed={refRemovedCount}, Forced={refForcedCount}", "Analysis");
            Log.Info($"測試點狀態: Included={testIncludedCount}, Removed={testRemovedCount}, Forced={testForcedCount}", "Analysis");

            var commonPointsData = new List<(PointData RefPoint, PointData TestPoint)>();

            // A pair is kept only when both the reference point and a test point with the same Id
            // are Included or Forced; Removed points on either side never reach the fit.
            foreach (var refPoint in referencePoints)
            {
                if (refPoint.Status != PointStatus.Included && refPoint.Status != PointStatus.Forced)
                {
                    Log.Info($"參考點 {refPoint.Id} 不可用 (狀態: {refPoint.Status})", "Analysis");
                    continue;
                }

                // Linear search per reference point, so pairing costs references times tests; with
                // duplicate Ids the first usable test point wins.
                var corresponding = testPoints.FirstOrDefault(p =>
                    p.Id == refPoint.Id &&
                    (p.Status == PointStatus.Included || p.Status == PointStatus.Forced));

                if (corresponding != null)
                {
                    commonPointsData.Add((refPoint, corresponding));
                    Log.Info($"找到共同點: {refPoint.Id}", "Analysis");
                }
                else
                {
                    Log.Info($"參考點 {refPoint.Id} 沒有對應的測試點", "Analysis");
                }
            }

            Log.Info($"共同點配對: {commonPointsData.Count} 對", "Analysis");

            var refCoordsForTransform = commonPointsData.Select(m => m.RefPoint).ToList();
            var testCoordsForTransform = commonPointsData.Select(m => m.TestPoint).ToList();

            // Both lists are built from commonPointsData, so this rejects fewer than two pairs;
            // the caller then gets null and a message in the editor rather than a result.
            if (refCoordsForTransform.Count < 2 || testCoordsForTransform.Count < 2)
            {
                editor.WriteMessage("\n共同點數量不足，需要至少2對點");
                return null;
            }

            var result = new ProcrustesResult();

            var refCentroid = CalculateCentroid(refCoordsForTransform);
            var testCentroid = CalculateCentroid(testCoordsForTransform);

            Log.Info($"參考點質心: ({refCentroid.X:F6}, {refCentroid.Y:F6})", "Analysis");
            Log.Info($"測試點質心: ({testCentroid.X:F6}, {testCentroid.Y:F6})", "Analysis");

            var refCentered = GetCenteredPoints(refCoordsForTransform, refCentroid);
            var testCentered = GetCenteredPoints(testCoordsForTransform, testCentroid);

            var rotation = CalculateRotation(testCentered, refCentered);
            result.Rotation = rotation;

            var scale = CalculateScale(testCentered, refCentered, rotation);
            result.Scale = scale;

            // The raw scale is kept in Scale and the applied one in ScaleUsed, so both can be
            // shown even when scaling is switched off.
            var scaleUsed = IncludeScale ? scale : 1.0;
            result.ScaleUsed = scaleUsed;

            var translation = CalculateTranslation(refCentroid, testCentroid, scaleUsed, rotation);
            result.Translation = translation.Item1;
            result.TranslationUser = translation.Item2;

            result.TransformedPoints = new List<PointData>();
            // Every test point is transformed, Removed ones included, and its residual is measured
            // against the reference point with the same Id whatever that point's status. A test
            // point with no matching reference Id keeps whatever Residual the new
            // PointData(testPoint) holds.
            foreach (var testPoint in testPoints)
            {
                var transformed = new PointData(testPoint);
                var transformedCoord = TransformPoint(testPoint.Coordinates, scaleUsed, rotation, translation.Item1);
                transformed.Coordinates = transformedCoord;

                var corresponding = referencePoints.FirstOrDefault(p => p.Id == testPoint.Id);
                if (corresponding != null)
                {
                    var residual = CalculateDistance(transformedCoord, corresponding.Coordinates);
                    transformed.Residual = residual;
                }

                result.TransformedPoints.Add(transformed);
            }

            // Copies residuals back into the caller's testPoints list, so the input objects change
            // as a side effect of the analysis.
            foreach (var transformed in result.TransformedPoints)
            {
                var original = testPoints.FirstOrDefault(p => p.Id == transformed.Id);
                if (original != null)
                {
                    original.Residual = transformed.Residual;
                }
            }

            // Statistics cover only points that entered the fit, that is test points still
            // Included or Forced whose Id appears among the common pairs.
            var includedTransformedPoints = result.TransformedPoints
                .Where(p =>
                {
                    var original = testPoints.FirstOrDefault(op => op.Id == p.Id);
                    return original != null && (original.Status == PointStatus.Included || original.Status == PointStatus.Forced)
                        && commonPointsData.Any(m => m.RefPoint.Id == p.Id);
                }).ToList();

            if (includedTransformedPoints.Count > 0)
            {
                result.Mean = includedTransformedPoints.Average(p => p.Residual);
                result.MaxResidual = includedTransformedPoints.Max(p => p.Residual);

                // Dividing the summed squares by n below gives the population standard deviation,
                // not the sample one.
                var meanSquareError = includedTransformedPoints.Sum(p => Math.Pow(p.Residual - result.Mean, 2));

                result.StdDev = Math.Sqrt(meanSquareError / includedTransformedPoints.Count);
                result.IterationNumber = 0;

                // Removed Ids come from the test points' statuses only.
                result.RemovedPoints = testPoints.Where(p => p.Status == PointStatus.Removed).Select(p => p.Id).ToList();

                // Records the filter's calculated threshold, not the configured Threshold; both
                // are logged for comparison.
                result.FilterThreshold = FilterOptions.CalculatedThreshold;
                Log.Info($"記錄濾波閾值: {result.FilterThreshold:F6} (設置閾值: {FilterOptions.Threshold:F6}, 計算閾值: {FilterOptions.CalculatedThreshold:F6})", "Analysis");

                Log.Info($"記錄被移除的點數: {result.RemovedPoints.Count}", "Analysis");
            }
            else
            {
                result.Mean = 0;
                result.MaxResidual = 0;
                result.StdDev = 0;
                result.IterationNumber = 0;
                result.RemovedPoints = new List<int>();
            }

            return result;
        }

        /// <summary>
        /// Pairs originalPoints and currentPoints by list position, so both lists need the same
        /// order and length. The rotation and scale are fitted from current onto original, so the
        /// transform maps current coordinates toward the original ones.
        /// </summary>
        public ProcrustesResult CalculateFinalTransformation(List<PointData> originalPoints, List<PointData> currentPoints)
        {
            if (originalPoints.Count < 2 || currentPoints.Count < 2)
                return null;

            var result = new ProcrustesResult();

            Log.Info($"最終轉換計算：原始點數={originalPoints.Count}, 當前點數={currentPoints.Count}", "AnalysisDetail");

            foreach (var p in originalPoints.Take(3))
                Log.Info($"原始點[ID:{p.Id}]: ({p.Coordinates.X:F6}, {p.Coordinates.Y:F6})", "AnalysisDetail");

            foreach (var p in currentPoints.Take(3))
                Log.Info($"目標點[ID:{p.Id}]: ({p.Coordinates.X:F6}, {p.Coordinates.Y:F6})", "AnalysisDetail");

            var origCentroid = CalculateCentroid(originalPoints);
            var currCentroid = CalculateCentroid(currentPoints);

            Log.Info($"原始點質心: ({origCentroid.X:F6}, {origCentroid.Y:F6})", "AnalysisDetail");
            Log.Info($"目標點質心: ({currCentroid.X:F6}, {currCentroid.Y:F6})", "AnalysisDetail");

            var origCentered = GetCenteredPoints(originalPoints, origCentroid);
            var currCentered = GetCenteredPoints(currentPoints, currCentroid);

            Log.Info($"手動確認質心計算: 原始({origCentroid.X:F6}, {origCentroid.Y:F6})", "AnalysisDetail");
            Log.Info($"手動確認質心計算: 目標({currCentroid.X:F6}, {currCentroid.Y:F6})", "AnalysisDetail");

            var rotation = CalculateRotation(currCentered, origCentered);
            result.Rotation = rotation;

            var scale = CalculateScale(currCentered, origCentered, rotation);
            result.Scale = scale;
            result.ScaleUsed = scale;

            var translation = CalculateTranslation(origCentroid, currCentroid, scale, rotation);
            result.Translation = translation.Item1;
            result.TranslationUser = translation.Item2;

            Log.Info("計算得到的縮放: " + scale, "AnalysisDetail");
            Log.Info("計算得到的旋轉: " + rotation + " 弧度 (" + (rotation * 180 / Math.PI) + " 度)", "AnalysisDetail");
            Log.Info("計算得到的平移(用戶): (" + translation.Item2.X + ", " + translation.Item2.Y + ")", "AnalysisDetail");
            Log.Info("計算得到的平移(內部): (" + translation.Item1.X + ", " + translation.Item1.Y + ")", "AnalysisDetail");

            // Diagnostic only: applies the fitted transform to the first current point and logs
            // the outcome, which should land near the first original point when the fit is good.
            if (currentPoints.Count > 0)
            {
                var p = currentPoints[0];
                var transformed = TransformPoint(p.Coordinates, scale, rotation, translation.Item1);
                Log.Info($"轉換測試 - 原始點[{p.Id}]: ({p.Coordinates.X:F6}, {p.Coordinates.Y:F6}) 應用轉換後: ({transformed.X:F6}, {transformed.Y:F6})", "AnalysisDetail");
            }

            return result;
        }

        /// <summary>
        /// Plain arithmetic mean of the coordinates; an empty list gives 0/0, which is NaN, so both
        /// callers check for at least two points first.
        /// </summary>
        private Point2d CalculateCentroid(List<PointData> points)
        {
            var sumX = 0.0;
            var sumY = 0.0;

            foreach (var point in points)
            {
                sumX += point.Coordinates.X;
                sumY += point.Coordinates.Y;
            }

            return new Point2d(sumX / points.Count, sumY / points.Count);
        }

        /// <summary>
        /// Subtracting the centroid removes translation, so rotation and scale can be fitted
        /// independently of it.
        /// </summary>
        private List<Point2d> GetCenteredPoints(List<PointData> points, Point2d centroid)
        {
            var centered = new List<Point2d>();

            foreach (var point in points)
            {
                centered.Add(new Point2d(
                    point.Coordinates.X - centroid.X,
                    point.Coordinates.Y - centroid.Y
                ));
            }

            return centered;
        }

        /// <summary>
        /// The angle that minimizes the summed squared distance between the rotated source and the
        /// target is atan2 of the summed cross products over the summed dot products, in the range
        /// -π to π. Example: source (-0.5,0),(0.5,0) and target (0,-1),(0,1) give cross 0.5+0.5=1
        /// and dot 0, so atan2(1,0)=π/2.
        /// </summary>
        private double CalculateRotation(List<Point2d> source, List<Point2d> target)
        {
            var crossProduct = 0.0;
            var dotProduct = 0.0;

            for (var i = 0; i < source.Count; i++)
            {
                crossProduct += source[i].X * target[i].Y - source[i].Y * target[i].X;
                dotProduct += source[i].X * target[i].X + source[i].Y * target[i].Y;
            }

            return Math.Atan2(crossProduct, dotProduct);
        }

        /// <summary>
        /// Least-squares scale: the summed dot product of each rotated source point with its
        /// target, divided by the source's summed squared length. With the example above, rotation
        /// by π/2 turns the sources into (0,-0.5),(0,0.5), giving numerator 0.5+0.5=1 and
        /// denominator 0.25+0.25=0.5, so the scale is 2. If every source point sits on its
        /// centroid, the denominator is zero.
        /// </summary>
        private double CalculateScale(List<Point2d> source, List<Point2d> target, double rotation)
        {
            var numerator = 0.0;
            var denominator = 0.0;

            var cosTheta = Math.Cos(rotation);
            var sinTheta = Math.Sin(rotation);

            for (var i = 0; i < target.Count; i++)
            {
                var rotX = cosTheta * source[i].X - sinTheta * source[i].Y;
                var rotY = sinTheta * source[i].X + cosTheta * source[i].Y;

                numerator += rotX * target[i].X + rotY * target[i].Y;
                denominator += source[i].X * source[i].X + source[i].Y * source[i].Y;
            }

            return numerator / denominator;
        }

        /// <summary>
        /// The internal translation is chosen so that the scaled and rotated test centroid lands
        /// exactly on the reference centroid. Continuing the example, test centroid (0.5,0) rotates
        /// to (0,0.5), scales to (0,1), and the reference centroid (0,1) minus that gives (0,0).
        /// The user translation is only the raw centroid difference, here (-0.5,1), and matches the
        /// internal one only when rotation is 0 and scale is 1.
        /// </summary>
        private (Vector2d, Vector2d) CalculateTranslation(Point2d refPoint, Point2d testPoint, double scale, double rotation)
        {
            Vector2d internalTranslation;

            var cosTheta = Math.Cos(rotation);
            var sinTheta = Math.Sin(rotation);

            var tx = refPoint.X - scale * (cosTheta * testPoint.X - sinTheta * testPoint.Y);
            var ty = refPoint.Y - scale * (sinTheta * testPoint.X + cosTheta * testPoint.Y);

            internalTranslation = new Vector2d(tx, ty);

            var offsetX = refPoint.X - testPoint.X;
            var offsetY = refPoint.Y - testPoint.Y;
            var userTranslation = new Vector2d(offsetX, offsetY);

            return (internalTranslation, userTranslation);
        }

        /// <summary>
        /// Rotates about the origin, then scales, then adds the translation, the same order
        /// CalculateTranslation assumes when it solves for the offset.
        /// </summary>
        private Point2d TransformPoint(Point2d point, double scale, double rotation, Vector2d translation)
        {
            var cosTheta = Math.Cos(rotation);
            var sinTheta = Math.Sin(rotation);

            var xTransformed = scale * (cosTheta * point.X - sinTheta * point.Y) + translation.X;
            var yTransformed = scale * (sinTheta * point.X + cosTheta * point.Y) + translation.Y;

            return new Point2d(xTransformed, yTransformed);
        }

        /// <summary>
        /// Euclidean distance, used as each point's residual.
        /// </summary>
        private double CalculateDistance(Point2d p1, Point2d p2)
        {
            var dx = p2.X - p1.X;
            var dy = p2.Y - p1.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
