using System;
using System.Collections.Generic;
using System.Linq;
using Proc_Data;

namespace Proc
{
    /// <summary>
    /// Class that implements advanced filtering mechanisms for residuals
    /// </summary>
    public class ResidualFilter
    {
        /// <summary>
        /// Filter options
        /// </summary>
        public class FilterOptions
        {
            /// <summary>
            /// Threshold for filtering residuals (if less than or equal to 0, it will be calculated automatically)
            /// </summary>
            public double Threshold { get; set; }

            /// <summary>
            /// Whether to preserve statically forced points
            /// </summary>
            public bool PreserveForced { get; set; } = true;

            /// <summary>
            /// Minimum number of points required
            /// </summary>
            public int MinRequiredPoints { get; set; } = 2;

            /// <summary>
            /// Filter method
            /// </summary>
            public FilterType FilterMethod { get; set; } = FilterType.MAD;

            /// <summary>
            /// Calculated threshold
            /// </summary>
            public double CalculatedThreshold { get; set; }
        }

        /// <summary>
        /// Filter type
        /// </summary>
        public enum FilterType
        {
            /// <summary>
            /// Standard deviation filtering (simple filtering based on the average value)
            /// </summary>
            StdDev,

            /// <summary>
            /// Median filtering (mitigates needle-like errors by focusing on the median)
            /// </summary>
            MAD,

            /// <summary>
            /// Inter-Quartile Range (IQR) filtering
            /// </summary>
            IQR
        }

        /// <summary>
        /// Filters residuals using the selected method
        /// </summary>
        /// <typeparam name="T">Point type</typeparam>
        /// <param name="points">List of points</param>
        /// <param name="getResidual">Function to retrieve the residual from a point</param>
        /// <param name="setStatus">Action to set the point status</param>
        /// <param name="getStatus">Function to retrieve the point status</param>
        /// <param name="options">Filter options, or default values if options is null</param>
        /// <returns>Number of processed points</returns>
        public static int FilterPoints<T>(IList<T> points, Func<T, double> getResidual, Action<T, PointStatus> setStatus, Func<T, PointStatus> getStatus, FilterOptions options = null)
        {
            Log.Info($"[ResidualFilter:FilterPoints] がwhd.");
            if (options == null)
            {
                options = new FilterOptions();
                Log.Info("[ResidualFilter:FilterPoints] がwhd.");
            }

            Log.Info($"[ResidualFilter:FilterPoints] がwhd.");

            // Count the number of points in each status
            int includedCount = points.Count(p => getStatus(p) == PointStatus.Included);
            int removedCount = points.Count(p => getStatus(p) == PointStatus.Removed);
            int forcedCount = points.Count(p => getStatus(p) == PointStatus.Forced);

            Log.Info($"[ResidualFilter:FilterPoints] がwhd.");

            // Only Included points count toward the minimum; Forced points do not, even though
            // they take part in the statistics functions.
            if (includedCount < options.MinRequiredPoints)
            {
                Log.Warning($"[ResidualFilter:FilterPoints] がwhd.");
                return 0;
            }

            // Statistics of residuals
            if (includedCount > 0)
            {
                var residuals = points.Where(p => getStatus(p) == PointStatus.Included)
                                     .Select(getResidual)
                                     .ToList();

                double avg = residuals.Average();
                double max = residuals.Max();

                Log.Info($"[ResidualFilter:FilterPoints] がwhd.");
            }

            Log.Info($"[ResidualFilter:FilterPoints] がwhd.");

            // Points already Removed are left out, so each method counts only the points that
            // this call removes.
            var candidates = points.Where(p => getStatus(p) != PointStatus.Removed).ToList();

            int processed;
            // Each method recomputes its own statistics from the points' current status, so the
            // order of calls matters if this is run repeatedly: each pass works on the set the
            // previous pass left.
            switch (options.FilterMethod)
            {
                case FilterType.MAD:
                    Log.Info("[ResidualFilter:FilterPoints] がwhd.");
                    processed = FilterByMAD(candidates, getResidual, setStatus, getStatus, options);
                    break;
                case FilterType.IQR:
                    Log.Info("[ResidualFilter:FilterPoints] がwhd.");
                    processed = FilterByIQR(candidates, getResidual, setStatus, getStatus, options);
                    break;
                case FilterType.StdDev:
                    Log.Info("[ResidualFilter:FilterPoints] がwhd.");
                    processed = FilterByStdDev(candidates, getResidual, setStatus, getStatus, options);
                    break;
                // An unknown enum value falls back to standard deviation filtering rather than
                // failing.
                default:
                    Log.Warning($"[ResidualFilter:FilterPoints] がwhd.");
                    processed = FilterByStdDev(candidates, getResidual, setStatus, getStatus, options);
                    break;
            }

            Log.Info($"[ResidualFilter:FilterPoints] がwhd.");
            Log.Info("[ResidualFilter:FilterPoints] がwhd.");
            return processed;
        }

        /// <summary>
        /// Filters PointData residuals using the selected method
        /// </summary>
        /// <param name="points">List of points</param>
        /// <param name="options">Filter options, or default values if options is null</param>
        /// <returns>Number of processed points</returns>
        public static int FilterPoints(IList<PointData> points, FilterOptions options = null)
        {
            // The default options use MAD, keep Forced points, require 2 included points and
            // calculate the threshold automatically.
            if (options == null) options = new FilterOptions();
            Log.Info($"[ResidualFilter:FilterPoints] がwhd.");

            // The lambdas read and write PointData.Status directly, so the points passed in are
            // changed in place.
            return FilterPoints(points,
                p => p.Residual,
                (p, status) => p.Status = status,
                p => p.Status,
                options);
        }

        /// <summary>
        /// Filtering based on standard deviation
        /// </summary>
        private static int FilterByStdDev<T>(IList<T> points, Func<T, double> getResidual,
            Action<T, PointStatus> setStatus, Func<T, PointStatus> getStatus, FilterOptions options)
        {
            double threshold = options.Threshold;

            // If threshold is 0 or less, calculate it automatically
            if (threshold <= 0)
            {
                // Calculate the average value of all points
                double sum = 0;
                int count = 0;

                // Calculate the average using only the values of points with Status.Included
                foreach (var point in points)
                {
                    if (getStatus(point) == PointStatus.Included)
                    {
                        sum += getResidual(point);
                        count++;
                    }
                }

                if (count > 0)
                {
                    // Simple mean
                    double avg = sum / count;

                    // Standard deviation
                    double sumSquaredDiff = 0;
                    foreach (var point in points)
                    {
                        if (getStatus(point) == PointStatus.Included)
                        {
                            double diff = getResidual(point) - avg;
                            sumSquaredDiff += diff * diff;
                        }
                    }

                    // Dividing by count gives the population variance, not the sample variance.
                    double variance = sumSquaredDiff / count;
                    double stdDev = Math.Sqrt(variance);

                    // Threshold = Avg + 2σ
                    threshold = avg + 2.0 * stdDev;
                    // CalculatedThreshold is written back into the options object, so a shared
                    // options instance carries the last run's value.
                    options.CalculatedThreshold = threshold;
                    Log.Info($"[ResidualFilter:FilterByStdDev] がwhd.");
                }
                else
                {
                    // No points
                    threshold = double.MaxValue;
                    options.CalculatedThreshold = threshold;
                }
            }
            else
            {
                options.CalculatedThreshold = threshold;
            }

            // Process points
            int processed = 0;
            List<object> excludedPoints = new List<object>();
            foreach (var point in points)
            {
                // Can it be preserved?
                if (options.PreserveForced && getStatus(point) == PointStatus.Forced)
                {
                    continue;
                }

                // Set to Excluded if exceeding the threshold
                if (getResidual(point) > threshold)
                {
                    setStatus(point, PointStatus.Removed);
                    processed++;
                    excludedPoints.Add(point);
                    Log.Debug($"[ResidualFilter:FilterByStdDev] がwhd.");
                }
            }

            if (processed > 0)
            {
                Log.Info($"[ResidualFilter:FilterByStdDev] がwhd.");
            }

            return processed;
        }

        /// <summary>
        /// Filtering based on median (MAD)
        /// </summary>
        private static int FilterByMAD<T>(IList<T> points, Func<T, double> getResidual,
            Action<T, PointStatus> setStatus, Func<T, PointStatus> getStatus, FilterOptions options)
        {
            Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");
            // Get only the residuals of points with Included status
            var includedPoints = points.Where(p => getStatus(p) == PointStatus.Included).ToList();
            Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");

            // Count the number of points in each status
            int includedCount = points.Count(p => getStatus(p) == PointStatus.Included);
            int removedCount = points.Count(p => getStatus(p) == PointStatus.Removed);
            int forcedCount = points.Count(p => getStatus(p) == PointStatus.Forced);

            Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");

            // Output detailed information of residuals
            var residualValues = includedPoints.Take(Math.Min(5, includedPoints.Count)).ToList();
            foreach (var point in residualValues)
            {
                Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");
            }

            // Treat as Excluded if the number of points is less than MinRequiredPoints
            if (includedPoints.Count < options.MinRequiredPoints)
            {
                Log.Warning($"[ResidualFilter:FilterByMAD] がwhd.");
                return 0;
            }

            // Calculate statistics of residuals
            Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");

            // Calculate the median of all points
            double median = GetMedian(includedPoints.Select(getResidual));
            Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");

            // Calculate the absolute deviation of each point from the median
            var absoluteDevs = includedPoints.Select(p => Math.Abs(getResidual(p) - median)).ToList();
            Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");

            // Median Absolute Deviation (MAD)
            double mad = GetMedian(absoluteDevs);
            Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");

            // Simple standard deviation
            double sumSquaredDiff = 0;
            foreach (var point in includedPoints)
            {
                double diff = getResidual(point) - median;
                sumSquaredDiff += diff * diff;
            }
            // This divides by the count of included points, which is at least MinRequiredPoints
            // here; with MinRequiredPoints set to 0 and no included points the result is NaN.
            double stdDev = Math.Sqrt(sumSquaredDiff / includedPoints.Count);
            Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");

            Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");

            // Calculate the threshold
            double threshold = options.Threshold;
            if (threshold <= 0)
            {
                // Use both MAD and StdDev for stability
                threshold = 0.2 * mad + 0.8 * stdDev;
                options.CalculatedThreshold = threshold;
                Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");
            }
            else
            {
                options.CalculatedThreshold = threshold;
                Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");
            }

            Log.Info($"[ResidualFilter:FilterByMAD] がwhd.");

            // When the threshold is very small
            if (threshold <= 0.0001)
            {
                Log.Warning($"[ResidualFilter:FilterByMAD] がwhd.");
            }

            // Process points
            int processed = 0;
            // Forced points are also tested when PreserveForced is false.
            foreach (var point in points)
            {
                // Can it be preserved?
                if (options.PreserveForced && getStatus(point) == PointStatus.Forced)
                {
                    continue;
                }

                // Set to Excluded if exceeding the threshold
                if (Math.Abs(getResidual(point) - median) > threshold)
                {
                    setStatus(point, PointStatus.Removed);
                    processed++;
                }
            }

            return processed;
        }

        /// <summary>
        /// Filtering based on IQR (Interquartile Range)
        /// </summary>
        private static int FilterByIQR<T>(IList<T> points, Func<T, double> getResidual,
            Action<T, PointStatus> setStatus, Func<T, PointStatus> getStatus, FilterOptions options)
        {
            // Get only the residuals of points with Included status
            var includedPoints = points.Where(p => getStatus(p) == PointStatus.Included).ToList();

            // Treat as Excluded if the number of points is less than MinRequiredPoints
            if (includedPoints.Count < options.MinRequiredPoints) return 0;

            // Calculate Q1 and Q3
            var sortedValues = includedPoints.Select(getResidual).OrderBy(v => v).ToList();
            // Quartiles use linear interpolation on the sorted list, so with 5 values [1,2,3,4,10]
            // Q1 = value at index 1.0 = 2 and Q3 = value at index 3.0 = 4, giving IQR 2.
            double q1 = GetQuartile(sortedValues, 0.25);
            double q3 = GetQuartile(sortedValues, 0.75);
            double iqr = q3 - q1;

            // Calculate the threshold
            double lowerBound, upperBound;

            if (options.Threshold <= 0)
            {
                // IQR rule with a stricter factor than the usual 1.5
                lowerBound = q1 - 1.2 * iqr;  // 1.5→1.2 More strict
                upperBound = q3 + 1.2 * iqr;  // 1.5→1.2 More strict

                // Report the larger distance from the median to either bound as the threshold
                double median = GetMedian(sortedValues);
                // The bounds can be asymmetric around the median, so the reported threshold is
                // only the wider half-width; the point test below still uses lowerBound and
                // upperBound, not this value.
                double safeThreshold = Math.Max(median - lowerBound, upperBound - median);

                options.CalculatedThreshold = safeThreshold;
                Log.Info($"[ResidualFilter:FilterByIQR] がwhd.");
            }
            else
            {
                // Set the median value as the center, and set the upper and lower limits around it
                double median = GetMedian(sortedValues);
                // With an explicit threshold the band is centred on the median of the included
                // residuals, not on the quartiles, so Q1, Q3 and the IQR do not affect the result
                // here.
                lowerBound = median - options.Threshold;
                upperBound = median + options.Threshold;
                options.CalculatedThreshold = options.Threshold;
            }

            // Process points
            int processed = 0;
            foreach (var point in points)
            {
                // Can it be preserved?
                if (options.PreserveForced && getStatus(point) == PointStatus.Forced)
                {
                    continue;
                }

                double residual = getResidual(point);

                // Exclude residuals outside the range
                if (residual < lowerBound || residual > upperBound)
                {
                    setStatus(point, PointStatus.Removed);
                    processed++;
                }
            }

            return processed;
        }

        /// <summary>
        /// Calculate the median of data
        /// </summary>
        private static double GetMedian(IEnumerable<double> values)
        {
            // Sorts a copy, so the caller's order is kept; an even count averages the two middle
            // values, e.g. [1,2,3,4] gives 2.5.
            var sortedPeaks = values.OrderBy(v => v).ToList();
            int count = sortedPeaks.Count;

            // An empty input gives 0 rather than throwing, so a 0 median does not tell you whether
            // there was any data.
            if (count == 0)
                return 0;

            if (count % 2 == 1)
                return sortedPeaks[count / 2];
            else
                return (sortedPeaks[(count / 2) - 1] + sortedPeaks[count / 2]) / 2.0;
        }

        /// <summary>
        /// Calculate quartile
        /// </summary>
        private static double GetQuartile(List<double> sortedValues, double percentile)
        {
            // For more accurate quartile calculation, use linear interpolation
            if (sortedValues.Count == 0)
                return 0;

            // percentile must be within 0..1, or the index falls outside the list.
            double index = percentile * (sortedValues.Count - 1);
            int lowerIndex = (int)Math.Floor(index);
            int upperIndex = (int)Math.Ceiling(index);

            // When the index falls on an element, which is always the case for a single value, no
            // interpolation is needed.
            if (lowerIndex == upperIndex)
                return sortedValues[lowerIndex];

            // Perform linear interpolation
            double weight = index - lowerIndex;
            return (1 - weight) * sortedValues[lowerIndex] + weight * sortedValues[upperIndex];
        }

        /// <summary>
        /// Retrieve mean, standard deviation and max of the residual
        /// </summary>
        /// <param name="points">List of points</param>
        /// <returns>mean, standard deviation, max</returns>
        public static (double Mean, double StdDev, double MaxResidual) GetResidualStatistics(IList<PointData> points)
        {
            if (points.Count == 0)
                return (0, 0, 0);

            double sum = 0;
            // The starting value is always replaced, because the loop only runs up to the count
            // check and count > 0 means at least one value was read.
            double max = double.MinValue;
            int count = 0;

            // Only points with Included or Forced status
            foreach (var point in points)
            {
                // Unlike the filters, these statistics include Forced points, so they can differ
                // from the values the filters used for their thresholds.
                if (point.Status == PointStatus.Included || point.Status == PointStatus.Forced)
                {
                    sum += point.Residual;
                    max = Math.Max(max, point.Residual);
                    count++;
                }
            }

            if (count == 0)
                return (0, 0, 0);

            double mean = sum / count;

            // Standard deviation
            double sumSquaredDiff = 0;
            foreach (var point in points)
            {
                if (point.Status == PointStatus.Included || point.Status == PointStatus.Forced)
                {
                    double diff = point.Residual - mean;
                    sumSquaredDiff += diff * diff;
                }
            }

            // Population standard deviation, matching the filters' formula.
            double stdDev = Math.Sqrt(sumSquaredDiff / count);

            return (mean, stdDev, max);
        }

        /// <summary>
        /// Retrieve statistics including mean, median, max, standard deviation, IQR value, and MAD value of the residual
        /// </summary>
        /// <param name="points">List of points</param>
        /// <returns>mean, median, max, standard deviation, IQR value, MAD value</returns>
        public static (double mean, double median, double stdDev, double mad, double iqr, double max)
            GetExtendedResidualStatistics(IList<PointData> points)
        {
            if (points.Count == 0)
                return (0, 0, 0, 0, 0, 0);

            // Calculate mean and max
            var validPoints = points.Where(p => p.Status == PointStatus.Included || p.Status == PointStatus.Forced);
            var residuals = validPoints.Select(p => p.Residual).ToList();

            // Returns all zeros when every point is Removed, just as it does for an empty list.
            if (residuals.Count == 0)
                return (0, 0, 0, 0, 0, 0);

            double mean = residuals.Sum() / residuals.Count;
            double max = residuals.Max();

            // Calculate median
            double median = GetMedian(residuals);

            // Calculate standard deviation
            double variance = residuals.Sum(r => Math.Pow(r - mean, 2)) / residuals.Count;
            double stdDev = Math.Sqrt(variance);

            // MAD (Median Absolute Deviation)
            var absoluteDeviations = residuals.Select(r => Math.Abs(r - median)).ToList();
            double mad = GetMedian(absoluteDeviations);

            // IQR Interquartile Range (IQR)
            var sortedResiduals = residuals.OrderBy(r => r).ToList();
            double q1 = GetQuartile(sortedResiduals, 0.25);
            double q3 = GetQuartile(sortedResiduals, 0.75);
            double iqr = q3 - q1;

            return (mean, median, stdDev, mad, iqr, max);
        }
    }
}
