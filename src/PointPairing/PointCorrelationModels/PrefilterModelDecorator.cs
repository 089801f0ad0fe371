using Proc_Data;
using System;
using System.Collections.Generic;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// Decorator that adds prefiltering capability to any existing point correlation model.
    /// Implements both point-based and line-based interfaces depending on the decorated model.
    /// </summary>
    public class PrefilterModelDecorator : IPointCorrelationModel.ILineBasedPointCorrelationModel, IPointCorrelationModel
    {
        /// <summary>
        /// Both the point and line paths call into this instance, and the numbering properties are
        /// stored on it.
        /// </summary>
        private readonly IPointCorrelationModel _decoratedModel;
        /// <summary>
        /// Holds the filter settings and the statistics of the last run, so a new call replaces
        /// what LastRunStatistics reports.
        /// </summary>
        private readonly PrefilterCoordinator _prefilterCoordinator;

        /// <summary>
        /// Wraps a model so that its inputs pass through the prefilter first.
        /// </summary>
        public PrefilterModelDecorator(IPointCorrelationModel decoratedModel, PrefilterCoordinator prefilterCoordinator)
        {
            _decoratedModel = decoratedModel ?? throw new ArgumentNullException(nameof(decoratedModel));
            _prefilterCoordinator = prefilterCoordinator ?? new PrefilterCoordinator();
            _decoratedModel.ProgressChanged += DecoratedModel_ProgressChanged;
        }

        /// <summary>
        /// Name of this decorated model.
        /// </summary>
        public string Name => _decoratedModel.Name + " (Prefiltered)";

        /// <summary>
        /// Description of this decorated model.
        /// </summary>
        public string Description => _decoratedModel.Description + " Uses grid-based voting to filter out outliers before final alignment.";

        /// <summary>
        /// Raised only through the two forwarding handlers below, which pass on the wrapped model's
        /// progress arguments.
        /// </summary>
        public event EventHandler<ProgressEventArgs> ProgressChanged;

        /// <summary>
        /// Gets the wrapped point correlation model.
        /// </summary>
        public IPointCorrelationModel DecoratedModel => _decoratedModel;

        /// <summary>
        /// Gets or sets the numbering option for point matching.
        /// </summary>
        public PointNumberingOption NumberingOption
        {
            // Numbering is not stored here; reads and writes go straight to the wrapped model, so
            // a change made through either object is seen by both.
            get => _decoratedModel.NumberingOption;
            set => _decoratedModel.NumberingOption = value;
        }

        /// <summary>
        /// Gets or sets the starting number for auto-numbering.
        /// </summary>
        public int AutoNumberingStartValue
        {
            get => _decoratedModel.AutoNumberingStartValue;
            set => _decoratedModel.AutoNumberingStartValue = value;
        }

        /// <summary>
        /// Gets or sets the filter level.
        /// </summary>
        public PrefilterLevel FilterLevel
        {
            // Filter settings live in the coordinator, not in the wrapped model, so the wrapped
            // model has no view of them.
            get => _prefilterCoordinator.FilterLevel;
            set => _prefilterCoordinator.FilterLevel = value;
        }

        /// <summary>
        /// Gets or sets the bin size for grid cells.
        /// </summary>
        public double BinSize
        {
            get => _prefilterCoordinator.BinSize;
            set => _prefilterCoordinator.BinSize = value;
        }

        /// <summary>
        /// Gets or sets the minimum matches required per bin to keep points/lines.
        /// </summary>
        public int MinMatchesRequired
        {
            get => _prefilterCoordinator.MinMatchesRequired;
            set => _prefilterCoordinator.MinMatchesRequired = value;
        }

        /// <summary>
        /// Gets or sets the distance tolerance for pairing (in units).
        /// </summary>
        public double DistanceTolerance
        {
            get => _prefilterCoordinator.DistanceTolerance;
            set => _prefilterCoordinator.DistanceTolerance = value;
        }

        /// <summary>
        /// Gets or sets the minimum points required to enable filtering.
        /// </summary>
        public int MinPointsForFiltering
        {
            // Below this count the coordinator decides whether filtering runs at all.
            get => _prefilterCoordinator.MinPointsForFiltering;
            set => _prefilterCoordinator.MinPointsForFiltering = value;
        }

        /// <summary>
        /// Gets statistics from the last prefiltering operation.
        /// </summary>
        public PrefilterStatistics LastRunStatistics => _prefilterCoordinator.LastRunStatistics;

        /// <summary>
        /// Correlates points using the decorated model with prefiltering applied.
        /// </summary>
        public (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(
            List<PointData> referencePoints, List<PointData> testPoints)
        {
            // The coordinator, not this class, calls the wrapped model, so the filtered point
            // lists never pass through here. Whatever the coordinator returns is returned as is.
            return _prefilterCoordinator.ApplyPrefilterToModel(_decoratedModel, referencePoints, testPoints);
        }

        /// <summary>
        /// Correlates point sets using line information with prefiltering applied.
        /// Falls back to point-based filtering if the decorated model doesn't support lines.
        /// </summary>
        public (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(
            List<PointData> referencePoints, List<PointData> testPoints,
            List<PointLine> referenceLines, List<PointLine> testLines)
        {
            // If decorated model supports lines, apply line filtering
            if (_decoratedModel is IPointCorrelationModel.ILineBasedPointCorrelationModel lineBasedModel)
            {
                // Apply prefiltering to lines instead of just points
                var lineTolerances = 0.01; // Use minimal tolerance for line filtering
                // Only the lines are filtered here; referencePoints and testPoints go to the
                // wrapped model unchanged. The 0.01 passed in is a separate value from
                // DistanceTolerance, so changing DistanceTolerance does not affect this path.
                var (filteredRefLines, filteredTestLines) = _prefilterCoordinator.ApplyPrefilterToLines(
                    referenceLines, testLines, lineTolerances);

                // Call decorated model with filtered lines
                return lineBasedModel.CorrelatePointSets(referencePoints, testPoints, filteredRefLines, filteredTestLines);
            }
            else
            {
                // Decorated model doesn't support lines - fall back to point filtering
                return _prefilterCoordinator.ApplyPrefilterToModel(_decoratedModel, referencePoints, testPoints);
            }
        }

        #region Event Handler Forwarding

        private void DecoratedModel_ProgressChanged(object sender, ProgressEventArgs e)
        {
            // Passes this decorator as the sender, not the wrapped model, so subscribers see the
            // object they attached to.
            ProgressChanged?.Invoke(this, e);
        }


        private void DecoratedModel_LiveFeedback(object sender, ProgressEventArgs e)
        {
            // Raises the same ProgressChanged event as the progress handler, so subscribers cannot
            // tell live feedback apart from progress updates by event alone.
            ProgressChanged?.Invoke(this, e);
        }

        #endregion
    }
}
