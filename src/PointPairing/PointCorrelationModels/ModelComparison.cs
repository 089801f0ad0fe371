using System;
using System.Collections.Generic;
using Proc_Data;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// A registered model as it took part in ModelRegistry.CompareModels, with the key it is found under.
    /// </summary>
    public interface IComparedModel : IPointCorrelationModel
    {
        string ModelId { get; }
        string ModelName { get; }
    }

    /// <summary>
    /// One model's outcome in ModelRegistry.CompareModels.
    /// </summary>
    public class ModelComparisonResult
    {
        public IComparedModel Model { get; set; }
        public List<(PointData Reference, PointData Test)> Matches { get; set; }
        public int MatchCount => Matches.Count;
        public double AverageResidual { get; set; }

        /// <summary>
        /// Share of the reference points that were matched, in percent.
        /// </summary>
        public double QualityScore { get; set; }
        public double ProcessingTimeMs { get; set; }
    }

    /// <summary>
    /// Passes every call on to the registered model it stands for.
    /// </summary>
    internal class ComparedModel : IComparedModel
    {
        private readonly IPointCorrelationModel _model;

        public ComparedModel(IPointCorrelationModel model)
        {
            _model = model;
        }

        public string ModelId => _model.Name;
        public string ModelName => _model.Name;
        public string Name => _model.Name;
        public string Description => _model.Description;

        public event EventHandler<CorrelationUtilities.ProgressEventArgs> ProgressChanged
        {
            add => _model.ProgressChanged += value;
            remove => _model.ProgressChanged -= value;
        }

        public CorrelationUtilities.PointNumberingOption NumberingOption
        {
            get => _model.NumberingOption;
            set => _model.NumberingOption = value;
        }

        public int AutoNumberingStartValue
        {
            get => _model.AutoNumberingStartValue;
            set => _model.AutoNumberingStartValue = value;
        }

        public (List<PointData> ReferencePoints, List<PointData> TestPoints) CorrelatePointSets(List<PointData> referencePoints, List<PointData> testPoints)
        {
            return _model.CorrelatePointSets(referencePoints, testPoints);
        }
    }
}
