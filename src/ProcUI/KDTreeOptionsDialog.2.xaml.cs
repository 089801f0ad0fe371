using System.Windows;

namespace ProcUI
{
    /// <summary>
    /// Dialog for configuring KD-Tree correlation strategy options
    /// </summary>
    public partial class KDTreeOptionsDialog : Window
    {
        /// <summary>
        /// Gets or sets the maximum distance threshold
        /// </summary>
        public double DistanceThreshold { get; set; }
        
        /// <summary>
        /// Gets or sets the minimum overlap ratio
        /// </summary>
        public double OverlapRatio { get; set; }
        
        /// <summary>
        /// Gets or sets the maximum number of points to consider per set
        /// </summary>
        public int MaxPointsToConsider { get; set; }
        
        /// <summary>
        /// Gets or sets whether to use adaptive radius
        /// </summary>
        public bool UseAdaptiveRadius { get; set; }
        
        /// <summary>
        /// Gets or sets the factor for calculating adaptive radius
        /// </summary>
        public double AdaptiveRadiusFactor { get; set; }
        
        /// <summary>
        /// Default constructor
        /// </summary>
        public KDTreeOptionsDialog()
        {
            // InitializeComponent must run first, since the other constructor writes into the
            // named controls.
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
            // The properties hold the incoming values until OK replaces them, so after a cancel
            // they still equal the inputs.
            DistanceThreshold = distanceThreshold;
            OverlapRatio = overlapRatio;
            MaxPointsToConsider = maxPointsToConsider;
            UseAdaptiveRadius = useAdaptiveRadius;
            AdaptiveRadiusFactor = adaptiveRadiusFactor;
            
            // Initialize UI
            txtDistanceThreshold.Text = DistanceThreshold.ToString();
            // Numbers use the current culture, matching the culture TryParse uses when reading
            // them back.
            txtOverlapRatio.Text = OverlapRatio.ToString();
            txtMaxPointsToConsider.Text = MaxPointsToConsider.ToString();
            chkUseAdaptiveRadius.IsChecked = UseAdaptiveRadius;
            txtAdaptiveRadiusFactor.Text = AdaptiveRadiusFactor.ToString();
        }
        
        /// <summary>
        /// Event handler for OK button click
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate values
            if (!double.TryParse(txtDistanceThreshold.Text, out double distanceThreshold) || distanceThreshold <= 0)
            {
                // The distance must parse and be greater than zero; the first failing field stops
                // validation and keeps the dialog open.
                MessageBox.Show("Please enter a valid positive number for Distance Threshold.", 
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // The overlap ratio lies in (0, 1]: 0 is rejected and exactly 1 is accepted.
            if (!double.TryParse(txtOverlapRatio.Text, out double overlapRatio) || 
                overlapRatio <= 0 || overlapRatio > 1)
            {
                MessageBox.Show("Please enter a valid overlap ratio between 0 and 1.", 
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // The maximum point count must be a positive integer.
            if (!int.TryParse(txtMaxPointsToConsider.Text, out int maxPointsToConsider) || maxPointsToConsider <= 0)
            {
                MessageBox.Show("Please enter a valid positive number for Maximum Points.", 
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // The radius factor lies in (0, 1] and is checked even when adaptive radius is off.
            if (!double.TryParse(txtAdaptiveRadiusFactor.Text, out double adaptiveRadiusFactor) || 
                adaptiveRadiusFactor <= 0 || adaptiveRadiusFactor > 1)
            {
                MessageBox.Show("Please enter a valid adaptive radius factor between 0 and 1.", 
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Set property values
            DistanceThreshold = distanceThreshold;
            // Properties change only after every check passes, so a failed OK leaves them as they
            // were.
            OverlapRatio = overlapRatio;
            MaxPointsToConsider = maxPointsToConsider;
            UseAdaptiveRadius = chkUseAdaptiveRadius.IsChecked == true;
            AdaptiveRadiusFactor = adaptiveRadiusFactor;
            
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
