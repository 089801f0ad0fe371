/*
 * Builds the KD-tree options dialog, either empty or pre-filled. The constructor that takes values
 * chains to the default one, so InitializeComponent creates the named controls before they are
 * written. It then stores each argument in its property and mirrors it into the matching control.
 */
using System.Windows;

namespace ProcUI
{
    /// <summary>
    /// Dialog for configuring KD-Tree correlation strategy options
    /// </summary>
    public partial class KDTreeOptionsDialog : Window
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public KDTreeOptionsDialog()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Constructor with initial values
        /// </summary>
        public KDTreeOptionsDialog(
            double distanceThreshold,
            double overlapRatio,
            int maxPointsToConsider,
            bool useAdaptiveRadius,
            double adaptiveRadiusFactor) : this()
        {
            DistanceThreshold = distanceThreshold;
            OverlapRatio = overlapRatio;
            MaxPointsToConsider = maxPointsToConsider;
            UseAdaptiveRadius = useAdaptiveRadius;
            AdaptiveRadiusFactor = adaptiveRadiusFactor;
            
            // Initialize UI
            DistanceThresholdTextBox.Text = DistanceThreshold.ToString();
            // The default ToString is used, so the current culture decides the decimal separator
            // shown in the boxes.
            OverlapRatioTextBox.Text = OverlapRatio.ToString();
            MaxPointsTextBox.Text = MaxPointsToConsider.ToString();
            (UseAdaptiveRadius ? AdaptiveRadiusRadioButton : FixedRadiusRadioButton).IsChecked = true;
            AdaptiveRadiusFactorTextBox.Text = AdaptiveRadiusFactor.ToString();
        }

    }
}
