using System;
using System.Collections.Generic;
using System.Linq;
using Proc_Data;

namespace PointPairing
{
    public class LineHashBin : GeometricHashBin<PointLine, int>
    {
        /// <summary>
        /// The cast truncates toward zero. For example, length 0.037 with BinSize 0.01 gives key 3.
        /// </summary>
        protected override int CalculateBinKey(PointLine line)
        {
            // Simple bin key based on length
            return (int)(line.Length / BinSize);
        }

        /// <summary>
        /// Two lengths that differ by less than BinSize always land in the same or neighbouring
        /// keys. A tolerance larger than BinSize can therefore reach lines in bins that are never
        /// searched.
        /// </summary>
        public override List<int> GetAdjacentBinKeys(int binKey)
        {
            // Return adjacent bin keys - 1 and + 1
            return new List<int> { binKey - 1, binKey + 1 };
        }

        public int GetBinKey(PointLine line)
        {
            return CalculateBinKey(line);
        }

        public List<PointLine> FindSimilarLengthLines(List<PointLine> allLines, PointLine targetLine, double tolerance)
        {
            // The full set is re-binned on every call, so the cost grows with allLines for each
            // target.
            var binnedLines = BinItems(allLines);
            var targetBinKey = CalculateBinKey(targetLine);

            // Create a list of bin keys to check (target bin and possibly adjacent bins)
            var binKeysToCheck = new List<int> { targetBinKey };
            // Without the neighbours, lines just across a bin edge are skipped even when their
            // lengths differ by less than the tolerance.
            if (CheckAdjacentBins)
            {
                binKeysToCheck.AddRange(GetAdjacentBinKeys(targetBinKey));
            }

            var matchingLines = new List<PointLine>();

            // Process each bin
            foreach (var binKey in binKeysToCheck)
            {
                if (!binnedLines.ContainsKey(binKey))
                    continue;

                // Check lines in this bin
                foreach (var line in binnedLines[binKey])
                {
                    // Skip the target line itself
                    if (line.Equals(targetLine))
                        continue;

                    // Check if lengths are similar within tolerance
                    var lengthDifference = Math.Abs(line.Length - targetLine.Length);
                    if (lengthDifference <= tolerance)
                    {
                        matchingLines.Add(line);
                    }
                }
            }

            return matchingLines;
        }

        /// <summary>
        /// Every reference hash gets an entry, even an empty one. Reference lines that share a hash
        /// replace each other's list, so the last one wins.
        /// </summary>
        public Dictionary<string, List<string>> FindPotentialMatches(List<PointLine> referenceLines, List<PointLine> testLines, double tolerance)
        {
            var matches = new Dictionary<string, List<string>>();
            var binnedTestLines = BinItems(testLines);
            
            foreach (var refLine in referenceLines)
            {
                var refHash = refLine.Hash;
                matches[refHash] = new List<string>();
                
                // Find the bin for this reference line
                var refBinKey = CalculateBinKey(refLine);
                
                // Create a list of bin keys to check (this bin and possibly adjacent bins)
                var binKeysToCheck = new List<int> { refBinKey };
                if (CheckAdjacentBins)
                {
                    binKeysToCheck.AddRange(GetAdjacentBinKeys(refBinKey));
                }
                
                // Check each bin
                foreach (var binKey in binKeysToCheck)
                {
                    // Skip if this bin doesn't exist in the test data
                    if (!binnedTestLines.ContainsKey(binKey))
                        continue;
                        
                    // Check all test lines in this bin
                    foreach (var testLine in binnedTestLines[binKey])
                    {
                        // Check if lengths are similar within tolerance
                        var lengthDifference = Math.Abs(refLine.Length - testLine.Length);
                        // The bins only narrow the search. The tolerance test decides the match.
                        if (lengthDifference <= tolerance)
                        {
                            matches[refHash].Add(testLine.Hash);
                        }
                    }
                }
            }
            
            return matches;
        }
        
        /// <summary>
        /// Every unordered pair is tried once. For example, 5 points give 10 lines, fewer if hashes
        /// repeat. Fewer than two points give an empty list.
        /// </summary>
        public List<PointLine> GenerateLinesFromPoints(List<PointData> points)
        {
            var lines = new List<PointLine>();
            var uniqueLines = new HashSet<string>();

            // For each pair of points
            for (int i = 0; i < points.Count - 1; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    var line = new PointLine(points[i], points[j]);
                    
                    // Use the line hash to avoid duplicates
                    var normalizedHash = line.Hash;
                    
                    // Only the first line with a given hash is kept.
                    if (!uniqueLines.Contains(normalizedHash))
                    {
                        lines.Add(line);
                        uniqueLines.Add(normalizedHash);
                    }
                }
            }
            
            return lines;
        }
        
        public double DetermineBestBinSize(List<PointLine> lines)
        {
            // Base the bin size on average length
            if (lines.Count == 0)
                return 0.01; // Default
                
            // Example: an average of 0.4 gives 0.02, an average of 10 is capped at 0.05, and an
            // average of 0.01 is raised to 0.001.
            var averageLength = lines.Average(l => l.Length);
            
            // Use a percentage of the average length, clamped to a fixed range
            return Math.Min(0.05, Math.Max(0.001, averageLength * 0.05));
        }
    }
}
