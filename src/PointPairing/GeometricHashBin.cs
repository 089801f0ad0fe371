using System.Collections.Generic;
using Proc_Data;

namespace PointPairing
{
    /// <summary>
    /// Base class for geometric hash binning algorithms
    /// </summary>
    /// <typeparam name="TItem">The type of geometric item to be binned</typeparam>
    /// <typeparam name="TBinKey">The type of key used for binning</typeparam>
    public abstract class GeometricHashBin<TItem, TBinKey>
    {
        /// <summary>
        /// Size of each bin used in calculations
        /// </summary>
        public double BinSize { get; set; } = 0.01;
        
        /// <summary>
        /// Flag to indicate whether adjacent bins should be checked
        /// </summary>
        public bool CheckAdjacentBins { get; set; } = true;
        
        /// <summary>
        /// Bins items by their calculated bin key
        /// </summary>
        /// <param name="items">Collection of items to bin</param>
        /// <returns>Dictionary of bins containing the binned items</returns>
        public Dictionary<TBinKey, List<TItem>> BinItems(List<TItem> items)
        {
            // An empty input gives an empty dictionary. Only keys that received at least one item
            // exist.
            var bins = new Dictionary<TBinKey, List<TItem>>();
            
            foreach (var item in items)
            {
                // The key is computed once per item. Items with equal keys share a list, and
                // duplicates are all kept in input order.
                var key = CalculateBinKey(item);
                if (!bins.ContainsKey(key))
                    bins[key] = new List<TItem>();
                    
                bins[key].Add(item);
            }
            
            return bins;
        }
        
        /// <summary>
        /// Calculates the bin key for an item
        /// </summary>
        /// <param name="item">The item to calculate a bin key for</param>
        /// <returns>The bin key for the item</returns>
        protected abstract TBinKey CalculateBinKey(TItem item);
        
        /// <summary>
        /// Gets the keys for bins adjacent to the given bin key
        /// </summary>
        /// <param name="binKey">The bin key to find adjacent bins for</param>
        /// <returns>List of bin keys for adjacent bins</returns>
        public abstract List<TBinKey> GetAdjacentBinKeys(TBinKey binKey);
    }
}
