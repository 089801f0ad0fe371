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

    }
}
