/*
 * Records how many reference and test points there were before and after a prefilter step, plus
 * the number of distance hash entries, potential matches and the time taken. Callers set each
 * value through its property. ReductionRatio works out from the four point counts what share of
 * pairwise comparisons is left, and ToString puts all the values into one summary line.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PointPairing.PointCorrelationModels
{
    public class PrefilterStatistics
    {
        /// <summary>
        /// Backing fields are hidden from debugger views, so only the public properties show there.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _originalReferencePointCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _originalTestPointCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _filteredReferencePointCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _filteredTestPointCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _distanceHashEntries;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _potentialMatchesFound;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _filteringTimeMs;

        public int OriginalReferencePointCount
        {
            [CompilerGenerated]
            get { return _originalReferencePointCount; }
            [CompilerGenerated]
            set { _originalReferencePointCount = value; }
        }

        public int OriginalTestPointCount
        {
            [CompilerGenerated]
            get { return _originalTestPointCount; }
            [CompilerGenerated]
            set { _originalTestPointCount = value; }
        }

        public int FilteredReferencePointCount
        {
            [CompilerGenerated]
            get { return _filteredReferencePointCount; }
            [CompilerGenerated]
            set { _filteredReferencePointCount = value; }
        }

        public int FilteredTestPointCount
        {
            [CompilerGenerated]
            get { return _filteredTestPointCount; }
            [CompilerGenerated]
            set { _filteredTestPointCount = value; }
        }

        public int DistanceHashEntries
        {
            [CompilerGenerated]
            get { return _distanceHashEntries; }
            [CompilerGenerated]
            set { _distanceHashEntries = value; }
        }

        public int PotentialMatchesFound
        {
            [CompilerGenerated]
            get { return _potentialMatchesFound; }
            [CompilerGenerated]
            set { _potentialMatchesFound = value; }
        }

        public double FilteringTimeMs
        {
            [CompilerGenerated]
            get { return _filteringTimeMs; }
            [CompilerGenerated]
            set { _filteringTimeMs = value; }
        }

        public double ReductionRatio
        {
            get
            {
                // The product is taken as long, so two large int counts cannot overflow. If either
                // original count is zero, or the product is negative, the ratio is 1.0, which
                // means no reduction and avoids dividing by zero.
                if ((long)OriginalReferencePointCount * OriginalTestPointCount <= 0) return 1.0;

                // Example: 1000 reference points × 2000 test points give 2,000,000 comparisons.
                // After filtering, 100 × 200 give 20,000, so the ratio is 0.01. A lower value
                // means more pairs were filtered out.
                long originalComparisons = (long)OriginalReferencePointCount * OriginalTestPointCount;
                long filteredComparisons = (long)FilteredReferencePointCount * FilteredTestPointCount;

                return (double)filteredComparisons / originalComparisons;
            }
        }

        public override string ToString()
        {
            // P2 shows the ratio as a percentage with two decimals, so 0.01 appears as about 1.00
            // %, and the exact form depends on culture. The "Reduction" figure is the share of
            // comparisons left, not the share removed.
            return $"Prefilter Statistics: {OriginalReferencePointCount}→{FilteredReferencePointCount} reference points, " +
        $"{OriginalTestPointCount}→{FilteredTestPointCount} test points, " +
        $"Reduction: {ReductionRatio:P2}, Time: {FilteringTimeMs:F2}ms";
        }
    }
}
