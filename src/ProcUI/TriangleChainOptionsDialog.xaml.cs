using System.Windows;
using System.Windows.Controls;

namespace ProcUI
{
    /// <summary>
    /// Dialog for configuring triangle chain correlation strategy options
    /// </summary>
    public partial class TriangleChainOptionsDialog : Window
    {
        /// <summary>
        /// Gets or sets whether triangle binning is enabled
        /// </summary>
        public bool TriangleBinningEnabled { get; set; }
        
        /// <summary>
        /// Gets or sets the bin size for triangle descriptors
        /// </summary>
        public double BinSize { get; set; }
        
        /// <summary>
        /// Gets or sets whether to check adjacent bins in addition to the exact bin
        /// </summary>
        public bool CheckAdjacentBins { get; set; }
        
        /// <summary>
        /// Gets or sets the angle similarity threshold for comparing triangle descriptors
        /// </summary>
        public double AngleSimilarityThreshold { get; set; }
        
        /// <summary>
        /// Gets or sets the minimum consecutive triangles required to count as a valid chain
        /// </summary>
        public int MinChainLength { get; set; }
        
        /// <summary>
        /// Default constructor
        /// </summary>
        public TriangleChainOptionsDialog()
        {
            // InitializeComponent must run first, since the other constructor writes into the
            // named controls.
            InitializeComponent();
        }
        
        /// <summary>
        /// Constructor with initial values
        /// </summary>
        public TriangleChainOptionsDialog(
            bool triangleBinningEnabled, 
            double binSize, 
            bool checkAdjacentBins,
            double angleSimilarityThreshold,
            int minChainLength) : this()
        {
            // The properties hold the incoming values until OK replaces them, so after a cancel
            // they still equal the inputs.
            TriangleBinningEnabled = triangleBinningEnabled;
            BinSize = binSize;
            CheckAdjacentBins = checkAdjacentBins;
            AngleSimilarityThreshold = angleSimilarityThreshold;
            MinChainLength = minChainLength;
            
            // Initialize UI
            chkTriangleBinning.IsChecked = TriangleBinningEnabled;
            // Numbers use the current culture, matching the culture TryParse uses when reading
            // them back.
            txtBinSize.Text = BinSize.ToString();
            chkCheckAdjacentBins.IsChecked = CheckAdjacentBins;
            txtAngleSimilarityThreshold.Text = AngleSimilarityThreshold.ToString();
            txtMinChainLength.Text = MinChainLength.ToString();
        }
        
        /// <summary>
        /// Event handler for OK button click
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate values
            if (!double.TryParse(txtBinSize.Text, out double binSize) || binSize <= 0)
            {
                // Bin size must parse and be greater than zero; the first failing field stops
                // validation and keeps the dialog open.
                MessageBox.Show("Please enter a valid positive number for Bin Size.", 
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Any positive threshold is accepted; no upper bound is checked.
            if (!double.TryParse(txtAngleSimilarityThreshold.Text, out double threshold) || threshold <= 0)
            {
                MessageBox.Show("Please enter a valid positive number for Angle Similarity Threshold.", 
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // A chain needs at least three triangles; 2 or a non-integer is rejected.
            if (!int.TryParse(txtMinChainLength.Text, out int minChainLength) || minChainLength < 3)
            {
                MessageBox.Show("Please enter a valid integer value greater than or equal to 3 for Minimum Chain Length.", 
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Set property values
            TriangleBinningEnabled = chkTriangleBinning.IsChecked == true;
            // Properties change only after every check passes, so a failed OK leaves them as they
            // were.
            BinSize = binSize;
            CheckAdjacentBins = chkCheckAdjacentBins.IsChecked == true;
            AngleSimilarityThreshold = threshold;
            MinChainLength = minChainLength;
            
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
