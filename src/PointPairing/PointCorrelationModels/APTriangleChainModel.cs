/*
 * Pairs points of a reference set with points of a test set by building triangles in each set,
 * matching triangles by their APRatio property, and turning the matches into index-aligned lists,
 * where element i of the first list is paired with element i of the second. CorrelatePointSets
 * drives every stage. It generates and matches triangles through TriangleChainUtility, then takes
 * either the best consistent triangle chain or a vote count over matched vertices. If fewer than
 * three pairs result, it falls back to pairing nearest free points. It can then add pairs with a
 * K-d tree search after aligning the test set to the current pairs, and finally checks and repairs
 * duplicates. Progress text flows through ReportProgress, which writes a debug entry and raises
 * ProgressChanged. The public properties are read during each call, so they must be set before
 * CorrelatePointSets runs, and any exception inside it ends the run with two empty lists.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Proc_Data;
using static Proc_Data.Common;

namespace PointPairing.PointCorrelationModels
{
    // A/P Ratio –∞–ª–≥–æ—Ä–∏—Ç–º —Ç—Ä–∏–∞–Ω–≥—É–ª—è—Ü–∏–∏ –¥–ª—è –ø–æ–∏—Å–∫–∞ –ø–∞—Ç—Ç–µ—Ä–Ω–æ–≤ –º–µ–∂–¥—É –¥–≤—É–º—è –æ—Ç—Å–∫–∞–Ω–∏—Ä–æ–≤–∞–Ω–Ω—ã–º–∏ —Ç–æ—á–∫–∞–º–∏
    public class APTriangleChainModel : IPointCorrelationModel
    {
        public string Name => "–°–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ –æ—Ç—Å–∫–∞–Ω–∏—Ä–æ–≤–∞–Ω–Ω—ã—Ö —Ç–æ—á–µ–∫ —Å—Ä–µ–¥—Å—Ç–≤–∞–º–∏ —Ç—Ä–∏–∞–Ω–≥—É–ª—è—Ü–∏–∏";
        public string Description => "–°–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ –æ—Ç—Å–∫–∞–Ω–∏—Ä–æ–≤–∞–Ω–Ω—ã—Ö —Ç–æ—á–µ–∫ –ø—Ä–æ–∏–∑–≤–æ–¥–∏—Ç—Å—è –ø–æ —Ü–µ–ø–æ—á–∫–∞–º —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ —Å —Å–æ–≤–ø–∞–¥–∞—é—â–∏–º–∏ –æ—Ç–Ω–æ—à–µ–Ω–∏—è–º–∏ —Å—Ç–æ—Ä–æ–Ω.";

        // –°–æ–±—ã—Ç–∏–µ –¥–ª—è –æ—Ç—Å–ª–µ–∂–∏–≤–∞–Ω–∏—è –ø—Ä–æ–≥—Ä–µ—Å—Å–∞
        public event EventHandler<CorrelationUtilities.ProgressEventArgs> ProgressChanged;

        // –ü–∞—Ä–∞–º–µ—Ç—Ä—ã –¥–ª—è –ø–æ–¥–¥–µ—Ä–∂–∫–∏ —Ç–∏–ø–∞ –Ω—É–º–µ—Ä–∞—Ü–∏–∏ —Ç–æ—á–µ–∫
        public CorrelationUtilities.PointNumberingOption NumberingOption { get; set; }

        public int AutoNumberingStartValue { get; set; } = 1000;

        /// <summary>
        /// Passed unchanged to TriangleChainUtility.MatchTriangles as the allowed difference for
        /// the APRatio comparison, so the meaning of 0.1 is decided there and not in this class.
        /// </summary>
        public double APRatioTolerance { get; set; } = 0.1; // –î–æ–ø—É—Å—Ç–∏–º–æ–µ —Ä–∞—Å—Ö–æ–∂–¥–µ–Ω–∏–µ —Ç—Ä–µ—É–≥–æ–ª—å–Ω—ã—Ö –æ—Ç–Ω–æ—à–µ–Ω–∏–π (10%)

        /// <summary>
        /// Forwarded to FindConsistentTriangleChains; only the chains it returns compete for best
        /// chain, so raising this value can leave no chains and send the run to the fallback
        /// pairing further down.
        /// </summary>
        public int MinChainLength { get; set; } = 5; // –ú–∏–Ω–∏–º–∞–ª—å–Ω–∞—è –¥–ª–∏–Ω–∞ —Ü–µ–ø–æ—á–∫–∏ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤

        /// <summary>
        /// Forwarded to every ComputeTransformation call in this class. When it is false,
        /// CorrelatePointSets also runs ApplyInverseTransformation on the final test list after the
        /// K-d tree step.
        /// </summary>
        public bool ApplyScale { get; set; } = false; // –ö–æ–Ω—Ç—Ä–æ–ª–∏—Ä—É–µ—Ç, –Ω—É–∂–Ω–æ –ª–∏ –ø—Ä–∏–º–µ–Ω—è—Ç—å –º–∞—Å—à—Ç–∞–±–∏—Ä–æ–≤–∞–Ω–∏–µ –ø—Ä–∏ —Ä–∞—Å—á–µ—Ç–µ —Ç—Ä–∞–Ω—Å–ø–æ—Ä–º–∞—Ü–∏–∏

        /// <summary>
        /// Search radius for the K-d tree pass when KDTreeUseAdaptiveRadius is false. A pair is
        /// accepted only if its distance is strictly below the radius, so with 0.1 a distance of
        /// 0.099 passes and 0.1 does not.
        /// </summary>
        public double DistanceThreshold { get; set; } = 0.1; // –ü–æ—Ä–æ–≥ —Ä–∞—Å—Å—Ç–æ—è–Ω–∏—è –¥–ª—è –ø–æ–∏—Å–∫–∞ —Å–æ–≤–ø–∞–¥–∞—é—â–∏—Ö —Ç–æ—á–µ–∫

        /// <summary>
        /// Gates the transform and K-d tree step in CorrelatePointSets; that step also needs at
        /// least one pair to exist before it, since the transformation is fitted to those pairs.
        /// </summary>
        public bool UseKDTree { get; set; } = true; // –ò—Å–ø–æ–ª—å–∑–æ–≤–∞—Ç—å K-d tree –¥–ª—è —É–ª—É—á—à–µ–Ω–∏—è —Ä–µ–∑—É–ª—å—Ç–∞—Ç–æ–≤

        /// <summary>
        /// True takes the best-chain path through FindConsistentTriangleChains; false takes the
        /// vote-count path through PerformTriangleBasedPointMatching, which uses
        /// MinMappingOccurrences, RelativeFrequencyThreshold and MaxTestPerRef instead of
        /// MinChainLength.
        /// </summary>
        public bool UseTriangleChains { get; set; } = true;

        // –ú–∏–Ω–∏–º–∞–ª—å–Ω–æ–µ –∫–æ–ª–∏—á–µ—Å—Ç–≤–æ –ø–æ–¥—Ç–≤–µ—Ä–∂–¥–µ–Ω–∏–π –¥–ª—è —Å–∏—Å—Ç–µ–º—ã –≥–æ–ª–æ—Å–æ–≤
        public int MinMappingOccurrences { get; set; } = 10;

        // –ú–∏–Ω–∏–º–∞–ª—å–Ω–∞—è –æ—Ç–Ω–æ—Å–∏—Ç–µ–ª—å–Ω–∞—è —á–∞—Å—Ç–æ—Ç–∞ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è
        public double RelativeFrequencyThreshold { get; set; } = 0.4; // –ó–Ω–∞—á–µ–Ω–∏–µ –æ—Ç 0 –¥–æ 1

        // –ü–æ—Ä–æ–≥ –¥–ª—è —Å—Ä–∞–≤–Ω–µ–Ω–∏—è —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ –ø–æ —É–≥–ª–∞–º (–¥–æ–ø—É—Å—Ç–∏–º–∞—è –ø–æ–≥—Ä–µ—à–Ω–æ—Å—Ç—å –≤ –≥—Ä–∞–¥—É—Å–∞—Ö)
        public double AngleSimilarityThreshold { get; set; } = 0.1; // –£–≤–µ–ª–∏—á–∏–≤–∞–µ–º –¥–æ–ø—É—Å—Ç–∏–º—É—é –ø–æ–≥—Ä–µ—à–Ω–æ—Å—Ç—å –¥–ª—è –∏—Å–∫–∞–∂—ë–Ω–Ω—ã—Ö –¥–∞–Ω–Ω—ã—Ö

        // –†–∞–∑–º–µ—Ä –±–∏–Ω–∞ –¥–ª—è —Ö–µ—à–∏—Ä–æ–≤–∞–Ω–∏—è —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ (–±—É–¥–µ—Ç –∞–≤—Ç–æ–º–∞—Ç–∏—á–µ—Å–∫–∏ —Ä–∞—Å—Å—á–∏—Ç–∞–Ω, –µ—Å–ª–∏ –Ω–µ –∑–∞–¥–∞–Ω)
        public double TriangleBinSize { get; set; } = 0;

        // –í–∫–ª—é—á–∏—Ç—å –ø—Ä–æ–≤–µ—Ä–∫—É –Ω–∞ —Å–æ—Å–µ–¥–Ω–∏—Ö –±–∏–Ω–Ω–æ–≤ –ø—Ä–∏ –ø–æ–∏—Å–∫–µ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤
        public bool CheckAdjacentBins { get; set; } = true;

        /// <summary>
        /// The stop check in PerformKdTreeMatching compares against referencePoints.Count times
        /// this value; 1 lets the K-d search pair up to every reference point.
        /// </summary>
        public double KDTreeOverlapRatio { get; set; } = 1.0;

        /// <summary>
        /// Zero or less means no limit. Above zero, when there are more transformed test points
        /// than this, PerformKdTreeMatching keeps only those closest to (0, 0). For example, 500
        /// points with a limit of 200 leave the 200 nearest the origin, processed in that order.
        /// </summary>
        public int KDTreeMaxPointsToConsider { get; set; }

        /// <summary>
        /// When true, PerformKdTreeMatching replaces DistanceThreshold with the mean spacing of the
        /// first reference points times KDTreeAdaptiveRadiusFactor. That radius is computed once
        /// per call.
        /// </summary>
        public bool KDTreeUseAdaptiveRadius { get; set; }

        /// <summary>
        /// Multiplier applied to the adaptive radius: a mean spacing of 2.0 with a factor of 0.25
        /// gives a search radius of 0.5. Read only when KDTreeUseAdaptiveRadius is true.
        /// </summary>
        public double KDTreeAdaptiveRadiusFactor { get; set; }

        /// <summary>
        /// Copied onto the MappingVoteAccumulator built in PerformTriangleBasedPointMatching and
        /// printed in its log line; the filtering it controls happens inside the accumulator.
        /// </summary>
        public int MaxTestPerRef { get; set; }

        // –°–æ–ø–æ—Å—Ç–∞–≤–ª—è–µ—Ç –¥–≤–∞ –Ω–∞–±–æ—Ä–∞ —Ç–æ—á–µ–∫ –∏ –≤–æ–∑–≤—Ä–∞—â–∞–µ—Ç –∫–æ—Ä—Ä–µ—Å–ø–æ–Ω–¥–µ–Ω—Ü–∏—é
        public (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(List<PointData> referencePoints, List<PointData> testPoints)
        {
            // result starts as two empty lists and each branch below overwrites it. When any pair
            // survives, the value returned is the output of ValidateAndFixPointMappings at the end
            // of the try block.
            var result = (new List<PointData>(), new List<PointData>());

            // –ü–æ–ø—ã—Ç–∫–∞ –Ω–∞—á–∞—Ç—å —Å–µ–∫—Ü–∏—é (–ì–µ–Ω–µ—Ä–∞—Ü–∏—è —Ç—Ä–∏–∞–Ω–≥—É–ª—è—Ü–∏–æ–Ω–Ω–æ–π —Å–µ—Ç–∏)
            try
            {
                // The section opened here is closed on each return path, including both early
                // returns and the catch block, so the log nesting stays balanced.
                Log.StartSection("–°–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ —Ç–æ—á–µ–∫ —Å –ø–æ–º–æ—â—å—é –º–µ—Ç–æ–¥–∞ A/P Ratio");
                // Counts are read with ?. because the null checks come after this line; a null
                // list is logged as 0 instead of throwing before validation.
                Log.Info($"–í—Ö–æ–¥–Ω—ã–µ –Ω–∞–±–æ—Ä—ã: {referencePoints?.Count ?? 0} —ç—Ç–∞–ª–æ–Ω–Ω—ã—Ö –∏ {testPoints?.Count ?? 0} —Ç–µ—Å—Ç–æ–≤—ã—Ö —Ç–æ—á–µ–∫", "PointPairing");

                // –ü—Ä–æ–≤–µ—Ä–∫–∞ –≤—Ö–æ–¥–Ω—ã—Ö –¥–∞–Ω–Ω—ã—Ö
                if (referencePoints == null || referencePoints.Count < 3)
                {
                    // Three points are the minimum for a single triangle, so a null or smaller
                    // reference set ends the run at once with two empty lists.
                    Log.Warning("–ù–µ–¥–æ—Å—Ç–∞—Ç–æ—á–Ω–æ —Ç–æ—á–µ–∫ –≤ –Ω–∞–±–æ—Ä–µ REFERENCE –¥–ª—è —Ñ–æ—Ä–º–∏—Ä–æ–≤–∞–Ω–∏—è —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤", "PointPairing");
                    Log.EndSection("–°–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ —Ç–æ—á–µ–∫ —Å –ø–æ–º–æ—â—å—é –º–µ—Ç–æ–¥–∞ A/P Ratio");
                    return (new List<PointData>(), new List<PointData>());
                }

                // Same rule for the test set; both checks run before any triangle is built, so the
                // generators below always get at least three points.
                if (testPoints == null || testPoints.Count < 3)
                {
                    Log.Warning("–ù–µ–¥–æ—Å—Ç–∞—Ç–æ—á–Ω–æ —Ç–æ—á–µ–∫ –≤ –Ω–∞–±–æ—Ä–µ SCAN –¥–ª—è —Ñ–æ—Ä–º–∏—Ä–æ–≤–∞–Ω–∏—è —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤", "PointPairing");
                    Log.EndSection("–°–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ —Ç–æ—á–µ–∫ —Å –ø–æ–º–æ—â—å—é –º–µ—Ç–æ–¥–∞ A/P Ratio");
                    return (new List<PointData>(), new List<PointData>());
                }

                ReportProgress("–ì–µ–Ω–µ—Ä–∞—Ü–∏—è —Ç—Ä–∏–∞–Ω–≥—É–ª—è—Ü–∏–æ–Ω–Ω–æ–π —Å–µ—Ç–∏...");

                // –ì–µ–Ω–µ—Ä–∞—Ü–∏—è —Ç—Ä–∏–∞–Ω–≥—É–ª—è—Ü–∏–æ–Ω–Ω–æ–π —Å–µ—Ç–∏ –¥–ª—è –æ–±–æ–∏—Ö –Ω–∞–±–æ—Ä–æ–≤ —Ç–æ—á–µ–∫
                ReportProgress("–ì–µ–Ω–µ—Ä–∞—Ü–∏—è —Ç—Ä–∏–∞–Ω–≥—É–ª—è—Ü–∏–æ–Ω–Ω–æ–π —Å–µ—Ç–∏ –¥–ª—è —ç—Ç–∞–ª–æ–Ω–Ω—ã—Ö —Ç–æ—á–µ–∫...");
                Log.Debug("–ì–µ–Ω–µ—Ä–∞—Ü–∏—è —Ç—Ä–∏–∞–Ω–≥—É–ª—è—Ü–∏–æ–Ω–Ω–æ–π —Å–µ—Ç–∏ –¥–ª—è —ç—Ç–∞–ª–æ–Ω–Ω—ã—Ö —Ç–æ—á–µ–∫...", "PointPairing");

                // Both sets go through the same generator with the same flag, so the triangles
                // compared below are built by identical rules on each side.
                var referenceTriangles = TriangleChainUtility.GenerateTriangles(referencePoints, true);
                Log.Debug($"–°–≥–µ–Ω–µ—Ä–∏—Ä–æ–≤–∞–Ω–æ {referenceTriangles.Count} —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ –¥–ª—è —ç—Ç–∞–ª–æ–Ω–Ω–æ–≥–æ –Ω–∞–±–æ—Ä–∞", "PointPairing");

                ReportProgress("–ì–µ–Ω–µ—Ä–∞—Ü–∏—è —Ç—Ä–∏–∞–Ω–≥—É–ª—è—Ü–∏–æ–Ω–Ω–æ–π —Å–µ—Ç–∏ –¥–ª—è —Ç–µ—Å—Ç–æ–≤—ã—Ö —Ç–æ—á–µ–∫...");
                Log.Debug("–ì–µ–Ω–µ—Ä–∞—Ü–∏—è —Ç—Ä–∏–∞–Ω–≥—É–ª—è—Ü–∏–æ–Ω–Ω–æ–π —Å–µ—Ç–∏ –¥–ª—è —Ç–µ—Å—Ç–æ–≤—ã—Ö —Ç–æ—á–µ–∫...", "PointPairing");

                var testTriangles = TriangleChainUtility.GenerateTriangles(testPoints, true);
                Log.Debug($"–°–≥–µ–Ω–µ—Ä–∏—Ä–æ–≤–∞–Ω–æ {testTriangles.Count} —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ –¥–ª—è —Ç–µ—Å—Ç–æ–≤–æ–≥–æ –Ω–∞–±–æ—Ä–∞", "PointPairing");

                // –°–æ–ø–æ—Å—Ç–∞–≤–ª—è–µ–º —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–∏ –º–µ–∂–¥—É —Å–æ–±–æ–π
                ReportProgress("–°–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ –ø–æ–¥–æ–±–Ω—ã—Ö —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤...");
                Log.Info("–°–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ –ø–æ–¥–æ–±–Ω—ã—Ö —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤...", "PointPairing");

                // Each returned element is a (reference triangle, test triangle) tuple. The vote
                // path treats Point1 of the reference triangle as the partner of Point1 of the
                // test triangle, and likewise for Point2 and Point3, so the vertex order inside
                // each tuple decides which points get paired.
                var triangleMatches = TriangleChainUtility.MatchTriangles(
                    referenceTriangles, testTriangles,
                    TriangleComparisonProperty.APRatio, // –ò—Å–ø–æ–ª—å–∑—É–µ–º A/P Ratio –∫–∞–∫ –æ—Å–Ω–æ–≤–Ω–æ–µ —Å–≤–æ–π—Å—Ç–≤–æ –¥–ª—è —Å—Ä–∞–≤–Ω–µ–Ω–∏—è
                    APRatioTolerance,
                    AngleSimilarityThreshold,
                    TriangleBinSize,  // –ø–µ—Ä–µ–¥–∞—ë–º –ø–∞—Ä–∞–º–µ—Ç—Ä—ã –∫–≤–∞–Ω—Ç–æ–≤–∞–Ω–∏—è
                    CheckAdjacentBins);

                Log.Debug($"–ù–∞–π–¥–µ–Ω–æ {triangleMatches.Count} —Å–æ–≤–ø–∞–¥–∞—é—â–∏—Ö –ø–∞—Ä —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤", "PointPairing");

                // –î–∞–ª—å–Ω–µ–π—à–∞—è –æ–±—Ä–∞–±–æ—Ç–∫–∞ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤
                if (UseTriangleChains)
                {
                    // –ò—Å–ø–æ–ª—å–∑—É–µ–º —Ü–µ–ø–æ—á–∫–∏ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ –¥–ª—è –ø–æ–∏—Å–∫–∞ –∫–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π
                    ReportProgress("–ü–æ–∏—Å–∫ –∫–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω—ã—Ö —Ü–µ–ø–æ—á–µ–∫ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤...");
                    Log.Info("–ü–æ–∏—Å–∫ –∫–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω—ã—Ö —Ü–µ–ø–æ—á–µ–∫ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤...", "PointPairing");

                    // The chains found here are the only candidates for the best-chain choice. An
                    // empty list leaves result empty, and the fewer-than-three check further down
                    // then sends the run to the fallback.
                    var chains = TriangleChainUtility.FindConsistentTriangleChains(triangleMatches, MinChainLength);

                    Log.Debug($"–ù–∞–π–¥–µ–Ω–æ {chains.Count} –∫–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω—ã—Ö —Ü–µ–ø–æ—á–µ–∫ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤", "PointPairing");

                    ReportProgress("–í—ã–±–æ—Ä –ª—É—á—à–µ–π —Ü–µ–ø–æ—á–∫–∏...");

                    // –ò–∑–≤–ª–µ–∫–∞–µ–º –∫–æ—Ä—Ä–µ—Å–ø–æ–Ω–¥–µ–Ω—Ü–∏—é
                    if (chains.Count == 0)
                    {
                        ReportProgress("–ù–µ –Ω–∞–π–¥–µ–Ω–æ –∫–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω—ã—Ö —Ü–µ–ø–æ—á–µ–∫ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤, –ø–æ–ø—Ä–æ–±—É–µ–º –≤–∞—Ä–∏–∞–Ω—Ç —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è —Ç–æ—á–µ–∫ —Å –ø–æ–º–æ—â—å—é –¥–µ—Ä–µ–≤–∞ k-d");
                        Log.Warning("–ù–µ –Ω–∞–π–¥–µ–Ω–æ –∫–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω—ã—Ö —Ü–µ–ø–æ—á–µ–∫ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤, –ø–æ–ø—Ä–æ–±—É–µ–º –≤–∞—Ä–∏–∞–Ω—Ç —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è —Ç–æ—á–µ–∫ —Å –ø–æ–º–æ—â—å—é –¥–µ—Ä–µ–≤–∞ k-d", "PointPairing");
                        // The empty result is passed on. Recovery comes from
                        // FindUnmatchedPointsAndMap below, whose pairs can then feed the K-d tree
                        // step.
                        result = (new List<PointData>(), new List<PointData>());
                    }
                    else
                    {
                        // 1. –§–∏–ª—å—Ç—Ä—É–µ–º —Ü–µ–ø–æ—á–∫–∏ —Å —Ö–æ—Ä–æ—à–∏–º–∏ –æ—Ü–µ–Ω–∫–∞–º–∏
                        double maxScore = chains.Max(c => c.QualityScore);
                        // Chains within 5% of the top score stay in the running. For example, a
                        // top score of 0.80 gives a threshold of 0.76, so a chain at 0.77 is kept
                        // and one at 0.75 is dropped. When the top score is non-negative it passes
                        // its own threshold, so the filtered list holds at least that chain.
                        double qualityThreshold = maxScore * 0.95;

                        // 2. –ò–∑ —Ü–µ–ø–æ—á–µ–∫ —Å –≤—ã—Å–æ–∫–∏–º –∫–∞—á–µ—Å—Ç–≤–æ–º –≤—ã–±–∏—Ä–∞–µ–º —Ç—É, —É –∫–æ—Ç–æ—Ä–æ–π:
                        var sortedChains = chains
                            .Where(c => c.QualityScore >= qualityThreshold)
                            .OrderByDescending(c => c.Length)  // 1-–π –∫—Ä–∏—Ç–µ—Ä–∏–π: –¥–ª–∏–Ω–∞ —Ü–µ–ø–æ—á–∫–∏
                            .ThenByDescending(c => c.MappingCoherence)  // 2-–π –∫—Ä–∏—Ç–µ—Ä–∏–π: –∫–æ–≥–µ—Ä–µ–Ω—Ç–Ω–æ—Å—Ç—å —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è
                            .ThenBy(c => ComputeConsistentHash(c)) // 3-–π –∫—Ä–∏—Ç–µ—Ä–∏–π: –∫–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω—ã–π —Ö—ç—à —Ü–µ–ø–æ—á–∫–∏
                            .ToList();

                        // QualityScore only filters; the order is length first, then
                        // MappingCoherence, then ComputeConsistentHash. Among chains of equal
                        // length and coherence, the smaller hash comes first, which makes the pick
                        // independent of list order whenever the hashes differ. OrderBy is stable,
                        // so full ties keep input order.
                        var bestChain = sortedChains.First();
                        Log.Info($"–í—ã–±—Ä–∞–Ω–∞ –ª—É—á—à–∞—è —Ü–µ–ø–æ—á–∫–∞ —Å {bestChain.Length} —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–∞–º–∏ –∏ –æ—Ü–µ–Ω–∫–æ–π {bestChain.QualityScore:F4}", "PointPairing");

                        // –õ–æ–≥–∏—Ä—É–µ–º –¥–µ—Ç–∞–ª–∏ –æ—Ü–µ–Ω–∫–∏ –∫–∞—á–µ—Å—Ç–≤–∞
                        if (bestChain.ShapeConsistency > 0)
                        {
                            Log.Info($"–ö–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω–æ—Å—Ç—å —Ñ–æ—Ä–º—ã: {bestChain.ShapeConsistency:F4}, " +
                                     $"–ö–æ–≥–µ—Ä–µ–Ω—Ç–Ω–æ—Å—Ç—å —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è: {bestChain.MappingCoherence:F4}, " +
                                     $"–¢–æ–ø–æ–ª–æ–≥–∏—á–µ—Å–∫–∞—è –∫–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω–æ—Å—Ç—å: {bestChain.TopologicalConsistency:F4}", "PointPairing");
                        }

                        // –°–æ—Ö—Ä–∞–Ω—è–µ–º –ª—É—á—à—É—é —Ü–µ–ø–æ—á–∫—É —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ –¥–ª—è –ø–æ—Å–ª–µ–¥—É—é—â–µ–≥–æ –∞–Ω–∞–ª–∏–∑–∞ –≤ –ø–∞—Ä–∞–º–µ—Ç—Ä–∞—Ö –∫–ª–∞—Å—Å–∞
                        _lastBestChain = bestChain;

                        // –†–∞—Å—Å—á–∏—Ç—ã–≤–∞–µ–º —Å—Ä–µ–¥–Ω—é—é –æ—à–∏–±–∫—É –¥–ª—è –ø—Ä–æ–≤–µ—Ä–∫–∏ –∫–∞—á–µ—Å—Ç–≤–∞
                        double avgResidual = TriangleChainUtility.CalculateAverageResidual(bestChain);

                        // –ï—Å–ª–∏ –æ—à–∏–±–∫–∞ –±–æ–ª—å—à–∞—è, –≤—ã–±–∏—Ä–∞–µ–º –¥—Ä—É–≥—É—é —Ü–µ–ø–æ—á–∫—É
                        if (avgResidual > 0.1 && sortedChains.Count > 1)
                        {
                            // Runs only when the chosen chain's average residual exceeds 0.1 and a
                            // runner-up exists under the same sort keys. Only one swap is made,
                            // and sortedChains[1] is used without a residual check of its own. A
                            // lone chain is kept whatever its residual.
                            ReportProgress($"–°—Ä–µ–¥–Ω—è—è –æ—à–∏–±–∫–∞ —Å–ª–∏—à–∫–æ–º –≤–µ–ª–∏–∫–∞ ({avgResidual:F4}), –≤—ã–±–∏—Ä–∞–µ–º –¥—Ä—É–≥—É—é —Ü–µ–ø–æ—á–∫—É");
                            Log.Warning($"–°—Ä–µ–¥–Ω—è—è –æ—à–∏–±–∫–∞ —Å–ª–∏—à–∫–æ–º –≤–µ–ª–∏–∫–∞ ({avgResidual:F4}), –≤—ã–±–∏—Ä–∞–µ–º –¥—Ä—É–≥—É—é —Ü–µ–ø–æ—á–∫—É", "PointPairing");

                            var secondChain = sortedChains[1];
                            bestChain = secondChain;

                            _lastBestChain = bestChain;

                            Log.Info($"–ò—Å–ø–æ–ª—å–∑—É–µ–º –≤—Ç–æ—Ä—É—é –ª—É—á—à—É—é —Ü–µ–ø–æ—á–∫—É —Å {bestChain.Length} —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–∞–º–∏ –∏ –æ—Ü–µ–Ω–∫–æ–π {bestChain.QualityScore:F4}", "PointPairing");
                        }

                        // –ò–∑–≤–ª–µ–∫–∞–µ–º –∫–æ—Ä—Ä–µ—Å–ø–æ–Ω–¥–µ–Ω—Ü–∏—é –∏–∑ –ª—É—á—à–µ–π —Ü–µ–ø–æ—á–∫–∏
                        ReportProgress($"–í—ã–±—Ä–∞–Ω–∞ –ª—É—á—à–∞—è —Ü–µ–ø–æ—á–∫–∞: {bestChain.Length} —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤, –æ—Ü–µ–Ω–∫–∞ {bestChain.QualityScore:F4}");

                        // These messages report the chain actually used, after any swap, so
                        // ProgressChanged subscribers see the same figures as the log.
                        if (bestChain.ShapeConsistency > 0)
                        {
                            ReportProgress($"–ö—Ä–∏—Ç–µ—Ä–∏–∏ –∫–∞—á–µ—Å—Ç–≤–∞: –ö–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω–æ—Å—Ç—å —Ñ–æ—Ä–º—ã: {bestChain.ShapeConsistency:F4}, " +
                                     $"–ö–æ–≥–µ—Ä–µ–Ω—Ç–Ω–æ—Å—Ç—å —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è: {bestChain.MappingCoherence:F4}, " +
                                     $"–¢–æ–ø–æ–ª–æ–≥–∏—á–µ—Å–∫–∞—è –∫–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω–æ—Å—Ç—å: {bestChain.TopologicalConsistency:F4}");
                        }

                        ReportProgress($"–ù–∞–π–¥–µ–Ω–æ {chains.Count} –∫–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω—ã—Ö —Ü–µ–ø–æ—á–µ–∫ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤");

                        // Pairs come from the chosen chain alone. The null guards below turn a
                        // missing list into an empty one, so the Count reads that follow cannot
                        // throw.
                        result = TriangleChainUtility.ExtractPointCorrespondences(bestChain);

                        // –ü—Ä–æ–≤–µ—Ä–∫–∞ –Ω–∞ –∑–Ω–∞—á–µ–Ω–∏–µ null –ø–µ—Ä–µ–¥ –æ–±—Ä–∞—â–µ–Ω–∏–µ–º –∫ Count
                        if (result.Item1 == null) result.Item1 = new List<PointData>();
                        if (result.Item2 == null) result.Item2 = new List<PointData>();

                        Log.Debug($"–ò–∑–≤–ª–µ—á–µ–Ω–æ {result.Item1.Count} —Ç–æ—á–µ–∫ –∏–∑ –ª—É—á—à–µ–π —Ü–µ–ø–æ—á–∫–∏", "PointPairing");

                        // The nearest-neighbour diagnostic and the refinement below run only when
                        // both sets hold ten points or fewer. Each of them ranks the whole test
                        // set once per reference point or pair, so its cost grows with the product
                        // of the set sizes.
                        if (referencePoints.Count <= 10 && testPoints.Count <= 10)
                        {
                            LogPointMatchingCandidates(referencePoints, testPoints, result.Item1, result.Item2);
                        }

                        // –ï—Å–ª–∏ –ø–æ–ª—É—á–∏–ª–æ—Å—å –º–µ–Ω—å—à–µ —Ç–æ—á–µ–∫ —á–µ–º —É—á–∞—Å—Ç–≤—É–µ—Ç –≤ —Ç—Ä–∏–∞–Ω–≥—É–ª—è—Ü–∏–æ–Ω–Ω–æ–π —Å–µ—Ç–∏,
                        // –ø–æ–ø—Ä–æ–±—É–µ–º –¥–æ–ø–æ–ª–Ω–∏—Ç–µ–ª—å–Ω–æ –Ω–∞–π—Ç–∏ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è –ø–æ –±–ª–∏–∂–∞–π—à–∏–º —Å–æ—Å–µ–¥—è–º
                        if (referencePoints.Count <= 10 && testPoints.Count <= 10)
                        {
                            // FindAdditionalPointMatchings can swap the test partner of existing
                            // pairs for a closer free test point. It keeps the pair count and
                            // returns the input lists unchanged when no swap helps.
                            result = FindAdditionalPointMatchings(referencePoints, testPoints, result.Item1, result.Item2);
                        }
                    }
                }
                else
                {
                    // –ö–ª–∞—Å—Å–∏—á–µ—Å–∫–∏–π –∞–ª–≥–æ—Ä–∏—Ç–º: –∏—Å–ø–æ–ª—å–∑—É–µ–º —Å–∏—Å—Ç–µ–º—É –≥–æ–ª–æ—Å–æ–≤–∞–Ω–∏—è –∏–ª–∏ –ø—Ä—è–º–æ–µ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ
                    ReportProgress("–ü—Ä–∏–º–µ–Ω–µ–Ω–∏–µ –∫–ª–∞—Å—Å–∏—á–µ—Å–∫–æ–≥–æ –∞–ª–≥–æ—Ä–∏—Ç–º–∞ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è...");
                    Log.Info("–ü—Ä–∏–º–µ–Ω–µ–Ω–∏–µ –∫–ª–∞—Å—Å–∏—á–µ—Å–∫–æ–≥–æ –∞–ª–≥–æ—Ä–∏—Ç–º–∞ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è...", "PointPairing");

                    // Vote path: each matched triangle pair votes for its three vertex pairs, and
                    // only (reference, test) pairs passing MinMappingOccurrences and
                    // RelativeFrequencyThreshold come back as points.
                    result = PerformTriangleBasedPointMatching(triangleMatches, MinMappingOccurrences, RelativeFrequencyThreshold);

                    // –ü—Ä–æ–≤–µ—Ä–∫–∞ –Ω–∞ –∑–Ω–∞—á–µ–Ω–∏–µ null –ø–µ—Ä–µ–¥ –æ–±—Ä–∞—â–µ–Ω–∏–µ–º –∫ Count
                    if (result.Item1 == null) result.Item1 = new List<PointData>();
                    if (result.Item2 == null) result.Item2 = new List<PointData>();

                    Log.Debug($"–ò–∑–≤–ª–µ—á–µ–Ω–æ {result.Item1.Count} —Ç–æ—á–µ–∫ –∏–∑ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤", "PointPairing");
                }

                // Both input sets hold at least three points by now, so the Math.Min term is 3 and
                // any result with fewer than three pairs goes to the fallback. For example, two
                // pairs taken from a chain trigger it.
                if (result.Item1.Count < Math.Min(3, referencePoints.Count))
                {
                    // –ò—â–µ–º —ç—Ç–∞–ª–æ–Ω–Ω—ã–µ —Ç–æ—á–∫–∏, –∫–æ—Ç–æ—Ä—ã–µ –Ω–µ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω—ã
                    ReportProgress("–ù–µ–¥–æ—Å—Ç–∞—Ç–æ—á–Ω–æ–µ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ —Ç–æ—á–µ–∫, –ø—Ä–∏–º–µ–Ω—è–µ–º —Ñ–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º...");
                    Log.Warning("–ù–µ–¥–æ—Å—Ç–∞—Ç–æ—á–Ω–æ–µ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ —Ç–æ—á–µ–∫, –ø—Ä–∏–º–µ–Ω—è–µ–º —Ñ–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º...", "PointPairing");

                    // The fallback compares raw coordinates with no alignment applied first and
                    // pairs greedily in reference order.
                    var fallbackResult = FindUnmatchedPointsAndMap(referencePoints, testPoints);

                    Log.Info($"–§–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º: –Ω–∞–π–¥–µ–Ω–æ {fallbackResult.Item1?.Count ?? 0} —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π", "PointPairing");

                    // –ï—Å–ª–∏ —Ñ–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º –¥–∞–ª —Ä–µ–∑—É–ª—å—Ç–∞—Ç, –∏—Å–ø–æ–ª—å–∑—É–µ–º –µ–≥–æ
                    if (fallbackResult.Item1 != null && fallbackResult.Item1.Count > 0 && fallbackResult.Item2 != null)
                    {
                        // The fallback result replaces the earlier pairs only when it holds at
                        // least one pair; otherwise the shorter earlier result is kept and flows
                        // on unchanged.
                        result = fallbackResult;
                        Log.Info("–ò—Å–ø–æ–ª—å–∑—É–µ–º —Ä–µ–∑—É–ª—å—Ç–∞—Ç —Ñ–∞–ª—å–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º–∞", "PointPairing");
                    }
                    else
                    {
                        Log.Warning("–§–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º –Ω–µ –ø—Ä–µ–¥–ª–æ–∂–∏–ª –Ω–æ–≤—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π, –∏—Å–ø–æ–ª—å–∑—É–µ–º –∏—Å—Ö–æ–¥–Ω—ã–µ —Ä–µ–∑—É–ª—å—Ç–∞—Ç—ã", "PointPairing");
                    }
                }

                // –ü—Ä–∏–º–µ–Ω—è–µ–º –ª–∏–Ω–µ–π–Ω–æ–µ –ø—Ä–µ–æ–±—Ä–∞–∑–æ–≤–∞–Ω–∏–µ –¥–ª—è –ø–æ–ª—É—á–µ–Ω–∏—è —Ç–æ—á–Ω—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π
                if (UseKDTree && result.Item1.Count > 0)
                {
                    // The step needs at least one pair because ComputeTransformation below is
                    // fitted to the current pairs, with the reference side as source and the test
                    // side as target.
                    ReportProgress("–ü—Ä–∏–º–µ–Ω–µ–Ω–∏–µ –ª–∏–Ω–µ–π–Ω–æ–≥–æ –ø—Ä–µ–æ–±—Ä–∞–∑–æ–≤–∞–Ω–∏—è –¥–ª—è –æ–ø—Ä–µ–¥–µ–ª–µ–Ω–∏—è —Ç–æ—á–Ω—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π...");
                    Log.Info("–ü—Ä–∏–º–µ–Ω–µ–Ω–∏–µ –ª–∏–Ω–µ–π–Ω–æ–≥–æ –ø—Ä–µ–æ–±—Ä–∞–∑–æ–≤–∞–Ω–∏—è –¥–ª—è –æ–ø—Ä–µ–¥–µ–ª–µ–Ω–∏—è —Ç–æ—á–Ω—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π...", "PointPairing");

                    // –°–Ω–∞—á–∞–ª–∞ —Ä–∞—Å—Å—á–∏—Ç—ã–≤–∞–µ–º –ø–∞—Ä–∞–º–µ—Ç—Ä—ã —Ç—Ä–∞–Ω—Å–ø–æ—Ä–º–∞—Ü–∏–∏
                    var transformation = TriangleChainUtility.ComputeTransformation(
                        result.Item1, // –∏—Å—Ö–æ–¥–Ω—ã–µ —Ç–æ—á–∫–∏
                        result.Item2, // —Ü–µ–ª–µ–≤—ã–µ —Ç–æ—á–∫–∏
                        ApplyScale);

                    // The tuple is read as dx, dy, scale and angle, the same field order that
                    // ApplyInverseTransformation expects.
                    Log.Debug($"–ü–∞—Ä–∞–º–µ—Ç—Ä—ã —Ç—Ä–∞–Ω—Å—Ñ–æ—Ä–º–∞—Ü–∏–∏: dx={transformation.Item1:F4}, dy={transformation.Item2:F4}, " +
                              $"scale={transformation.Item3:F4}, angle={transformation.Item4:F4}", "PointPairing");

                    ReportProgress("–ü—Ä–∏–º–µ–Ω–µ–Ω–∏–µ —Ç—Ä–∞–Ω—Å—Ñ–æ—Ä–º–∞—Ü–∏–∏ –∫ —Ç–µ—Å—Ç–æ–≤—ã–º —Ç–æ—á–∫–∞–º...");
                    Log.Info("–ü—Ä–∏–º–µ–Ω–µ–Ω–∏–µ —Ç—Ä–∞–Ω—Å—Ñ–æ—Ä–º–∞—Ü–∏–∏ –∫ —Ç–µ—Å—Ç–æ–≤—ã–º —Ç–æ—á–∫–∞–º...", "PointPairing");

                    // –ó–∞—Ç–µ–º –ø—Ä–∏–º–µ–Ω—è–µ–º —Ç—Ä–∞–Ω—Å–ø–æ—Ä–º–∞—Ü–∏—é –∫ –¥–∞–Ω–Ω—ã–º
                    var transformedPointsForKdTree = TriangleChainUtility.ApplyTransformation(
                        testPoints,
                        transformation);

                    // Every test point is moved, not only the paired ones, so the K-d search can
                    // find partners for test points that no pair covers yet.
                    Log.Debug($"–£—Å–ø–µ—à–Ω–æ –ø—Ä–∏–º–µ–Ω–µ–Ω–æ –ª–∏–Ω–µ–π–Ω–æ–µ –ø—Ä–µ–æ–±—Ä–∞–∑–æ–≤–∞–Ω–∏–µ –∫ {transformedPointsForKdTree.Count} —Ç–æ—á–∫–∞–º", "PointPairing");

                    // –ò—Å–ø–æ–ª—å–∑—É–µ–º K-d tree –¥–ª—è –ª—É—á—à–µ–≥–æ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è —Å —É—á–µ—Ç–æ–º —Ç—Ä–∞–Ω—Å—Ñ–æ—Ä–º–∞—Ü–∏–∏
                    ReportProgress("–í—ã–ø–æ–ª–Ω—è–µ–º –ø–æ–∏—Å–∫ –±–ª–∏–∂–∞–π—à–∏—Ö —Å–æ—Å–µ–¥–µ–π —Å –ø–æ–º–æ—â—å—é K-d tree...");
                    Log.Info("–í—ã–ø–æ–ª–Ω—è–µ–º –ø–æ–∏—Å–∫ –±–ª–∏–∂–∞–π—à–∏—Ö —Å–æ—Å–µ–¥–µ–π —Å –ø–æ–º–æ—â—å—é K-d tree...", "PointPairing");
                    // The search starts from new lists holding the current pairs and only appends
                    // to them, so newMatchCount below is the number of pairs it added. Pairs
                    // already in result keep their untransformed test points, while appended test
                    // points carry transformed coordinates until the Select below replaces them.
                    var kdTreeMatches = PerformKdTreeMatching(
                        referencePoints,             // –æ—Ä–∏–≥–∏–Ω–∞–ª—å–Ω—ã–µ —ç—Ç–∞–ª–æ–Ω–Ω—ã–µ —Ç–æ—á–∫–∏
                        transformedPointsForKdTree,  // —Ç—Ä–∞–Ω—Å—Ñ–æ—Ä–º–∏—Ä–æ–≤–∞–Ω–Ω—ã–µ —Ç–µ—Å—Ç–æ–≤—ã–µ —Ç–æ—á–∫–∏
                        result.Item1,                // —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–Ω—ã–µ –æ—Ä–∏–≥–∏–Ω–∞–ª—å–Ω—ã–µ —Ç–æ—á–∫–∏
                        result.Item2);               // –æ—Ä–∏–≥–∏–Ω–∞–ª—å–Ω—ã–µ —Ç–µ—Å—Ç–æ–≤—ã–µ —Ç–æ—á–∫–∏

                    var newMatchCount = kdTreeMatches.Item1.Count - result.Item1.Count;
                    Log.Debug($"K-d tree –Ω–∞—à–µ–ª –¥–æ–ø–æ–ª–Ω–∏—Ç–µ–ª—å–Ω–æ {newMatchCount} —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π", "PointPairing");

                    ReportProgress("–í—ã—Ä–∞–≤–Ω–∏–≤–∞–Ω–∏–µ –¥–ª–∏–Ω—ã —Å–ø–∏—Å–∫–æ–≤ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π...");
                    Log.Info("–í—ã—Ä–∞–≤–Ω–∏–≤–∞–Ω–∏–µ –¥–ª–∏–Ω—ã —Å–ø–∏—Å–∫–æ–≤ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π...", "PointPairing");

                    // EnsureEqualLength trims the longer list from its end; lists of equal length
                    // come back as they are.
                    result = EnsureEqualLength(kdTreeMatches.Item1, kdTreeMatches.Item2);
                    // Pairs added by the K-d search get back their original test coordinates.
                    result.Item2 = result.Item2.Select(p => new PointData(testPoints.First(t => t.Id == p.Id)) { Residual = p.Residual }).ToList();
                    Log.Debug($"–ü–æ—Å–ª–µ –≤—ã—Ä–∞–≤–Ω–∏–≤–∞–Ω–∏—è: {result.Item1.Count} –ø–∞—Ä", "PointPairing");

                    // With ApplyScale false, the inverse mapping runs on the restored test points.
                    // ApplyInverseTransformation returns them untouched when the fitted scale is
                    // within 1e-6 of 1.
                    if (!ApplyScale)
                    {
                        ReportProgress("–ü—Ä–∏–º–µ–Ω–µ–Ω–∏–µ –æ–±—Ä–∞—Ç–Ω–æ–≥–æ –ø—Ä–µ–æ–±—Ä–∞–∑–æ–≤–∞–Ω–∏—è –∫ —Ç–µ—Å—Ç–æ–≤—ã–º —Ç–æ—á–∫–∞–º...");
                        Log.Info("–ü—Ä–∏–º–µ–Ω–µ–Ω–∏–µ –æ–±—Ä–∞—Ç–Ω–æ–≥–æ –ø—Ä–µ–æ–±—Ä–∞–∑–æ–≤–∞–Ω–∏—è –∫ —Ç–µ—Å—Ç–æ–≤—ã–º —Ç–æ—á–∫–∞–º...", "PointPairing");

                        result.Item2 = ApplyInverseTransformation(result.Item2, transformation);

                        Log.Debug("–û–±—Ä–∞—Ç–Ω–æ–µ –ø—Ä–µ–æ–±—Ä–∞–∑–æ–≤–∞–Ω–∏–µ –ø—Ä–∏–º–µ–Ω–µ–Ω–æ", "PointPairing");
                    }
                }

                ReportProgress($"–ù–∞–π–¥–µ–Ω–æ {result.Item1.Count} —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Ç–æ—á–µ–∫ –≤—Å–µ–≥–æ");
                Log.Info($"–ù–∞–π–¥–µ–Ω–æ {result.Item1.Count} —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Ç–æ—á–µ–∫ –≤—Å–µ–≥–æ", "PointPairing");

                // CheckDuplicateMappings only reports; it changes no list and returns at once when
                // detailed logging is off.
                if (result.Item1.Count > 0 && result.Item2.Count > 0)
                {
                    CheckDuplicateMappings(result.Item1, result.Item2);
                }

                // –ü—Ä–æ–≤–µ—Ä—è–µ–º, —á—Ç–æ –µ—Å—Ç—å –¥—Ä—É–±–ª–∏–∫–∞—Ç—ã —Ç–æ—á–µ–∫, —Å –∫–æ—Ç–æ—Ä—ã–º–∏ –ø—Ä–æ–∏–∑–æ—à–ª–æ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ
                if (result.Item1.Count > 0)
                {
                    ReportProgress("–ü—Ä–æ–≤–µ—Ä–∫–∞ –∏ –∏—Å–ø—Ä–∞–≤–ª–µ–Ω–∏–µ –¥—É–±–ª–∏–∫–∞—Ç–æ–≤ –≤ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è—Ö...");
                    Log.Info("–ü—Ä–æ–≤–µ—Ä–∫–∞ –∏ –∏—Å–ø—Ä–∞–≤–ª–µ–Ω–∏–µ –¥—É–±–ª–∏–∫–∞—Ç–æ–≤ –≤ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è—Ö...", "PointPairing");
                    // The full input sets are passed along with the pairs, and whatever lists come
                    // back become the final result.
                    result = TriangleChainUtility.ValidateAndFixPointMappings(
                        referencePoints, testPoints,
                        result.Item1, result.Item2);

                    Log.Debug("–ü—Ä–æ–≤–µ—Ä–∫–∞ –¥—É–±–ª–∏–∫–∞—Ç–æ–≤ –∑–∞–≤–µ—Ä—à–µ–Ω–∞", "PointPairing");
                }

                if (result.Item1.Count > 0)
                {
                    // The summary reads Residual from the reference side only. Pairs appended by
                    // the K-d search keep whatever Residual their reference point already carried,
                    // since PerformKdTreeMatching adds points without setting it.
                    var avgResidual = result.Item1.Average(p => p.Residual);
                    var maxResidual = result.Item1.Max(p => p.Residual);
                    Log.Info($"–ò—Ç–æ–≥–æ–≤—ã–π —Ä–µ–∑—É–ª—å—Ç–∞—Ç –¥–ª—è –¥–æ—á–µ—Ä–Ω–µ–π —Ç–æ—á–∫–∏ : {result.Item1.Count} –ø–∞—Ä, " +
                        $"—Å—Ä–µ–¥–Ω—è—è –æ—à–∏–±–∫–∞: {avgResidual:F6}, –º–∞–∫—Å. –æ—à–∏–±–∫–∞: {maxResidual:F6}", "PointPairing");
                }
                else
                {
                    Log.Info("–ù–µ –Ω–∞–π–¥–µ–Ω–æ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Ç–æ—á–µ–∫", "PointPairing");
                }

                // –ó–∞–≤–µ—Ä—à–∞–µ–º —Å–µ–∫—Ü–∏—é
                Log.EndSection("–°–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ —Ç–æ—á–µ–∫ —Å –ø–æ–º–æ—â—å—é –º–µ—Ç–æ–¥–∞ A/P Ratio");
                return result;
            }
            catch (Exception ex)
            {
                // –õ–æ–≥–∏—Ä—É–µ–º –æ—à–∏–±–∫—É
                Log.Error($"–û—à–∏–±–∫–∞ –ø—Ä–∏ –≤—ã–ø–æ–ª–Ω–µ–Ω–∏–∏ –∞–ª–≥–æ—Ä–∏—Ç–º–∞ –∫–æ—Ä—Ä–µ–ª—è—Ü–∏–∏: {ex.Message}", "PointPairing");
                // The stack trace is logged only when present. Either way the section is closed
                // and two empty lists are returned, so a failure looks to the caller like a run
                // with no matches.
                if (ex.StackTrace != null)
                {
                    Log.Error($"–°—Ç–µ–∫ –≤—ã–∑–æ–≤–æ–≤: {ex.StackTrace}", "PointPairing");
                }

                // –ó–∞–≤–µ—Ä—à–∞–µ–º —Å–µ–∫—Ü–∏—é –¥–∞–∂–µ –ø—Ä–∏ –æ—à–∏–±–∫–µ
                Log.EndSection("–°–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ —Ç–æ—á–µ–∫ —Å –ø–æ–º–æ—â—å—é –º–µ—Ç–æ–¥–∞ A/P Ratio");

                return (new List<PointData>(), new List<PointData>());
            }
        }

        private TriangleChain? _lastBestChain = null;

        // –ü–æ–∏—Å–∫ –¥–æ–ø–æ–ª–Ω–∏—Ç–µ–ª—å–Ω—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Å –ø–æ–º–æ—â—å—é K-d –¥–µ—Ä–µ–≤–∞ —ç—Ç–∞–ª–æ–Ω–Ω—ã—Ö —Ç–æ—á–µ–∫
        private (List<PointData>, List<PointData>) PerformKdTreeMatching(
            List<PointData> referencePoints,
            List<PointData> transformedTestPoints,
            List<PointData> matchedRefPoints,
            List<PointData> matchedTestPoints)
        {
            // Greedy nearest-neighbour pass: each free test point, in list order, takes the
            // closest reference point within the search radius if that reference point is still
            // free. A reference point taken by an earlier test point is unavailable to later ones.
            Log.StartSection("–ü–æ–∏—Å–∫ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Å –ø–æ–º–æ—â—å—é K-d tree");
            Log.Debug($"K-d tree: —É–∂–µ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–æ {matchedRefPoints.Count} –ø–∞—Ä", "PointPairing");

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The Id sets make the used-point checks constant time and are updated as pairs are
            // added, so neither side is paired twice within this pass.
            var matchedRefIds = new HashSet<int>(matchedRefPoints.Select(p => p.Id));
            var matchedTestIds = new HashSet<int>(matchedTestPoints.Select(p => p.Id));

            // New lists, so the caller's lists are not modified; the returned lists begin with the
            // existing pairs in their original order.
            var newMatchedRef = new List<PointData>(matchedRefPoints);
            var newMatchedTest = new List<PointData>(matchedTestPoints);

            Log.Debug($"B: –£–∂–µ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–æ {matchedRefIds.Count} —Ç–æ—á–µ–∫ (—ç—Ç–∞–ª–æ–Ω–Ω—ã—Ö) –∏ {matchedTestIds.Count} —Ç–æ—á–µ–∫ (—Ç–µ—Å—Ç–æ–≤—ã—Ö)", "PointPairing");

            // –®–∞–≥ 1: –ó–∞–≥—Ä—É–∂–∞–µ–º —ç—Ç–∞–ª–æ–Ω–Ω—ã–µ —Ç–æ—á–∫–∏ –≤ K-d –¥–µ—Ä–µ–≤–æ
            stopwatch.Restart();
            // Tree results are indices that are resolved through GetPointAtIndex, not by indexing
            // referencePoints directly.
            var refPointsKdTree = new KdTreeUtility(referencePoints);
            Log.Debug($"B: –ó–∞–≥—Ä—É–∂–µ–Ω–æ {referencePoints.Count} —Ç–æ—á–µ–∫ –≤ K-d –¥–µ—Ä–µ–≤–æ –∑–∞ {stopwatch.ElapsedMilliseconds} –º—Å", "PointPairing");

            var pointsToProcess = transformedTestPoints;

            // –ï—Å–ª–∏ —É –Ω–∞—Å –º–Ω–æ–≥–æ —Ç–æ—á–µ–∫, –º–æ–∂–Ω–æ –æ–≥—Ä–∞–Ω–∏—á–∏—Ç—å –∏—Ö –∫–æ–ª–∏—á–µ—Å—Ç–≤–æ
            if (KDTreeMaxPointsToConsider > 0 && pointsToProcess.Count > KDTreeMaxPointsToConsider)
            {
                // Distance to the origin is measured on transformed coordinates, so which points
                // survive the limit depends on where the transformation puts the test set.
                pointsToProcess = pointsToProcess
                    .OrderBy(p => p.Coordinates.GetDistanceTo(new Point2d(0, 0)))
                    .Take(KDTreeMaxPointsToConsider)
                    .ToList();

                Log.Debug($"B: –û–≥—Ä–∞–Ω–∏—á–∏–≤–∞–µ–º –æ–±—Ä–∞–±–æ—Ç–∫—É K-d tree —Å {transformedTestPoints.Count} –¥–æ {pointsToProcess.Count}", "PointPairing");
            }

            // –ê–¥–∞–ø—Ç–∏–≤–Ω—ã–π —Ä–∞–¥–∏—É—Å –ø–æ–∏—Å–∫–∞
            double adaptiveRadius = 0;
            if (KDTreeUseAdaptiveRadius)
            {
                stopwatch.Restart();
                // Computed once from the reference set and reused for every test point in the loop
                // below.
                adaptiveRadius = CalculateAdaptiveSearchRadius(referencePoints);
                Log.Debug($"B: –ê–¥–∞–ø—Ç–∏–≤–Ω—ã–π —Ä–∞–¥–∏—É—Å –ø–æ–∏—Å–∫–∞: {adaptiveRadius:F6}, —Ä–∞—Å—á–µ—Ç –∑–∞–Ω—è–ª {stopwatch.ElapsedMilliseconds} –º—Å", "PointPairing");
            }

            int count = 0;
            int pointsChecked = 0;

            foreach (var testPoint in pointsToProcess)
            {
                pointsChecked++;

                // Test points already paired by Id, including those from earlier stages, are
                // skipped but still counted in pointsChecked.
                if (matchedTestIds.Contains(testPoint.Id))
                    continue;

                double searchRadius = DistanceThreshold;

                if (KDTreeUseAdaptiveRadius)
                {
                    searchRadius = adaptiveRadius * KDTreeAdaptiveRadiusFactor;
                }

                // A result of -1 is treated as no hit, and the test point is skipped.
                int nearestIdx = refPointsKdTree.FindNearestWithinDistance(testPoint.Coordinates, searchRadius);
                if (nearestIdx == -1)
                    continue;

                var nearestRefPoint = refPointsKdTree.GetPointAtIndex(nearestIdx);

                // When the nearest reference point is already taken, the test point is dropped
                // instead of trying the next nearest one, so a single taken neighbour can leave a
                // test point unpaired.
                if (matchedRefIds.Contains(nearestRefPoint.Id))
                    continue;

                // The distance is recomputed here and tested again below with a strict <, so a
                // point exactly at searchRadius is rejected even if the tree returned it.
                double dist = testPoint.Coordinates.GetDistanceTo(nearestRefPoint.Coordinates);

                // The cap counts pairs from earlier stages too and is checked only when a free
                // neighbour was found, just before adding it. For example, 40 reference points
                // with ratio 1.0 stop the loop once 40 pairs exist, and ratio 0.5 stops it at 20.
                if (newMatchedRef.Count >= referencePoints.Count * KDTreeOverlapRatio)
                {
                    // –ï—Å–ª–∏ —É–∂–µ —Å–ª–∏—à–∫–æ–º –º–Ω–æ–≥–æ —Å–æ–≤–ø–∞–¥–µ–Ω–∏–π, –æ—Å—Ç–∞–Ω–∞–≤–ª–∏–≤–∞–µ–º—Å—è
                    Log.Debug($"B: –î–æ—Å—Ç–∏–≥–Ω—É—Ç –∫–æ—ç—Ñ—Ñ–∏—Ü–∏–µ–Ω—Ç –ø–µ—Ä–µ–∫—Ä—ã—Ç–∏—è {KDTreeOverlapRatio:F3}, –æ—Å—Ç–∞–Ω–∞–≤–ª–∏–≤–∞–µ–º—Å—è –Ω–∞ {pointsChecked}-–º —à–∞–≥–µ", "PointPairing");
                    break;
                }

                if (dist < searchRadius)
                {
                    // The reference point is added as GetPointAtIndex returns it, with no Residual
                    // set here; the test point added is the transformed one.
                    newMatchedRef.Add(nearestRefPoint);
                    newMatchedTest.Add(testPoint);

                    matchedRefIds.Add(nearestRefPoint.Id);
                    matchedTestIds.Add(testPoint.Id);

                    count++;
                    Log.Trace($"B: –ù–∞–π–¥–µ–Ω–æ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ: ref={nearestRefPoint.Id} -> test={testPoint.Id}, distance={dist:F6}", "PointPairing");
                }
            }

            Log.Debug($"B: –î–æ–±–∞–≤–ª–µ–Ω–æ {count} –ø–∞—Ä –∏–∑ {pointsChecked} –ø—Ä–æ–≤–µ—Ä–µ–Ω–Ω—ã—Ö —Ç–æ—á–µ–∫", "PointPairing");
            Log.Debug($"B: –ì–æ—Ç–æ–≤—ã–π –ø–æ–∏—Å–∫: –Ω–∞–π–¥–µ–Ω–æ {newMatchedRef.Count} –ø–∞—Ä —Ç–æ—á–µ–∫", "PointPairing");

            Log.EndSection("–ü–æ–∏—Å–∫ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Å –ø–æ–º–æ—â—å—é K-d tree");

            return (newMatchedRef, newMatchedTest);
        }

        // –†–µ–∞–ª–∏–∑—É–µ–º –º–µ—Ç–æ–¥ –¥–ª—è –ø–æ–∏—Å–∫–∞ –∫–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω—ã—Ö —Ü–µ–ø–æ—á–µ–∫ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤
        private (List<PointData>, List<PointData>) PerformTriangleBasedPointMatching(
            List<(Triangle, Triangle)> triangleMatches,
            int minVoteCount,
            double relativeFrequencyThreshold)
        {
            // Turns triangle matches into point pairs by voting. Every matched triangle pair votes
            // for Point1-Point1, Point2-Point2 and Point3-Point3; the accumulator filters the
            // tallies, and each surviving (refId, testId) becomes a pair of new PointData objects
            // whose Residual is their raw distance. An exception anywhere inside ends the section
            // and returns two empty lists.
            Log.StartSection($"–°–æ–ø–æ—Å—Ç–∞–≤–∏—Ç—å —Ç–æ—á–∫–∏");

            try
            {
                // Nothing to vote on, so the section is closed and two empty lists are returned
                // before any accumulator is built.
                if (triangleMatches == null || triangleMatches.Count == 0)
                {
                    ReportProgress("–ù–µ—Ç —Å–æ–≤–ø–∞–¥–∞—é—â–∏—Ö —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ –¥–ª—è –∞–Ω–∞–ª–∏–∑–∞");
                    Log.Warning("–ù–µ—Ç —Å–æ–≤–ø–∞–¥–∞—é—â–∏—Ö —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ –¥–ª—è –∞–Ω–∞–ª–∏–∑–∞", "PointPairing");
                    Log.EndSection($"–°–æ–ø–æ—Å—Ç–∞–≤–∏—Ç—å —Ç–æ—á–∫–∏");
                    return (new List<PointData>(), new List<PointData>());
                }

                // –í—ã–Ω–æ—Å–∏–º –ø–∞—Ä–∞–º–µ—Ç—Ä—ã MinVoteCount, RelativeFrequencyThreshold –∏ MaxTestPerRef
                MappingVoteAccumulator accumulator = new MappingVoteAccumulator
                {
                    MinVoteCount = minVoteCount,
                    RelativeFrequencyThreshold = relativeFrequencyThreshold,
                    MaxTestPerRef = MaxTestPerRef,
                    EnableDetailedLogging = true
                };

                // The settings are put on the accumulator before any vote is added. The vote count
                // and frequency threshold come from the method parameters, which
                // CorrelatePointSets fills from MinMappingOccurrences and
                // RelativeFrequencyThreshold.
                Log.Info($"–°–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ —Ç–æ—á–µ–∫: minVotes={minVoteCount}, relFreq={relativeFrequencyThreshold:F3}, maxTestPerRef={MaxTestPerRef}",
                        "PointPairing");

                // –°–æ–±–∏—Ä–∞–µ–º —Å–ª–æ–≤–∞—Ä–∏ —Ç–æ—á–µ–∫ –ø–æ ID
                Dictionary<int, PointData> refPointsDict = new Dictionary<int, PointData>();
                // Both dictionaries keep the first PointData seen for each Id, through
                // AddIfNotExists, and they are the only source of coordinates when pairs are built
                // below.
                Dictionary<int, PointData> testPointsDict = new Dictionary<int, PointData>();

                Log.Debug($"–ù–∞—á–∞–ª–æ –ø—Ä–æ—Ü–µ—Å—Å–∞ –¥–æ–±–∞–≤–ª–µ–Ω–∏—è –≥–æ–ª–æ—Å–æ–≤ –∏–∑ {triangleMatches.Count} —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤", "PointPairing");

                // –°—á–µ—Ç—á–∏–∫ –ø–∞—Ä —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ –¥–ª—è –∞–Ω–∞–ª–∏–∑–∞
                int pairIndex = 0;

                // –ü—Ä–æ—Ö–æ–¥–∏–º –ø–æ –≤—Å–µ–º —Å–æ–≤–ø–∞–¥–∞—é—â–∏–º —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–∞–º
                foreach (var pair in triangleMatches)
                {
                    // A pair with a null triangle is skipped before pairIndex is incremented. The
                    // warning therefore shows how many valid pairs came before it, and the index
                    // passed with each vote counts valid pairs only, starting at 1.
                    if (pair.Item1 == null || pair.Item2 == null)
                    {
                        Log.Warning($"–ù–∞–π–¥–µ–Ω –ø—É—Å—Ç–æ–π —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫ –≤ —Å–ø–∏—Å–∫–µ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π, –ø–∞—Ä–∞ #{pairIndex}", "PointPairing");
                        continue;
                    }

                    pairIndex++;

                    // –°–æ—Ö—Ä–∞–Ω—è–µ–º —Ç–æ—á–∫–∏ –≤ —Å–ª–æ–≤–∞—Ä–∏
                    if (pair.Item1.Point1 != null) AddIfNotExists(refPointsDict, pair.Item1.Point1);
                    if (pair.Item1.Point2 != null) AddIfNotExists(refPointsDict, pair.Item1.Point2);
                    if (pair.Item1.Point3 != null) AddIfNotExists(refPointsDict, pair.Item1.Point3);

                    if (pair.Item2.Point1 != null) AddIfNotExists(testPointsDict, pair.Item2.Point1);
                    if (pair.Item2.Point2 != null) AddIfNotExists(testPointsDict, pair.Item2.Point2);
                    if (pair.Item2.Point3 != null) AddIfNotExists(testPointsDict, pair.Item2.Point3);

                    // –î–æ–±–∞–≤–ª—è–µ–º –≥–æ–ª–æ—Å–∞ –¥–ª—è –∫–∞–∂–¥–æ–π –ø–∞—Ä—ã —Å—Ç–æ—Ä–æ–Ω - –ø—Ä–æ–≤–µ—Ä—è–µ–º —á—Ç–æ –≤—Å–µ —Ç–æ—á–∫–∏ –Ω–µ null
                    if (pair.Item1.Point1 != null && pair.Item2.Point1 != null)
                        accumulator.AddVote(pair.Item1.Point1.Id, pair.Item2.Point1.Id, pairIndex);

                    // Votes follow vertex position, with pairIndex as the third argument. A vertex
                    // missing on either side casts no vote for that position, while the other
                    // positions still vote.
                    if (pair.Item1.Point2 != null && pair.Item2.Point2 != null)
                        accumulator.AddVote(pair.Item1.Point2.Id, pair.Item2.Point2.Id, pairIndex);

                    if (pair.Item1.Point3 != null && pair.Item2.Point3 != null)
                        accumulator.AddVote(pair.Item1.Point3.Id, pair.Item2.Point3.Id, pairIndex);

                    // Logs valid pairs 1 to 5 and then every hundredth (100, 200, ...), so the
                    // debug output stays short for large inputs.
                    if (pairIndex <= 5 || pairIndex % 100 == 0)
                    {
                        Log.Debug($"–ü–∞—Ä–∞ #{pairIndex}: REF —Ç—Ä–∏–∞–Ω–≥—É–ª—è–∂ ({pair.Item1.Point1?.Id ?? -1}, {pair.Item1.Point2?.Id ?? -1}, {pair.Item1.Point3?.Id ?? -1}) " +
                                  $"<-> TEST —Ç—Ä–∏–∞–Ω–≥—É–ª—è–∂ ({pair.Item2.Point1?.Id ?? -1}, {pair.Item2.Point2?.Id ?? -1}, {pair.Item2.Point3?.Id ?? -1})", "PointPairing");
                    }
                }

                // Both dictionaries are empty only when every matched pair had null vertices; in
                // that case there is nothing to pair, and two empty lists are returned.
                if (refPointsDict.Count == 0 || testPointsDict.Count == 0)
                {
                    Log.Warning($"–ù–µ –Ω–∞–π–¥–µ–Ω—ã —Ç–æ—á–∫–∏ –≤ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–∞—Ö –¥–ª—è —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è! –ù–∞–π–¥–µ–Ω–æ —ç—Ç–∞–ª–æ–Ω–Ω—ã—Ö: {refPointsDict.Count}, —Ç–µ—Å—Ç–æ–≤—ã—Ö: {testPointsDict.Count}",
                        "PointPairing");
                    Log.EndSection($"–°–æ–ø–æ—Å—Ç–∞–≤–∏—Ç—å —Ç–æ—á–∫–∏");
                    return (new List<PointData>(), new List<PointData>());
                }

                // –õ–æ–≥–∏—Ä—É–µ–º —Ä–∞–∑–º–µ—Ä—ã —Å–ª–æ–≤–∞—Ä–µ–π —Ç–æ—á–µ–∫
                Log.Debug($"–°–æ–±—Ä–∞–Ω–æ {refPointsDict.Count} —É–Ω–∏–∫–∞–ª—å–Ω—ã—Ö —ç—Ç–∞–ª–æ–Ω–Ω—ã—Ö —Ç–æ—á–µ–∫ –∏ {testPointsDict.Count} —Ç–µ—Å—Ç–æ–≤—ã—Ö —Ç–æ—á–µ–∫", "PointPairing");

                // –î–µ—Ç–∞–ª—å–Ω–æ–µ –ª–æ–≥–∏—Ä–æ–≤–∞–Ω–∏–µ —Å–æ–¥–µ—Ä–∂–∏–º–æ–≥–æ –∞–∫–∫—É–º—É–ª—è—Ç–æ—Ä–∞ –≥–æ–ª–æ—Å–æ–≤
                Log.Debug("–°–æ–¥–µ—Ä–∂–∏–º–æ–µ –∞–∫–∫—É–º—É–ª—è—Ç–æ—Ä–∞ –≥–æ–ª–æ—Å–æ–≤ –ø–æ—Å–ª–µ –æ–±—Ä–∞–±–æ—Ç–∫–∏ –≤—Å–µ—Ö —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤:", "PointPairing");
                // The statistics are only logged. A failure here is caught on its own, so it
                // cannot stop the mapping step that follows.
                try
                {
                    var voteStats = accumulator.GetVoteStatistics();
                    Log.Info($"–°—Ç–∞—Ç–∏—Å—Ç–∏–∫–∞ –≥–æ–ª–æ—Å–æ–≤–∞–Ω–∏—è:", "PointPairing");
                    foreach (var stat in voteStats)
                    {
                        Log.Info($"{stat.Key}: {stat.Value}", "PointPairing");
                    }

                    Log.Info($"–ü–æ–¥—Ä–æ–±–Ω–∞—è —Ç–∞–±–ª–∏—Ü–∞ –≥–æ–ª–æ—Å–æ–≤:", "PointPairing");
                }
                catch (Exception ex)
                {
                    Log.Warning($"–û—à–∏–±–∫–∞ –ø—Ä–∏ –ø–æ–ª—É—á–µ–Ω–∏–∏ —Å—Ç–∞—Ç–∏—Å—Ç–∏–∫–∏ –≥–∞–ª–æ—Å–æ–≤: {ex.Message}", "PointPairing");
                }

                // –ü–æ–ª—É—á–∞–µ–º —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è —Å —É—á–µ—Ç–æ–º –∑–∞–¥–∞–Ω–Ω—ã—Ö –ø–∞—Ä–∞–º–µ—Ç—Ä–æ–≤
                List<(int RefId, int TestId)> finalMappings;
                try
                {
                    // The filtering by vote count, relative frequency and MaxTestPerRef happens
                    // inside the accumulator. An exception here ends the method with two empty
                    // lists.
                    finalMappings = accumulator.GetFilteredMappings();
                    Log.Info($"–ü–æ–ª—É—á–µ–Ω–æ {finalMappings.Count} –∏—Ç–æ–≥–æ–≤—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π", "PointPairing");
                }
                catch (Exception ex)
                {
                    Log.Error($"–û—à–∏–±–∫–∞ –ø—Ä–∏ –ø–æ–ª—É—á–µ–Ω–∏–∏ —Ñ–∏–ª—å—Ç—Ä–æ–≤–∞–Ω–Ω—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π: {ex.Message}", "PointPairing");
                    Log.EndSection($"–°–æ–ø–æ—Å—Ç–∞–≤–∏—Ç—å —Ç–æ—á–∫–∏");
                    return (new List<PointData>(), new List<PointData>());
                }

                if (finalMappings == null || finalMappings.Count == 0)
                {
                    Log.Warning("–ù–µ—Ç —Ñ–∏–Ω–∞–ª—å–Ω—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π –ø–æ—Å–ª–µ —Ñ–∏–ª—å—Ç—Ä–∞—Ü–∏–∏", "PointPairing");
                    Log.EndSection($"–°–æ–ø–æ—Å—Ç–∞–≤–∏—Ç—å —Ç–æ—á–∫–∏");
                    return (new List<PointData>(), new List<PointData>());
                }

                // –§–æ—Ä–º–∏—Ä—É–µ–º –∏—Ç–æ–≥–æ–≤—ã–µ —Å–ø–∏—Å–∫–∏ —Ç–æ—á–µ–∫ –Ω–∞ –æ—Å–Ω–æ–≤–µ —Ñ–∏–ª—å—Ç—Ä–æ–≤–∞–Ω–Ω—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π
                var referencePoints = new List<PointData>();
                var testPoints = new List<PointData>();
                // When finalMappings names a test Id more than once, only its first occurrence in
                // list order becomes a pair and later ones are logged and skipped. Reference Ids
                // are not checked for repeats here.
                var matchedTestIds = new HashSet<int>(); // –î–ª—è –ø—Ä–æ–≤–µ—Ä–∫–∏ –Ω–∞ –¥—É–±–ª–∏–∫–∞—Ç—ã

                // –ó–∞–ø–æ–ª–Ω—è–µ–º —Å–ø–∏—Å–∫–∏ —Ç–æ—á–µ–∫ –∏ –¥–æ–±–∞–≤–ª—è–µ–º –æ—Ç–ª–∞–¥–æ—á–Ω—É—é –∏–Ω—Ñ–æ—Ä–º–∞—Ü–∏—é
                foreach (var (refId, testId) in finalMappings)
                {
                    // –ü—Ä–æ–≤–µ—Ä—è–µ–º —É–Ω–∏–∫–∞–ª—å–Ω–æ—Å—Ç—å –∏ –ª–æ–≥–∏—Ä—É–µ–º
                    if (matchedTestIds.Contains(testId))
                    {
                        Log.Warning($"–û–±–Ω–∞—Ä—É–∂–µ–Ω–æ –¥—É–±–ª–∏—Ä—É—é—â–µ–µ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ –¥–ª—è —Ç–µ—Å—Ç–æ–≤–æ–π —Ç–æ—á–∫–∏ {testId}, –ø—Ä–æ–ø—É—Å–∫–∞–µ–º", "PointPairing");
                        continue;
                    }

                    // A mapping whose Id has no point in either dictionary cannot be turned into
                    // coordinates, so it is logged and skipped.
                    if (!refPointsDict.TryGetValue(refId, out var refPoint) || !testPointsDict.TryGetValue(testId, out var testPoint))
                    {
                        Log.Warning($"–ù–µ –Ω–∞–π–¥–µ–Ω—ã —Ç–æ—á–∫–∏ –¥–ª—è —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è {refId} -> {testId}", "PointPairing");
                        continue;
                    }

                    // –í—ã—á–∏—Å–ª—è–µ–º —Ä–µ–∑–∏–¥—É–∞–ª
                    double residual = refPoint.Coordinates.GetDistanceTo(testPoint.Coordinates);

                    // –î–æ–±–∞–≤–ª—è–µ–º –≤ –∏—Ç–æ–≥–æ–≤—ã–µ —Å–ø–∏—Å–∫–∏
                    var refPointWithResidual = new PointData(refPoint) { Residual = residual };
                    // Residual is the plain distance between the two points' own coordinates, with
                    // no alignment applied: for example, (0, 0) and (3, 4) give 5. Both new points
                    // carry the same value.
                    var testPointWithResidual = new PointData(testPoint) { Residual = residual };

                    referencePoints.Add(refPointWithResidual);
                    testPoints.Add(testPointWithResidual);
                    matchedTestIds.Add(testId);

                    try
                    {
                        // The vote table is fetched again for every mapping. Votes are read as
                        // table[refId][testId] and fall back to 0 when either level is missing or
                        // the lookup throws.
                        var voteTable = accumulator.GetVoteTableDebugInfo();
                        if (voteTable != null && voteTable.TryGetValue(refId, out var inner) &&
                            inner != null && inner.TryGetValue(testId, out var votes))
                        {
                            Log.FinalMatch(refId, testId, votes, residual, "PointPairing");
                        }
                        else
                        {
                            // —Ñ–æ–ª–±—ç–∫: –ª–æ–≥–∏—Ä—É–µ–º —Å 0 –≥–æ–ª–æ—Å–æ–≤, –µ—Å–ª–∏ —á–µ–≥–æ-—Ç–æ –ø–æ—à–ª–æ –Ω–∞–ø–µ—Ä–µ–∫–æ—Å—è–∫
                            Log.FinalMatch(refId, testId, 0, residual, "PointPairing");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"–û—à–∏–±–∫–∞ –ø—Ä–∏ –ø–æ–ª—É—á–µ–Ω–∏–∏ –≥–æ–ª–æ—Å–æ–≤–æ–π —Ç–∞–±–ª–∏—Ü—ã –¥–ª—è —Ñ–∏–Ω–∞–ª—å–Ω–æ–≥–æ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è: {ex.Message}", "PointPairing");
                        Log.FinalMatch(refId, testId, 0, residual, "PointPairing");
                    }
                }


                try
                {
                    // –ü–æ–ª—É—á–∞–µ–º —Å–ø–∏—Å–æ–∫ –æ—Ç–±—Ä–æ—à–µ–Ω–Ω—ã—Ö —Ç–µ—Å—Ç–æ–≤—ã—Ö —Ç–æ—á–µ–∫
                    var voteTableDebug = accumulator.GetVoteTableDebugInfo();
                    if (voteTableDebug != null && voteTableDebug.Count > 0)
                    {
                        // –ù–∞–π–¥–µ–º –º–∞–∫—Å–∏–º–∞–ª—å–Ω–æ–µ –∫–æ–ª–∏—á–µ—Å—Ç–≤–æ –≥–æ–ª–æ—Å–æ–≤ (—ç—Ç–æ –±—É–¥–µ—Ç –∏—Å–ø–æ–ª—å–∑–æ–≤–∞–Ω–æ –¥–ª—è threshold)
                        int maxVotes = 0;
                        foreach (var refDict in voteTableDebug.Values)
                        {
                            if (refDict == null || refDict.Count == 0) continue;

                            foreach (var votes in refDict.Values)
                            {
                                maxVotes = Math.Max(maxVotes, votes);
                            }
                        }

                        // Rebuilds a threshold from the largest tally for the discarded-point log.
                        // For example, minVoteCount 10, maxVotes 30 and a relative threshold of
                        // 0.4 give (int)12.0 = 12, and Max(10, 12) = 12. With maxVotes 20 the
                        // product is 8 and the minimum of 10 wins. The cast truncates, so 0.4 x 27
                        // = 10.8 becomes 10.
                        int finalThreshold = Math.Max(minVoteCount, (int)(maxVotes * relativeFrequencyThreshold));

                        // –ü–æ–ª—É—á–∞–µ–º –æ—Ç–±—Ä–æ—à–µ–Ω–Ω—ã–µ —Ç–µ—Å—Ç–æ–≤—ã–µ —Ç–æ—á–∫–∏
                        var discardedPoints = accumulator.GetDiscardedRefPoints(finalThreshold);

                        if (discardedPoints != null && discardedPoints.Count > 0)
                        {
                            Log.Debug($"–ù–∞–π–¥–µ–Ω–æ {discardedPoints.Count} –æ—Ç–±—Ä–æ—à–µ–Ω–Ω—ã—Ö —Ç–µ—Å—Ç–æ–≤—ã—Ö —Ç–æ—á–µ–∫ –¥–ª—è –ª–æ–≥–∏—Ä–æ–≤–∞–Ω–∏—è", "PointPairing");

                            // Each entry is logged with -1 as the second argument to
                            // RejectedMatch; this log step does not change the pairs built above.
                            foreach (var (testId, reason) in discardedPoints)
                            {
                                Log.RejectedMatch(testId, -1, reason, "PointPairing");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"–û—à–∏–±–∫–∞ –ø—Ä–∏ –ø–æ–ª—É—á–µ–Ω–∏–∏ –æ—Ç–±—Ä–æ—à–µ–Ω–Ω—ã—Ö —Ç–µ—Å—Ç–æ–≤—ã—Ö —Ç–æ—á–µ–∫: {ex.Message}", "PointPairing");
                }

                // –õ–æ–≥–∏—Ä—É–µ–º —É–ª—É—á—à–µ–Ω–Ω—É—é –∏—Ç–æ–≥–æ–≤—É—é —Å—Ç–∞—Ç–∏—Å—Ç–∏–∫—É
                Log.Info("==== –†–ï–ó–£–õ–¨–¢–ê–¢–´ –°–û–ü–û–°–¢–ê–í–õ–ï–ù–ò–Ø –¢–†–ï–£–ì–û–õ–¨–ù–ò–ö–û–í ====", "PointPairing");
                Log.Info($"–ù–∞–π–¥–µ–Ω–æ –ø–∞—Ä —Ç–æ—á–µ–∫: {referencePoints.Count}", "PointPairing");

                if (referencePoints.Count > 0)
                {
                    // –í—ã—á–∏—Å–ª—è–µ–º —Å—Ä–µ–¥–Ω–∏–π —Ä–µ–∑–∏–¥—É–∞–ª –∏ –º–∞–∫—Å–∏–º–∞–ª—å–Ω—ã–π
                    double avgResidual = referencePoints.Average(p => p.Residual);
                    double maxResidual = referencePoints.Max(p => p.Residual);

                    Log.Info($"–°—Ä–µ–¥–Ω–µ–µ —Ä–∞—Å—Å—Ç–æ—è–Ω–∏–µ –º–µ–∂–¥—É —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–Ω—ã–º–∏ —Ç–æ—á–∫–∞–º–∏: {avgResidual:F6}", "PointPairing");
                    Log.Info($"–ú–∞–∫—Å–∏–º–∞–ª—å–Ω–æ–µ —Ä–∞—Å—Å—Ç–æ—è–Ω–∏–µ –º–µ–∂–¥—É —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–Ω—ã–º–∏ —Ç–æ—á–∫–∞–º–∏: {maxResidual:F6}", "PointPairing");

                    // –ü—Ä–æ–≤–µ—Ä–∫–∞ –Ω–∞ –∞–Ω–æ–º–∞–ª—å–Ω—ã–µ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è
                    try
                    {
                        // VerifyMappingGeometry only writes log entries, so its outcome does not
                        // change the pairs returned below.
                        VerifyMappingGeometry(referencePoints, testPoints);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"–û—à–∏–±–∫–∞ –ø—Ä–∏ –ø—Ä–æ–≤–µ—Ä–∫–µ –≥–µ–æ–º–µ—Ç—Ä–∏–∏ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π: {ex.Message}", "PointPairing");
                    }
                }
                else
                {
                    Log.Info($"–ù–µ –Ω–∞–π–¥–µ–Ω–æ –ø–æ–¥—Ö–æ–¥—è—â–∏—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π –º–µ–∂–¥—É —Ç–æ—á–∫–∞–º–∏", "PointPairing");
                    Log.Info($"–†–µ–∑—É–ª—å—Ç–∞—Ç: –ø—É—Å—Ç–æ–µ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ", "PointPairing");
                }

                Log.EndSection($"–°–æ–ø–æ—Å—Ç–∞–≤–∏—Ç—å —Ç–æ—á–∫–∏");

                return (referencePoints, testPoints);
            }
            catch (Exception ex)
            {
                // –õ–æ–≥–∏—Ä—É–µ–º –æ—à–∏–±–∫—É
                Log.Error($"–û—à–∏–±–∫–∞ –ø—Ä–∏ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–∏ —Ç–æ—á–µ–∫ –Ω–∞ –æ—Å–Ω–æ–≤–µ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤: {ex.Message}", "PointPairing");
                Log.Error($"–°—Ç–µ–∫ –≤—ã–∑–æ–≤–æ–≤: {ex.StackTrace}", "PointPairing");

                // –ó–∞–≤–µ—Ä—à–∞–µ–º —Å–µ–∫—Ü–∏—é
                Log.EndSection($"–°–æ–ø–æ—Å—Ç–∞–≤–∏—Ç—å —Ç–æ—á–∫–∏");

                return (new List<PointData>(), new List<PointData>());
            }
        }

        #region –õ–æ–≥–∏—Ä–æ–≤–∞–Ω–∏–µ

        /// <summary>
        /// –õ–æ–≥–∏—Ä—É–µ—Ç –ø–æ–ª—É—á–µ–Ω–Ω—ã–µ –∫–∞–Ω–¥–∏–¥–∞—Ç—ã —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ –ø–æ—Å–ª–µ —Ñ–∏–ª—å—Ç—Ä–∞—Ü–∏–∏.
        /// </summary>
        private void LogMatchCandidates(Dictionary<int, Dictionary<int, int>> voteTable)
        {
            if (!ENABLE_DETAILED_LOGGING) return;

            Log.Debug($"–ü–æ–ª—É—á–µ–Ω–Ω—ã–µ –∫–∞–Ω–¥–∏–¥–∞—Ç—ã —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤ (–ø–æ—Å–ª–µ —Ñ–∏–ª—å—Ç—Ä–∞—Ü–∏–∏):", "PointPairing");

            foreach (var refEntry in voteTable)
            {
                int refId = refEntry.Key;
                var votesDict = refEntry.Value;

                // –û—Ç—Å–æ—Ä—Ç–∏—Ä—É–µ–º –ø–æ —É–±—ã–≤–∞–Ω–∏—é –≥–æ–ª–æ—Å–æ–≤
                var sorted = votesDict.OrderByDescending(v => v.Value).ToList();

                // –í—ã—á–∏—Å–ª—è–µ–º —à–∞–Ω–Ω–æ–Ω–æ–≤—Å–∫—É—é —ç–Ω—Ç—Ä–æ–ø–∏—é –¥–ª—è –∞–Ω–∞–ª–∏–∑–∞ –Ω–µ–æ–¥–Ω–æ–∑–Ω–∞—á–Ω–æ—Å—Ç–∏ –≤—ã–±–æ—Ä–∞
                int totalVotes = sorted.Sum(v => v.Value);
                double shannonEntropy = 0;

                foreach (var v in sorted)
                {
                    double p = (double)v.Value / totalVotes;
                    if (p > 0)
                        shannonEntropy -= p * Math.Log(p, 2);
                }

                string sortedInfo = string.Join(", ", sorted.Take(3).Select(v => $"id={v.Key}:{v.Value}"));
                if (sorted.Count > 3) sortedInfo += ", ...";

                Log.Debug($"REF id={refId}: {sorted.Count} –≤–∞—Ä–∏–∞–Ω—Ç–æ–≤, –≥–æ–ª–æ—Å–æ–≤: {totalVotes}, —ç–Ω—Ç—Ä–æ–ø–∏—è: {shannonEntropy:F3}", "PointPairing");
                Log.Debug($"  –¢–æ–ø –∫–∞–Ω–¥–∏–¥–∞—Ç—ã: {sortedInfo}", "PointPairing");

                // –ï—Å–ª–∏ —É –Ω–∞—Å –µ—Å—Ç—å –∑–Ω–∞—á–∏—Ç–µ–ª—å–Ω—ã–µ –∫–æ–Ω–∫—É—Ä–∏—Ä—É—é—â–∏–µ –∫–∞–Ω–¥–∏–¥–∞—Ç—ã, —ç—Ç–æ —Å–∏–≥–Ω–∞–ª–∏–∑–∏—Ä—É–µ—Ç –æ –ø—Ä–æ–±–ª–µ–º–∞—Ö
                if (sorted.Count > 1)
                {
                    var topCandidate = sorted[0];
                    var secondCandidate = sorted[1];
                    double ratio = (double)secondCandidate.Value / topCandidate.Value;

                    if (ratio > 0.5)
                    {
                        Log.Warning($"–í–ù–ò–ú–ê–ù–ò–ï: –Ω–µ–æ–¥–Ω–æ–∑–Ω–∞—á–Ω–æ—Å—Ç—å –¥–ª—è REF {refId}: Test {topCandidate.Key} ({topCandidate.Value} –≥–æ–ª–æ—Å–æ–≤) –∏ Test {secondCandidate.Key} ({secondCandidate.Value} –≥–æ–ª–æ—Å–æ–≤)", "PointPairing");
                    }
                }
            }

            Log.Debug("–ö–æ–Ω–µ—Ü —Å–ø–∏—Å–∫–∞ –∫–∞–Ω–¥–∏–¥–∞—Ç–æ–≤", "PointPairing");
        }

        #endregion

        // –î–æ–±–∞–≤–ª—è–µ–º –º–µ—Ç–æ–¥ –¥–ª—è –≤—ã—á–∏—Å–ª–µ–Ω–∏—è –∞–¥–∞–ø—Ç–∏–≤–Ω–æ–≥–æ —Ä–∞–¥–∏—É—Å–∞ –ø–æ–∏—Å–∫–∞
        private double CalculateAdaptiveSearchRadius(List<PointData> points)
        {
            // Fewer than two points give no distance to average, so 1.0 is returned; the same
            // value covers a zero pair count at the end.
            if (points.Count < 2) return 1.0;

            // –í—ã–±–æ—Ä–∫–∞ –Ω–µ—Å–∫–æ–ª—å–∫–∏—Ö —Ç–æ—á–µ–∫ –¥–ª—è –≤—ã—á–∏—Å–ª–µ–Ω–∏—è —Å—Ä–µ–¥–Ω–µ–≥–æ —Ä–∞—Å—Å—Ç–æ—è–Ω–∏—è
            int sampleSize = Math.Min(20, points.Count);
            // Only the first 20 points in list order are sampled, so the result depends on input
            // order. Twenty points give 20 x 19 / 2 = 190 distances, and five points give 10.
            var sampledPoints = points.Take(sampleSize).ToList();

            // –í—ã—á–∏—Å–ª—è–µ–º —Å—Ä–µ–¥–Ω–µ–µ —Ä–∞—Å—Å—Ç–æ—è–Ω–∏–µ –º–µ–∂–¥—É —Ç–æ—á–∫–∞–º–∏
            double totalDist = 0;
            int pairsCount = 0;

            for (int i = 0; i < sampledPoints.Count - 1; i++)
            {
                for (int j = i + 1; j < sampledPoints.Count; j++)
                {
                    totalDist += sampledPoints[i].Coordinates.GetDistanceTo(sampledPoints[j].Coordinates);
                    pairsCount++;
                }
            }

            // Mean of all pairwise distances in the sample: for example, points (0, 0), (3, 0) and
            // (0, 4) give (3 + 4 + 5) / 3 = 4.
            return pairsCount > 0 ? totalDist / pairsCount : 1.0;
        }

        private void VerifyMappingGeometry(List<PointData> referencePoints, List<PointData> testPoints)
        {
            // The checks below compare index-aligned lists, so null, empty or unequal-length input
            // is logged and skipped. Nothing in this method alters the lists.
            if (referencePoints == null || testPoints == null || referencePoints.Count == 0 || testPoints.Count == 0 || referencePoints.Count != testPoints.Count)
            {
                Log.Warning($"–ù–µ–≤–æ–∑–º–æ–∂–Ω–æ –ø—Ä–æ–≤–µ—Ä–∏—Ç—å –≥–µ–æ–º–µ—Ç—Ä–∏—é —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π: –ø—É—Å—Ç–æ–π –∏–ª–∏ –Ω–µ—Å–æ–≤–ø–∞–¥–∞—é—â–∏–π –Ω–∞–±–æ—Ä —Ç–æ—á–µ–∫",
                    "PointPairing");
                return;
            }

            try
            {
                Log.Debug("–ü—Ä–æ–≤–µ—Ä–∫–∞ –≥–µ–æ–º–µ—Ç—Ä–∏–∏ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π...", "PointPairing");

                // –í—ã—á–∏—Å–ª—è–µ–º –≥—Ä–∞–Ω–∏—Ü—ã —ç—Ç–∞–ª–æ–Ω–Ω—ã—Ö —Ç–æ—á–µ–∫
                double refMinX = referencePoints.Min(p => p.Coordinates.X);
                double refMaxX = referencePoints.Max(p => p.Coordinates.X);
                double refMinY = referencePoints.Min(p => p.Coordinates.Y);
                double refMaxY = referencePoints.Max(p => p.Coordinates.Y);

                // –í—ã—á–∏—Å–ª—è–µ–º –≥—Ä–∞–Ω–∏—Ü—ã —Ç–µ—Å—Ç–æ–≤—ã—Ö —Ç–æ—á–µ–∫
                double testMinX = testPoints.Min(p => p.Coordinates.X);
                double testMaxX = testPoints.Max(p => p.Coordinates.X);
                double testMinY = testPoints.Min(p => p.Coordinates.Y);
                double testMaxY = testPoints.Max(p => p.Coordinates.Y);

                // –í—ã—á–∏—Å–ª—è–µ–º –º–∞—Å—à—Ç–∞–± –∫–∞–∂–¥–æ–≥–æ –Ω–∞–±–æ—Ä–∞
                double refWidth = refMaxX - refMinX;
                double refHeight = refMaxY - refMinY;

                double testWidth = testMaxX - testMinX;
                double testHeight = testMaxY - testMinY;

                // –ü—Ä–æ–≤–µ—Ä—è–µ–º, —á—Ç–æ —Ä–∞–∑–º–µ—Ä—ã –Ω–µ –Ω—É–ª–µ–≤—ã–µ, —á—Ç–æ–±—ã –∏–∑–±–µ–∂–∞—Ç—å –¥–µ–ª–µ–Ω–∏—è –Ω–∞ –Ω–æ–ª—å
                if (refWidth <= 0 || refHeight <= 0 || testWidth <= 0 || testHeight <= 0)
                {
                    // A set whose points share one X or one Y value has zero width or height,
                    // which would make the ratios below divide by zero, so the check stops here.
                    Log.Warning($"–ù–µ–≤–æ–∑–º–æ–∂–Ω–æ –ø—Ä–æ–≤–µ—Ä–∏—Ç—å –≥–µ–æ–º–µ—Ç—Ä–∏—é —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π: –Ω—É–ª–µ–≤–æ–π —Ä–∞–∑–º–µ—Ä –≥—Ä–∞–Ω–∏—Ü —Ç–æ—á–µ–∫",
                        "PointPairing");
                    return;
                }

                Log.Debug($"–ì—Ä–∞–Ω–∏—Ü—ã —ç—Ç–∞–ª–æ–Ω–Ω—ã—Ö —Ç–æ—á–µ–∫: ({refMinX:F3}, {refMinY:F3}) - ({refMaxX:F3}, {refMaxY:F3})", "PointPairing");
                Log.Debug($"–ì—Ä–∞–Ω–∏—Ü—ã —Ç–µ—Å—Ç–æ–≤—ã—Ö —Ç–æ—á–µ–∫: ({testMinX:F3}, {testMinY:F3}) - ({testMaxX:F3}, {testMaxY:F3})", "PointPairing");

                // Per-axis ratio of the test bounding box to the reference one. For example,
                // widths 10 and 20 give X = 2, heights 5 and 5 give Y = 1, and their gap of 1.0
                // exceeds 0.1, so a warning is written.
                double refScaleX = testWidth / refWidth;
                double refScaleY = testHeight / refHeight;

                Log.Debug($"–ú–∞—Å—à—Ç–∞–±: X={refScaleX:F4}, Y={refScaleY:F4}", "PointPairing");

                if (Math.Abs(refScaleX - refScaleY) > 0.1)
                {
                    Log.Warning($"–†–∞–∑–ª–∏—á–∏–µ –º–∞—Å—à—Ç–∞–±–æ–≤ –ø–æ –æ—Å—è–º (X={refScaleX:F4}, Y={refScaleY:F4})", "PointPairing");
                }

                double avgResidual = referencePoints.Average(p => p.Residual);
                double maxResidual = referencePoints.Max(p => p.Residual);

                Log.Debug($"–°—Ä–µ–¥–Ω—è—è –æ—à–∏–±–∫–∞: {avgResidual:F6}, –º–∞–∫—Å. –æ—à–∏–±–∫–∞: {maxResidual:F6}", "PointPairing");

                // Outliers are residuals above twice the mean. Residuals 1, 1 and 4 average 2 and
                // give a bound of 4; 4 is not above it, so none is flagged. Residuals 1, 1 and 7
                // average 3 and flag the 7.
                var outliers = referencePoints.Where(p => p.Residual > avgResidual * 2).ToList();
                if (outliers.Count > 0)
                {
                    Log.Warning($"–ù–∞–π–¥–µ–Ω–æ {outliers.Count} —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Å –±–æ–ª—å—à–æ–π –æ—à–∏–±–∫–æ–π", "PointPairing");

                    foreach (var point in outliers)
                    {
                        Log.Warning($"  –¢–æ—á–∫–∞ {point.Id}: –æ—à–∏–±–∫–∞ {point.Residual:F6} (–ø–æ—Ä–æ–≥ {avgResidual * 2:F6})", "PointPairing");
                    }
                }

                Log.Debug("–ü—Ä–æ–≤–µ—Ä–∫–∞ –≥–µ–æ–º–µ—Ç—Ä–∏–∏ –∑–∞–≤–µ—Ä—à–µ–Ω–∞", "PointPairing");
            }
            catch (Exception ex)
            {
                Log.Warning($"–û—à–∏–±–∫–∞ –ø—Ä–∏ –ø—Ä–æ–≤–µ—Ä–∫–µ –≥–µ–æ–º–µ—Ç—Ä–∏–∏ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π: {ex.Message}",
                    "PointPairing");
            }
        }


        #region –í—Å–ø–æ–º–æ–≥–∞—Ç–µ–ª—å–Ω—ã–µ –º–µ—Ç–æ–¥—ã

        /// <summary>
        /// –ö–æ–Ω—Å–∏—Å—Ç–µ–Ω—Ç–Ω—ã–π —Ö—ç—à –¥–ª—è —Ü–µ–ø–æ—á–∫–∏ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–æ–≤:
        /// —Ñ–æ—Ä–º–∏—Ä—É–µ—Ç —Ö—ç—à –Ω–∞ –æ—Å–Ω–æ–≤–µ ID —Ç–æ—á–µ–∫ –≤ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–∞—Ö.
        /// </summary>
        private int ComputeConsistentHash(TriangleChain chain)
        {
            // Folds Ids in a fixed order: for each triangle pair in chain order, reference Point1
            // to Point3 and then test Point1 to Point3. Because * binds tighter than ^, each step
            // is (hash * 397) ^ id; starting from 0, Ids 5 then 7 give 5 and then 1985 ^ 7 = 1990.
            // In the default unchecked context the multiplication wraps on overflow instead of
            // throwing, and equal chain contents in equal order give equal values.
            int hash = 0;
            foreach (var pair in chain.Triangles)
            {
                var refTri = pair.Item1;
                var testTri = pair.Item2;

                // –î–æ–±–∞–≤–ª—è–µ–º ID —Ç–æ—á–µ–∫ —ç—Ç–∞–ª–æ–Ω–Ω–æ–≥–æ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–∞ (–≤—Å–µ–≥–¥–∞ –≤ –æ–¥–Ω–æ–º –∏ —Ç–æ–º –∂–µ –ø–æ—Ä—è–¥–∫–µ)
                hash = hash * 397 ^ refTri.Point1.Id;
                hash = hash * 397 ^ refTri.Point2.Id;
                hash = hash * 397 ^ refTri.Point3.Id;

                // –î–æ–±–∞–≤–ª—è–µ–º ID —Ç–æ—á–µ–∫ —Ç–µ—Å—Ç–æ–≤–æ–≥–æ —Ç—Ä–µ—É–≥–æ–ª—å–Ω–∏–∫–∞
                hash = hash * 397 ^ testTri.Point1.Id;
                hash = hash * 397 ^ testTri.Point2.Id;
                hash = hash * 397 ^ testTri.Point3.Id;
            }
            return hash;
        }

        private void AddIfNotExists(Dictionary<int, PointData> dict, PointData point)
        {
            // The first point stored for an Id wins; later points with the same Id are ignored
            // even if their coordinates differ.
            if (!dict.ContainsKey(point.Id)) dict[point.Id] = point;
        }

        private void IncrementMappingFrequency(Dictionary<(int, int), int> mappingFrequency, int refId, int testId)
        {
            var key = (refId, testId);
            if (mappingFrequency.ContainsKey(key)) mappingFrequency[key]++; else mappingFrequency[key] = 1;
        }

        private void CheckDuplicateMappings(List<PointData> refPoints, List<PointData> testPoints)
        {
            // Returns at once when ENABLE_DETAILED_LOGGING is false, so no duplicate warning or
            // progress message appears in that mode.
            if (!ENABLE_DETAILED_LOGGING) return;

            // An Id counts as duplicate when it appears more than once in one list, and each such
            // Id is reported once: reference Ids 1, 2, 2, 2 report 2 a single time.
            var duplicateRefIds = refPoints.GroupBy(p => p.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            var duplicateTestIds = testPoints.GroupBy(p => p.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToList();

            if (duplicateRefIds.Any() || duplicateTestIds.Any())
            {
                Log.Warning("–û–±–Ω–∞—Ä—É–∂–µ–Ω—ã –¥—É–±–ª–∏–∫–∞—Ç—ã –≤ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è—Ö!", "PointPairing");

                foreach (var id in duplicateRefIds)
                {
                    ReportProgress($"–î—É–±–ª–∏–∫–∞—Ç —ç—Ç–∞–ª–æ–Ω–Ω–æ–π —Ç–æ—á–∫–∏: ID={id}");
                    Log.Warning($"–î—É–±–ª–∏–∫–∞—Ç REF ID={id}", "PointPairing");
                }

                foreach (var id in duplicateTestIds)
                {
                    ReportProgress($"–î—É–±–ª–∏–∫–∞—Ç —Ç–µ—Å—Ç–æ–≤–æ–π —Ç–æ—á–∫–∏: ID={id}");
                    Log.Warning($"–î—É–±–ª–∏–∫–∞—Ç TEST ID={id}", "PointPairing");
                }
            }
            else
            {
                Log.Debug("–î—É–±–ª–∏–∫–∞—Ç–æ–≤ –≤ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è—Ö –Ω–µ –Ω–∞–π–¥–µ–Ω–æ", "PointPairing");
            }
        }

        #endregion

        // –î–æ–±–∞–≤–ª—è–µ–º —Ü–µ–Ω—Ç—Ä–∞–ª–∏–∑–æ–≤–∞–Ω–Ω–æ–µ –ª–æ–≥–∏—Ä–æ–≤–∞–Ω–∏–µ –ø—Ä–æ–≥—Ä–µ—Å—Å–∞
        private void ReportProgress(string message)
        {
            // Every progress text in the class passes through here. It goes to the debug log and,
            // when there are subscribers, to ProgressChanged with 0 as the second argument of the
            // event args; with no subscribers the ?. call does nothing.
            Log.Debug(message, "PointPairing");

            // –í—ã–∑—ã–≤–∞–µ–º —Å–æ–±—ã—Ç–∏–µ —Ç–æ–ª—å–∫–æ –æ–¥–∏–Ω —Ä–∞–∑
            ProgressChanged?.Invoke(this, new CorrelationUtilities.ProgressEventArgs(message, 0));
        }

        // –î–æ–±–∞–≤–ª—è–µ–º –º–µ—Ç–æ–¥ –¥–ª—è –ª–æ–≥–∏—Ä–æ–≤–∞–Ω–∏—è –≤—Å–µ—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Ç–æ—á–µ–∫ –≤ –æ–¥–æ–º –º–µ—Å—Ç–µ
        private void LogPointMatchingCandidates(
            List<PointData> referencePoints,
            List<PointData> testPoints,
            List<PointData> resultRefPoints,
            List<PointData> resultTestPoints)
        {
            // Diagnostic only: it returns at once when detailed logging is off and never changes
            // the pairs.
            if (!ENABLE_DETAILED_LOGGING) return;

            Log.StartSection("–ê–Ω–∞–ª–∏–∑ –∫–∞–Ω–¥–∏–¥–∞—Ç–æ–≤ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è");
            Log.Info("–ü—Ä–æ–≤–µ—Ä–∫–∞ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π –ø–æ –±–ª–∏–∂–∞–π—à–∏–º —Ç–µ—Å—Ç–æ–≤—ã–º —Ç–æ—á–∫–∞–º", "PointPairing");
            ReportProgress("–ê–Ω–∞–ª–∏–∑ –∫–∞–Ω–¥–∏–¥–∞—Ç–æ–≤ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è...");

            // ToDictionary needs unique test Ids and throws on a repeat; that exception reaches
            // the catch in CorrelatePointSets.
            var testPointsById = testPoints.ToDictionary(p => p.Id, p => p);

            var idMapping = new Dictionary<int, int>();
            // Index i of the two result lists forms one pair; a reference Id listed twice keeps
            // the test Id from its later position.
            for (int i = 0; i < resultRefPoints.Count; i++)
            {
                idMapping[resultRefPoints[i].Id] = resultTestPoints[i].Id;
            }

            int nearestCount = 0;
            int otherCount = 0;

            foreach (var refPoint in referencePoints)
            {
                if (!idMapping.TryGetValue(refPoint.Id, out int mappedTestId))
                {
                    Log.Warning($"REF id={refPoint.Id}: –Ω–µ—Ç —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è", "PointPairing");
                    continue;
                }

                var mappedTestPoint = testPointsById[mappedTestId];
                double mappedDistance = refPoint.Coordinates.GetDistanceTo(mappedTestPoint.Coordinates);
                // The nearest test point is found by sorting the whole test set by raw distance,
                // with no alignment between the sets, which costs one full sort per reference
                // point.
                var nearestTestPoint = testPoints.OrderBy(p => p.Coordinates.GetDistanceTo(refPoint.Coordinates)).First();

                // OrderBy is stable, so when an earlier test point lies at exactly the same
                // distance as the mapped one, it sorts first and the pair is counted as not
                // nearest.
                if (nearestTestPoint.Id == mappedTestId)
                {
                    nearestCount++;
                    Log.Debug($"REF id={refPoint.Id} -> TEST id={mappedTestId}: —Ä–∞—Å—Å—Ç–æ—è–Ω–∏–µ {mappedDistance:F6} (–±–ª–∏–∂–∞–π—à–∞—è)", "PointPairing");
                }
                else
                {
                    otherCount++;
                    double nearestDistance = refPoint.Coordinates.GetDistanceTo(nearestTestPoint.Coordinates);
                    Log.Warning($"REF id={refPoint.Id} -> TEST id={mappedTestId}: —Ä–∞—Å—Å—Ç–æ—è–Ω–∏–µ {mappedDistance:F6} (–Ω–µ –±–ª–∏–∂–∞–π—à–∞—è)", "PointPairing");
                    Log.Warning($"  –ë–ª–∏–∂–∞–π—à–∞—è —Ç–æ—á–∫–∞: TEST id={nearestTestPoint.Id} (—Ä–∞—Å—Å—Ç–æ—è–Ω–∏–µ {nearestDistance:F6})", "PointPairing");
                    Log.Debug("  –ö–æ–æ—Ä–¥–∏–Ω–∞—Ç—ã:", "PointPairing");
                    Log.Debug($"    REF {refPoint.Id}: ({refPoint.Coordinates.X:F4}, {refPoint.Coordinates.Y:F4})", "PointPairing");
                    Log.Debug($"    TEST {mappedTestId}: ({mappedTestPoint.Coordinates.X:F4}, {mappedTestPoint.Coordinates.Y:F4})", "PointPairing");
                    Log.Debug($"    NEAREST {nearestTestPoint.Id}: ({nearestTestPoint.Coordinates.X:F4}, {nearestTestPoint.Coordinates.Y:F4})", "PointPairing");
                }
            }

            Log.Info($"–ò—Ç–æ–≥: {nearestCount} —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π —Å –±–ª–∏–∂–∞–π—à–µ–π —Ç–æ—á–∫–æ–π, {otherCount} —Å –¥—Ä—É–≥–æ–π —Ç–æ—á–∫–æ–π", "PointPairing");
            Log.EndSection("–ê–Ω–∞–ª–∏–∑ –∫–∞–Ω–¥–∏–¥–∞—Ç–æ–≤ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏—è");
        }

        // –î–æ–±–∞–≤–ª—è–µ–º –º–µ—Ç–æ–¥ –¥–ª—è –¥–æ–ø–æ–ª–Ω–∏—Ç–µ–ª—å–Ω–æ–≥–æ –ø–æ–∏—Å–∫–∞ —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π
        private (List<PointData>, List<PointData>) FindAdditionalPointMatchings(
            List<PointData> referencePoints,
            List<PointData> testPoints,
            List<PointData> existingRefPoints,
            List<PointData> existingTestPoints)
        {
            // Revisits each existing pair and may swap its test partner for a free test point that
            // lies closer to the reference point once the test set is moved by the transform
            // fitted to those pairs. The pair count and the reference side of each pair stay the
            // same.
            Log.StartSection("–ü–æ–∏—Å–∫ –¥–æ–ø–æ–ª–Ω–∏—Ç–µ–ª—å–Ω—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π");
            Log.Info($"–ü—Ä–æ–≤–µ—Ä–∫–∞ {existingRefPoints.Count} —Å—É—â–µ—Å—Ç–≤—É—é—â–∏—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π", "PointPairing");

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            var resultRefPoints = new List<PointData>(existingRefPoints);
            var resultTestPoints = new List<PointData>(existingTestPoints);
            // Test Ids held by any pair. A candidate must lie outside this set or be the pair's
            // current partner.
            var usedTestIds = new HashSet<int>(resultTestPoints.Select(p => p.Id));
            // Distances are measured with the test points placed in the reference frame by the pairs found so far.
            var placed = TriangleChainUtility.ApplyTransformation(testPoints,
                TriangleChainUtility.ComputeTransformation(existingRefPoints, existingTestPoints, ApplyScale)).ToDictionary(p => p.Id);

            bool improved = false;
            int improvedCount = 0;

            for (int i = 0; i < resultRefPoints.Count; i++)
            {
                var refPoint = resultRefPoints[i];
                var testPoint = resultTestPoints[i];

                // Candidates are the free test points plus the pair's current partner, ranked by
                // the distance from the reference point to their placed position. When the current
                // partner ranks first, the pair is left alone.
                var candidate = testPoints
                    .Where(p => !usedTestIds.Contains(p.Id) || p.Id == testPoint.Id)
                    .OrderBy(p => placed[p.Id].Coordinates.GetDistanceTo(refPoint.Coordinates))
                    .First();

                if (candidate.Id == testPoint.Id)
                    continue;

                double currentDistance = refPoint.Coordinates.GetDistanceTo(placed[testPoint.Id].Coordinates);
                double newDistance = refPoint.Coordinates.GetDistanceTo(placed[candidate.Id].Coordinates);

                // A swap needs at least a 5% gain: with a current distance of 1.00, a new 0.96 is
                // not enough while 0.94 replaces it. The negated form also rejects the swap when
                // either distance is NaN.
                if (!(newDistance < currentDistance * 0.95))
                    continue;

                Log.Debug($"–ù–∞–π–¥–µ–Ω–∞ –Ω–æ–≤–∞—è –ª—É—á—à–∞—è –ø–∞—Ä–∞ –¥–ª—è REF {refPoint.Id}: —Ç–µ–∫—É—â–∞—è TEST {testPoint.Id}, —Ä–∞—Å—Å—Ç–æ—è–Ω–∏–µ {currentDistance:F6}", "PointPairing");
                Log.Debug($"  –ù–æ–≤–∞—è TEST {candidate.Id}, —Ä–∞—Å—Å—Ç–æ—è–Ω–∏–µ {newDistance:F6}, —É–ª—É—á—à–µ–Ω–∏–µ {1 - newDistance / currentDistance:P1}", "PointPairing");

                // The freed Id becomes available to later pairs in this loop and the new one is
                // blocked, so a later pair cannot take the Id just assigned here.
                usedTestIds.Remove(testPoint.Id);
                usedTestIds.Add(candidate.Id);

                // The stored residual is measured to the placed position, while the new test point
                // is built from the candidate's own coordinates.
                resultTestPoints[i] = new PointData(candidate) { Residual = newDistance };
                resultRefPoints[i] = new PointData(refPoint) { Residual = newDistance };

                improved = true;
                improvedCount++;
            }

            stopwatch.Stop();

            if (improved)
            {
                Log.Info($"–£–ª—É—á—à–µ–Ω–æ {improvedCount} —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π –∑–∞ {stopwatch.ElapsedMilliseconds} –º—Å", "PointPairing");

                double avgResidual = resultRefPoints.Average(p => p.Residual);
                double maxResidual = resultRefPoints.Max(p => p.Residual);
                Log.Debug($"–ü–æ—Å–ª–µ —É–ª—É—á—à–µ–Ω–∏—è —Å—Ä–µ–¥–Ω—è—è –æ—à–∏–±–∫–∞: {avgResidual:F6}, –º–∞–∫—Å. –æ—à–∏–±–∫–∞: {maxResidual:F6}", "PointPairing");

                Log.EndSection("–ü–æ–∏—Å–∫ –¥–æ–ø–æ–ª–Ω–∏—Ç–µ–ª—å–Ω—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π");
                return (resultRefPoints, resultTestPoints);
            }

            Log.Info($"–£–ª—É—á—à–µ–Ω–∏–π –Ω–µ –Ω–∞–π–¥–µ–Ω–æ ({stopwatch.ElapsedMilliseconds} –º—Å)", "PointPairing");
            Log.EndSection("–ü–æ–∏—Å–∫ –¥–æ–ø–æ–ª–Ω–∏—Ç–µ–ª—å–Ω—ã—Ö —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π");
            // When no swap happens, the caller's own list objects are returned rather than the
            // working lists.
            return (existingRefPoints, existingTestPoints);
        }

        /// <summary>
        /// –§–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º: —Å–æ–ø–æ—Å—Ç–∞–≤–ª—è–µ—Ç –∫–∞–∂–¥—É—é —ç—Ç–∞–ª–æ–Ω–Ω—É—é —Ç–æ—á–∫—É —Å –±–ª–∏–∂–∞–π—à–µ–π —Å–≤–æ–±–æ–¥–Ω–æ–π —Ç–µ—Å—Ç–æ–≤–æ–π
        /// </summary>
        private (List<PointData>, List<PointData>) FindUnmatchedPointsAndMap(
            List<PointData> referencePoints,
            List<PointData> testPoints)
        {
            // Empty or null input returns two empty lists before any section is opened, so there
            // is no EndSection to match.
            if (referencePoints == null || testPoints == null || referencePoints.Count == 0 || testPoints.Count == 0)
            {
                Log.Warning("–ü—É—Å—Ç—ã–µ –Ω–∞–±–æ—Ä—ã —Ç–æ—á–µ–∫ –¥–ª—è —Ñ–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º–∞", "PointPairing");
                return (new List<PointData>(), new List<PointData>());
            }

            try
            {
                Log.StartSection("–§–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º");
                Log.Info($"–§–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º: —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–µ –ø–æ –±–ª–∏–∂–∞–π—à–∏–º —Å–æ—Å–µ–¥—è–º (—ç—Ç–∞–ª–æ–Ω–Ω—ã—Ö: {referencePoints.Count}, —Ç–µ—Å—Ç–æ–≤—ã—Ö: {testPoints.Count})", "PointPairing");

                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var resultRef = new List<PointData>();
                var resultTest = new List<PointData>();
                var usedTestIds = new HashSet<int>();

                // Greedy in reference order: each reference point takes the nearest test point not
                // yet used, so an earlier reference point can claim a test point that lies closer
                // to a later one. For example, with references at X = 0 and X = 1 and test points
                // at X = 0.9 and X = 5, the pairs become 0 to 0.9 and 1 to 5.
                foreach (var refPoint in referencePoints)
                {
                    if (refPoint == null)
                    {
                        Log.Warning("–ü—Ä–æ–ø—É—â–µ–Ω–∞ –ø—É—Å—Ç–∞—è —ç—Ç–∞–ª–æ–Ω–Ω–∞—è —Ç–æ—á–∫–∞", "PointPairing");
                        continue;
                    }

                    double bestDistance = double.MaxValue;
                    PointData nearestTest = null;

                    foreach (var testPoint in testPoints)
                    {
                        if (testPoint == null)
                        {
                            Log.Warning("–ü—Ä–æ–ø—É—â–µ–Ω–∞ –ø—É—Å—Ç–∞—è —Ç–µ—Å—Ç–æ–≤–∞—è —Ç–æ—á–∫–∞", "PointPairing");
                            continue;
                        }

                        if (usedTestIds.Contains(testPoint.Id))
                            continue;

                        double dist = refPoint.Coordinates.GetDistanceTo(testPoint.Coordinates);
                        // The strict < keeps the first test point in list order when two lie at
                        // the same distance.
                        if (dist < bestDistance)
                        {
                            bestDistance = dist;
                            nearestTest = testPoint;
                        }
                    }

                    // nearestTest stays null once every test point is used, so when there are more
                    // reference points than test points the extra reference points stay unpaired.
                    if (nearestTest != null)
                    {
                        resultRef.Add(new PointData(refPoint) { Residual = bestDistance });
                        resultTest.Add(new PointData(nearestTest) { Residual = bestDistance });
                        usedTestIds.Add(nearestTest.Id);

                        Log.Debug($"–§–∞–ª–±—ç–∫: {refPoint.Id} -> {nearestTest.Id}, —Ä–∞—Å—Å—Ç–æ—è–Ω–∏–µ {bestDistance:F6}", "PointPairing");
                    }
                }

                double avgResidual = 0;
                double maxResidual = 0;
                if (resultRef.Count > 0)
                {
                    avgResidual = resultRef.Average(p => p.Residual);
                    maxResidual = resultRef.Max(p => p.Residual);
                }

                Log.Debug($"–§–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º –≤—ã–ø–æ–ª–Ω–µ–Ω –∑–∞ {stopwatch.ElapsedMilliseconds} –º—Å, –Ω–∞–π–¥–µ–Ω–æ {resultRef.Count} —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–∏–π", "PointPairing");
                Log.Debug($"–°—Ä–µ–¥–Ω—è—è –æ—à–∏–±–∫–∞: {avgResidual:F6}, –º–∞–∫—Å. –æ—à–∏–±–∫–∞: {maxResidual:F6}", "PointPairing");
                Log.Info($"–§–∞–ª–±—ç–∫: —Å–æ–ø–æ—Å—Ç–∞–≤–ª–µ–Ω–æ {resultRef.Count} –ø–∞—Ä, —Å—Ä–µ–¥–Ω—è—è –æ—à–∏–±–∫–∞ {avgResidual:F6}", "PointPairing");
                Log.FinalMatchSummary(resultRef.Count, avgResidual, maxResidual, "PointPairing");

                Log.EndSection("–§–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º");
                return (resultRef, resultTest);
            }
            catch (Exception ex)
            {
                Log.Error($"–û—à–∏–±–∫–∞ —Ñ–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º–∞: {ex.Message}", "PointPairing");
                if (ex.StackTrace != null)
                {
                    Log.Error($"–°—Ç–µ–∫ –≤—ã–∑–æ–≤–æ–≤: {ex.StackTrace}", "PointPairing");
                }
                Log.EndSection("–§–∞–ª–±—ç–∫-–∞–ª–≥–æ—Ä–∏—Ç–º");
                return (new List<PointData>(), new List<PointData>());
            }
        }

        /// <summary>
        /// –û–±–µ—Å–ø–µ—á–∏–≤–∞–µ—Ç –æ–¥–∏–Ω–∞–∫–æ–≤—É—é –¥–ª–∏–Ω—É –æ–±–æ–∏—Ö —Å–ø–∏—Å–∫–æ–≤ —Ç–æ—á–µ–∫
        /// </summary>
        private (List<PointData>, List<PointData>) EnsureEqualLength(List<PointData> list1, List<PointData> list2)
        {
            // –û–ø—Ä–µ–¥–µ–ª—è–µ–º —Ä–∞–∑–º–µ—Ä –∫–æ—Ä–æ—Ç–∫–æ–≥–æ —Å–ø–∏—Å–∫–∞
            int targetCount = Math.Min(list1.Count, list2.Count);

            // –ï—Å–ª–∏ –¥–ª–∏–Ω–∞ —Å–ø–∏—Å–∫–æ–≤ –æ—Ç–ª–∏—á–∞–µ—Ç—Å—è, —É–æ—Ä–∞—á–∏–≤–∞–µ–º –±–æ–ª–µ–µ –¥–ª–∏–Ω–Ω—ã–π —Å–ø–∏—Å–æ–∫
            if (list1.Count > targetCount) list1 = list1.Take(targetCount).ToList();
            // Trims the longer list from its end: lengths 7 and 5 give two lists of 5 by dropping
            // the last two of the first. A list that is not longer is returned as the same object.
            if (list2.Count > targetCount) list2 = list2.Take(targetCount).ToList();

            return (list1, list2);
        }

        /// <summary>
        /// –ü—Ä–∏–º–µ–Ω—è–µ—Ç –æ–±—Ä–∞—Ç–Ω–æ–µ –ø—Ä–µ–æ–±—Ä–∞–∑–æ–≤–∞–Ω–∏–µ –∫ —Ç–æ—á–∫–∞–º, —á—Ç–æ–±—ã –æ—Ç–æ–±—Ä–∞–∑–∏—Ç—å –Ω–∞ —ç—Ç–∞–ª–æ–Ω–Ω—É—é —Å–∏—Å—Ç–µ–º—É –∫–æ–æ—Ä–¥–∏–Ω–∞—Ç
        /// </summary>
        private List<PointData> ApplyInverseTransformation(List<PointData> points, (double dx, double dy, double scale, double angle) transformation)
        {
            // –ï—Å–ª–∏ –Ω–µ—Ç –º–∞—Å—à—Ç–∞–±–∏—Ä–æ–≤–∞–Ω–∏—è, –ø—Ä–æ—Å—Ç–æ –≤–æ–∑–≤—Ä–∞—â–∞–µ–º –∏—Ö –∫–∞–∫ –µ—Å—Ç—å
            if (Math.Abs(transformation.scale - 1.0) < 0.000001)
                return points;


            // –°–æ–∑–¥–∞–µ–º —Å–ø–∏—Å–æ–∫ –¥–ª—è –ø—Ä–µ–æ–±—Ä–∞–∑–æ–≤–∞–Ω–Ω—ã—Ö —Ç–æ—á–µ–∫
            var result = new List<PointData>();

            // The steps run as: subtract (dx, dy), rotate by minus the angle in radians as
            // Math.Cos and Math.Sin expect, then divide by scale. For example, dx 10, dy 0, angle
            // 0 and scale 2 take (14, 6) to (4, 6) and then to (2, 3). A scale within 1e-6 of 1
            // returns the input list itself, with no shift or rotation.
            double cos = Math.Cos(-transformation.angle);
            double sin = Math.Sin(-transformation.angle);

            foreach (var point in points)
            {
                // –ü—Ä–∏–º–µ–Ω—è–µ–º —Å–º–µ—â–µ–Ω–∏–µ –∫ —Ç–æ—á–∫–µ
                double dx = point.Coordinates.X - transformation.dx;
                double dy = point.Coordinates.Y - transformation.dy;

                // –í—Ä–∞—â–µ–Ω–∏–µ
                double rotatedX = dx * cos - dy * sin;
                // Standard 2D rotation using the cosine and sine of minus the angle computed once
                // before the loop; an angle of pi/2 sends (1, 0) to (0, -1).
                double rotatedY = dx * sin + dy * cos;

                // –ú–∞—Å—à—Ç–∞–±–∏—Ä–æ–≤–∞–Ω–∏–µ
                double x = rotatedX / transformation.scale;
                double y = rotatedY / transformation.scale;

                // Each new point keeps the Id, Status and Residual of its source. Any other
                // PointData member gets whatever the (Id, Point2d) constructor gives it.
                var transformedPoint = new PointData(
                    point.Id,
                    new Point2d(x, y))
                {
                    Status = point.Status,
                    Residual = point.Residual
                };

                result.Add(transformedPoint);
            }

            return result;
        }
    }
}
