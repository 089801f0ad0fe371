using System;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace ProcUI
{
    /// <summary>
    /// State of a Procrustes run as shown in the window's status line
    /// </summary>
    public enum ProcStatus
    {
        Ready,
        Running,
        Success,
        Failed
    }

    /// <summary>
    /// State of the window's controls
    /// </summary>
    public enum ControlState
    {
    }

    /// <summary>
    /// Guards for the window's handlers
    /// </summary>
    public static class ErrorHandler
    {
        /// <summary>
        /// True when no drawing is open, so a handler has no points or drawing to work on
        /// </summary>
        public static bool ShouldSkipExecution()
        {
            return Application.DocumentManager.MdiActiveDocument == null;
        }
    }

    /// <summary>
    /// Log sources used by the window
    /// </summary>
    public static class LogCategories
    {
        public const string Config = "Config";
        public const string PointCorrelationUI = "PointCorrelationUI";
    }

    /// <summary>
    /// Option keys of the correlation settings, as the window saves them
    /// </summary>
    public static class ModelConstants
    {
        public const string UseKDTree = "UseKDTree";
        public const string KDTreeSearchDist = "KDTreeMaxDistance";
        public const string UseTriangleChains = "UseTriangleChains";
        public const string AngleThreshold = "AngleSimilarityThreshold";
    }

    /// <summary>
    /// Option keys of the residual filter settings, as the window saves them
    /// </summary>
    public static class FilterModelConstants
    {
        public const string IncludeScale = "IncludeScale";
        public const string Iterations = "AdvancedRefinementIterations";
        public const string ThresholdPercent = "AdvancedRefinementThreshold";
        public const string StartNum = "CustomStartNumber";
    }

    /// <summary>
    /// Option keys of the Procrustes model
    /// </summary>
    public static class ModelOptions
    {
        public const string IncludeScale = FilterModelConstants.IncludeScale;
    }

    /// <summary>
    /// Option keys of the entity point tolerances, as the window saves them
    /// </summary>
    public static class KnownModelPropertyKeys
    {
        public const string DistanceToleranceValue = "RefTolerance";
        public const string TestDistanceToleranceValue = "TestTolerance";
    }

    /// <summary>
    /// Option keys of the correlation strategies and their dialogs
    /// </summary>
    public static class OptionNames
    {
        public static class CommonOptions
        {
            public const string MinimumMatches = "MinMatchesPerBin";
            public const string MinPoints = "MinPointsForAlignment";
            public const string AngleSimilarityThreshold = ModelConstants.AngleThreshold;
            public const string MaxDistance = "DefaultMaxDistance";
        }

        public static class LShapeOptions
        {
            public const string BinSize = "BinSize";
            public const string DistanceTolerance = "DistanceTolerance";
        }

        public static class TriangleChainOptions
        {
            public const string UseTriangleBinning = "UseTriangleBinning";
            public const string BinSize = "TriangleBinSize";
            public const string CheckAdjacentBins = "CheckAdjacentBins";
            public const string MinChainLength = "MinChainLength";
        }

        public static class KDTreeOptions
        {
            public const string DistanceThreshold = ModelConstants.KDTreeSearchDist;
            public const string OverlapRatio = "KDTreeOverlapRatio";
            public const string MaxPointsToConsider = "KDTreeMaxPointsToConsider";
            public const string UseAdaptiveRadius = "KDTreeUseAdaptiveRadius";
            public const string AdaptiveRadiusFactor = "KDTreeAdaptiveRadiusFactor";
        }
    }

    /// <summary>
    /// Clears the pairing lines drawn in the drawing
    /// </summary>
    public static class LineManager
    {
        public static void ClearAllLines()
        {
            GraphicsCoordinator.Instance.ClearGraphics();
        }
    }

    /// <summary>
    /// Lets the correlation code select a model in the window
    /// </summary>
    public static class ModelIntegration
    {
        private static Action<string> _selectModel;

        public static void SetModelSelectionDelegate(Action<string> selectModel)
        {
            _selectModel = selectModel;
        }
    }
}
