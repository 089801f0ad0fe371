/*
 * Scores a chain of (reference triangle, matched triangle) pairs for how believable the pairing
 * is. EvaluateChainQuality builds a ChainQuality, fills it from three independent metrics, and
 * blends them into one length-weighted score. The three metrics are vertex-mapping agreement,
 * preservation of edge adjacency, and the spread of a per-triangle shape value. The metrics share
 * no state and each reads only the chain list, so their call order does not matter. The file also
 * holds a progress event payload and option enums.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Controls.Primitives;

namespace PointPairing.PointCorrelationModels
{
    public static class CorrelationUtilities
    {
        // Add progress reporting support
        public class ProgressEventArgs : EventArgs
        {
            public string Message { get; private set; }
            public int ProgressPercentage { get; private set; }

            public ProgressEventArgs(string message, int progressPercentage)
            {
                Message = message;
                ProgressPercentage = progressPercentage;
            }
        }

        // Enum for correspondence mode selection
        public enum CorrespondenceMode
        {
            DistanceBased,
            PatternBased,
            Index
        }

        public enum PointNumberingOption
        {
            AutoRenumber,
            PreserveReferenceIds,
            CustomStartNumber
        }

        public class ChainQuality
        {
            public List<(Triangle tri, Triangle match)> Chain { get; }
            public double MappingCoherence { get; set; }        // How consistently points map between triangles
            public double TopologicalConsistency { get; set; }  // How well the neighborhood relationships are preserved
            public double ShapeConsistency { get; set; }        // How similar corresponding triangle shapes are
            public double QualityScore { get; set; }            // Combined quality metric
            public int Length => Chain.Count;

            public ChainQuality( List<(Triangle, Triangle)> chain)
            {
                Chain = chain;
                // These defaults make an unevaluated chain look fully consistent, while
                // QualityScore stays 0 until EvaluateChainQuality overwrites it.
                MappingCoherence = 1.0;
                TopologicalConsistency = 1.0;
                ShapeConsistency = 1.0;
                QualityScore = 0.0;
            }

            public override string ToString()
            {
                return $"Chain(Length={Length}, Score={QualityScore:F2}, " +
                       $"Coherence={MappingCoherence:F2}, " +
                       $"Topology={TopologicalConsistency:F2}, " +
                       $"Shape={ShapeConsistency:F2})";
            }
        }

        public static class ChainQualityCalculator
        {
            public static ChainQuality EvaluateChainQuality(
                List<(Triangle tri, Triangle match)> chain
            )
            {
                var quality = new ChainQuality(chain);

                quality.MappingCoherence = CalculateMappingCoherence(chain);
                quality.TopologicalConsistency = CalculateTopologicalConsistency(chain);
                quality.ShapeConsistency = CalculateShapeConsistency(chain, t => t.APRatio);

                // The weights sum to 1, so the bracket lies in [0,1], and ln(n+1) favors longer
                // chains. A perfect one-pair chain scores about 0.69, while a perfect three-pair
                // chain scores about 1.39. An empty chain scores 0 because ln(1) is 0.
                quality.QualityScore = (
                    quality.MappingCoherence * 0.5 +
                    quality.TopologicalConsistency * 0.3 +
                    quality.ShapeConsistency * 0.2
                ) * Math.Log(chain.Count + 1);

                return quality;
            }

            public static double CalculateMappingCoherence(List<(Triangle, Triangle)> chain)
            {
                // Keys are (reference point id, matched point id), counted by vertex position
                // (Point1 to Point1, and so on), so a point's partner is decided by slot order.
                var mappingCounts = new Dictionary<(int, int), int>();

                foreach (var (t1, t2) in chain)
                {
                    AddMapping(mappingCounts, t1.Point1.Id, t2.Point1.Id);
                    AddMapping(mappingCounts, t1.Point2.Id, t2.Point2.Id);
                    AddMapping(mappingCounts, t1.Point3.Id, t2.Point3.Id);
                }

                double totalCoherence = 0;
                int pointCount = 0;

                // For each distinct reference id, this takes the share of its pairings that go to
                // its most frequent partner. For example, point 5 mapped to 9 twice and to 11 once
                // contributes 2/3. The result is the mean over reference points, and an empty
                // chain gives 0.
                foreach (var refId in mappingCounts.Keys.Select(k => k.Item1).Distinct())
                {
                    // The whole dictionary is rescanned for every reference id, so the cost grows
                    // with the square of the number of distinct mappings.
                    var mappings = mappingCounts.Where(kv => kv.Key.Item1 == refId);
                    int totalOccurrences = mappings.Sum(kv => kv.Value);
                    int maxAgreement = mappings.Max(kv => kv.Value);
                    totalCoherence += (double)maxAgreement / totalOccurrences;
                    pointCount++;
                }

                return pointCount > 0 ? totalCoherence / pointCount : 0;
            }

            /// <summary>
            /// Counts one more occurrence of the pair (a, b), starting a new entry at 1.
            /// </summary>
            private static void AddMapping(Dictionary<(int, int), int> mappingCounts, int a, int b)
            {
                var key = (a, b);
                if (mappingCounts.ContainsKey(key))
                    mappingCounts[key]++;
                else
                    mappingCounts[key] = 1;
            }

            public static double CalculateTopologicalConsistency(List<(Triangle, Triangle)> chain)
            {
                // With fewer than two pairs there is nothing to compare, so the chain counts as
                // fully consistent.
                if (chain.Count < 2) return 1.0;

                int consistentRelationships = 0;
                int totalRelationships = 0;

                for (int i = 0; i < chain.Count; i++)
                {
                    (Triangle t1, Triangle t2) = chain[i];
                    for (int j = i + 1; j < chain.Count; j++)
                    {
                        (Triangle t3, Triangle t4) = chain[j];
                        // Only adjacency on the reference side creates a relationship. Matched
                        // triangles that share an edge while their references do not are ignored.
                        // If no reference triangles are adjacent, the result is 1.0.
                        if (t1.SharesEdgeWith(t3))
                        {
                            totalRelationships++;
                            if (t2.SharesEdgeWith(t4)) consistentRelationships++;
                        }
                    }
                }

                return totalRelationships > 0 ? (double)consistentRelationships / totalRelationships : 1.0;
            }

            public static double CalculateShapeConsistency(List<(Triangle, Triangle)> chain, Func<Triangle, double> metricFunc)
            {
                // Each pair gives the absolute difference of the metric. The score then penalizes
                // the spread of those differences, not their size, so a constant offset gives a
                // standard deviation of 0 and a score of 1.
                var metricDifferences = chain.Select(pair => Math.Abs(metricFunc(pair.Item1) - metricFunc(pair.Item2))).ToList();
                if (metricDifferences.Count == 0) return 1.0;

                double mean = metricDifferences.Average();
                // This is the population variance, dividing by the count rather than count minus
                // one.
                double variance = metricDifferences.Sum(d => Math.Pow(d - mean, 2)) / metricDifferences.Count;
                double stdDev = Math.Sqrt(variance);

                // A standard deviation of 0.1 gives about 0.37, and 0.3 gives about 0.05, so the
                // score falls quickly toward 0.
                return Math.Exp(-10.0 * stdDev);
            }
        }
    }
}
