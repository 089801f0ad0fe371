namespace PointPairing
{
    /// <summary>
    /// Keys of the model parameter dictionary; each names the model property it sets.
    /// </summary>
    public static class CorrelationConstants
    {
        public const string PARAM_POINT_NUMBERING_OPTION = "PointNumbering";
        public const string PARAM_AUTO_NUMBERING_START_VALUE = "StartNumber";
        public const string NUMBERING_OPTION_PRESERVE = "Preserve";
        public const string NUMBERING_OPTION_CUSTOM = "Custom";

        public const string PARAM_USE_TRIANGLE_CHAINS = "UseTriangleChains";
        public const string PARAM_USE_KDTREE = "UseKDTree";
        public const string PARAM_AP_RATIO_TOLERANCE = "APRatioTolerance";
        public const string PARAM_MIN_CHAIN_LENGTH = "MinChainLength";
        public const string PARAM_APPLY_SCALE = "ApplyScale";
        public const string PARAM_DISTANCE_THRESHOLD = "DistanceThreshold";
        public const string PARAM_ANGLE_SIMILARITY_THRESHOLD = "AngleSimilarityThreshold";
        public const string PARAM_TRIANGLE_BIN_SIZE = "TriangleBinSize";
        public const string PARAM_CHECK_ADJACENT_BINS = "CheckAdjacentBins";
        public const string PARAM_MIN_MAPPING_OCCURRENCES = "MinMappingOccurrences";
        public const string PARAM_RELATIVE_FREQUENCY_THRESHOLD = "RelativeFrequencyThreshold";
        public const string PARAM_MAX_TEST_PER_REF = "MaxTestPerRef";
        public const string PARAM_KDTREE_OVERLAP_RATIO = "KDTreeOverlapRatio";
        public const string PARAM_KDTREE_MAX_POINTS = "KDTreeMaxPointsToConsider";
        public const string PARAM_USE_ADAPTIVE_RADIUS = "KDTreeUseAdaptiveRadius";
        public const string PARAM_ADAPTIVE_RADIUS_FACTOR = "KDTreeAdaptiveRadiusFactor";

        public const string PARAM_DT_QUALITY_TOLERANCE = "QualityTolerance";
        public const string PARAM_USE_CIRCUMCIRCLE = "UseCircumcircle";

        public const string PARAM_CORRESPONDENCE_MODE = "CorrespondenceMode";
        public const string PARAM_USE_INITIAL_THRESHOLD = "UseInitialDistanceThreshold";
        public const string PARAM_OVERLAP_RATIO = "OverlapRatio";
        public const string PARAM_RANSAC_DISTANCE_THRESHOLD = "RansacDistanceThreshold";
        public const string PARAM_ICP_OVERLAP_RATIO = "IcpOverlapRatio";

        public const string PARAM_MIN_MATCH_QUALITY = "MinMatchQuality";
        public const string PARAM_SIDE_RATIO_WEIGHT = "SideRatioWeight";
        public const string PARAM_ANGLE_WEIGHT = "AngleWeight";
        public const string PARAM_MIN_VOTE_COUNT = "MinVoteCount";
        public const string PARAM_KP_SUPPRESS_WEAK_MATCHES = "SuppressWeakMatches";
        public const string PARAM_KP_MIN_TOTAL_VOTE_WEIGHT = "MinTotalVoteWeight";
        public const string PARAM_KP_STRONG_WINNER_RATIO = "StrongWinnerRatio";
    }
}
