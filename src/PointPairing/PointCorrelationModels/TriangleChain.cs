using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// Represents a chain of triangles that should have correlated transformations
    /// </summary>
    public class TriangleChain
    {
        /// <summary>
        /// The matched triangle pairs in this chain
        /// </summary>
        public List<(Triangle SourceTri, Triangle TargetTri)> Triangles { get; }

        /// <summary>
        /// Number of triangles in the chain
        /// </summary>
        public int Length => Triangles.Count;

        /// <summary>
        /// Overall quality score for this chain (0-1)
        /// </summary>
        public double QualityScore { get; private set; }

        /// <summary>
        /// Coherence of point mappings across the chain (0-1)
        /// </summary>
        public double MappingCoherence { get; private set; }

        /// <summary>
        /// How consistent the topological relationships are across the chain (0-1)
        /// </summary>
        public double TopologicalConsistency { get; private set; }

        /// <summary>
        /// How consistent the shape deformations are across the chain (0-1)
        /// </summary>
        public double ShapeConsistency { get; private set; }

        /// <summary>
        /// Initializes a new instance of <see cref="TriangleChain"/>.
        /// </summary>
        /// <param name="trianglePairs">The list of matched triangle pairs. This list is copied to prevent external modification.</param>
        public TriangleChain(List<(Triangle SourceTri, Triangle TargetTri)> trianglePairs)
        {
            // Copy the list to ensure the triangle chain's triangles aren't modified externally
            Triangles = new List<(Triangle, Triangle)>(trianglePairs);
            // All four metrics and the quality score are computed once here and are not recomputed
            // afterwards. The score is a weighted sum (0.3 shape, 0.3 mapping, 0.1 topology, 0.3
            // cohesion), boosted by 0.5% per pair beyond 10 and capped at 1.0. For example, 30
            // pairs scoring 0.95 become 0.95 * 1.1 = 1.045, which is capped to 1.0.
            CalculateQualityMetrics();
        }

        /// <summary>
        /// Calculate various quality metrics for this triangle chain
        /// </summary>
        private void CalculateQualityMetrics()
        {
            // Calculate shape consistency (how well the transformations match across the chain)
            ShapeConsistency = Triangles.Average(pair => pair.TargetTri.MatchQuality);

            // Calculate how consistently points are mapped across the chain
            MappingCoherence = CalculateMappingCoherence();

            // Calculate topological consistency (how consistent the connectivity relationships are)
            TopologicalConsistency = CalculateTopologicalConsistency();

            // Calculate shape coherence from sequence (how smoothly shapes vary across the chain)
            double shapeCohesion = CalculateSequenceShapeCohesion();

            // Combine metrics with appropriate weights to prioritize shape coherence
            // This heavily favors chains with smooth shape progressions
            QualityScore = (ShapeConsistency * 0.3) +
                          (MappingCoherence * 0.3) +
                          (TopologicalConsistency * 0.1) +
                          (shapeCohesion * 0.3);

            // Adjust for chain length - longer chains get a boost
            // The longer the chain, the more reliable the pattern is
            if (Triangles.Count > 10)
                QualityScore *= (1.0 + ((Triangles.Count - 10) * 0.005));

            // Cap at 1.0
            QualityScore = Math.Min(1.0, QualityScore);
        }

        /// <summary>
        /// Calculates the shape transition smoothness across the triangle sequence
        /// </summary>
        /// <returns>A value between 0-1 indicating shape transition smoothness</returns>
        private double CalculateSequenceShapeCohesion()
        {
            // With fewer than three pairs there is no window to compare, so the neutral 1.0 keeps
            // short chains from being penalised by this metric.
            if (Triangles.Count < 3)
                return 1.0; // Not enough triangles to detect progression

            // Track shape transitions between consecutive triangles
            double totalShapeSimilarity = 0;
            int shapePairCount = 0;

            // Compare each triangle to the next two
            for (int i = 0; i < Triangles.Count - 2; i++)
            {
                // Get triangles from the chain
                var (source1, target1) = Triangles[i];
                // This is a sliding window of three consecutive pairs, so a chain of n pairs gives
                // n - 2 windows.
                var (source2, target2) = Triangles[i + 1];
                var (source3, target3) = Triangles[i + 2];

                // Calculate centroids
                var centroid1 = GetCentroid(source1);
                var centroid2 = GetCentroid(source2);
                var centroid3 = GetCentroid(source3);
                var centroidT1 = GetCentroid(target1);
                var centroidT2 = GetCentroid(target2);
                var centroidT3 = GetCentroid(target3);

                // Calculate distances between triangles in source
                double sourceDist12 = centroid1.GetDistanceTo(centroid2);
                double sourceDist23 = centroid2.GetDistanceTo(centroid3);
                double sourceDist13 = centroid1.GetDistanceTo(centroid3);

                // Calculate distances in target
                double targetDist12 = centroidT1.GetDistanceTo(centroidT2);
                double targetDist23 = centroidT2.GetDistanceTo(centroidT3);
                double targetDist13 = centroidT1.GetDistanceTo(centroidT3);

                // For shape-preserving transitions, the relative distances should change consistently
                // Calculate how the shape transition preserves the relationships
                double maxDist = Math.Max(Math.Max(sourceDist12, sourceDist23), sourceDist13);

                // Normalize distances for comparison
                double d12ratio = Math.Abs(sourceDist12 - targetDist12) / maxDist;
                // Each distance change is divided by the largest source distance in the window,
                // which makes the result independent of drawing scale. For example, a source
                // distance of 10 against a target of 12, with a largest distance of 20, gives 0.1.
                double d23ratio = Math.Abs(sourceDist23 - targetDist23) / maxDist;
                double d13ratio = Math.Abs(sourceDist13 - targetDist13) / maxDist;

                // Shape similarity is how consistent the distortion is across the three triangles
                double shapeSimilarity = 1.0 - ((d12ratio + d23ratio + d13ratio) / 3.0);

                // A window's similarity is not clamped. It drops below 0 when the target spacing
                // differs from the source by more than the largest source distance on average, so
                // the average can fall outside 0-1.
                totalShapeSimilarity += shapeSimilarity;
                shapePairCount++;
            }

            // Return average shape similarity (higher means more consistent transitions)
            return shapePairCount > 0 ? totalShapeSimilarity / shapePairCount : 1.0;
        }

        /// <summary>
        /// Calculates the centroid of a triangle
        /// </summary>
        private Point2d GetCentroid(Triangle tri)
        {
            // Only X and Y are used, so point elevation has no effect on spacing.
            double avgX = (tri.Point1.Coordinates.X + tri.Point2.Coordinates.X + tri.Point3.Coordinates.X) / 3.0;
            double avgY = (tri.Point1.Coordinates.Y + tri.Point2.Coordinates.Y + tri.Point3.Coordinates.Y) / 3.0;
            return new Point2d(avgX, avgY);
        }

        /// <summary>
        /// Calculates the consistency of point mappings across the triangle chain
        /// </summary>
        /// <returns>A value between 0-1 indicating mapping consistency</returns>
        private double CalculateMappingCoherence()
        {
            // Track how often each point pair mapping appears
            Dictionary<(int, int), int> mappingFrequency = new Dictionary<(int, int), int>();

            // For each matched triangle pair, track which points are consistently matched
            foreach (var pair in Triangles)
            {
                var (sourceTri, targetTri) = pair;

                // Map points between the triangles using angle-based correspondence
                var pointMap = TriangleChainUtility.MapPointsByAngle(sourceTri, targetTri);

                // Track the frequency of each mapping
                foreach (var mapping in pointMap)
                {
                    // Each entry pairs a source point index with a target point index. The same
                    // source point mapped to two different targets therefore counts as two
                    // separate keys.
                    IncrementMappingFrequency(mappingFrequency, mapping.Key, mapping.Value);
                }
            }

            // Calculate mapping consistency
            int totalMappings = mappingFrequency.Count;
            // A mapping counts as consistent only when at least two triangle pairs agree on it. A
            // chain with a single pair therefore scores 0, because every mapping appears once. For
            // example, 5 distinct mappings of which 2 repeat give 0.4.
            int consistentMappings = mappingFrequency.Count(kv => kv.Value > 1);

            return (double)consistentMappings / totalMappings;
        }

        /// <summary>
        /// Calculates the topological consistency across the chain
        /// </summary>
        /// <returns>A value between 0-1 indicating topological consistency</returns>
        private double CalculateTopologicalConsistency()
        {
            // For a proper chain, adjacent triangles should share features
            // Check how many triangles have consistent adjacency relationships

            // A simple approximation based on triangle uniqueness
            var sourceTriangles = new HashSet<Triangle>(Triangles.Select(p => p.SourceTri));
            var targetTriangles = new HashSet<Triangle>(Triangles.Select(p => p.TargetTri));

            // Calculate the percentage of unique triangles in the chain
            // A chain should ideally use unique triangles in sequence
            double uniqueSourceRatio = (double)sourceTriangles.Count / Triangles.Count;
            // Reusing a triangle lowers its side's ratio. For example, 4 pairs built from 3
            // distinct source triangles give 0.75 on the source side. Because the set can never be
            // larger than the list, each ratio stays at or below 1.
            double uniqueTargetRatio = (double)targetTriangles.Count / Triangles.Count;

            // Average ratio - higher means more unique triangles (better for a chain)
            return Math.Min(1.0, (uniqueSourceRatio + uniqueTargetRatio) / 2.0);
        }

        /// <summary>
        /// Helper method to increment the frequency of a point mapping
        /// </summary>
        private void IncrementMappingFrequency(Dictionary<(int, int), int> mappingFrequency, int sourceIndex, int targetIndex)
        {
            var key = (sourceIndex, targetIndex);
            // Keys are index tuples, so the count reflects how many pairs in the chain produce
            // this exact source-to-target assignment.
            if (mappingFrequency.ContainsKey(key))
                mappingFrequency[key]++;
            else
                mappingFrequency[key] = 1;
        }
    }
}
