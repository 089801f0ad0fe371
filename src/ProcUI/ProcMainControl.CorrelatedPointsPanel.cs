/*
 * Supports the correlated-points panel of the main control: it gives a short label for a
 * correlation model, writes comparison statistics for a reference and a test point set into a
 * caller's StringBuilder, clears the viewports, and keeps the two correlated-point lists selected
 * at the same row. The lists pair points by index, so row i of the reference list matches row i of
 * the test list. Selecting a row in either list drives the residual text, the highlight and the
 * reject-button state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Proc_Data;

namespace ProcUI
{
    /// <summary>
    /// Interaction logic for ProcMainControl.xaml
    /// </summary>
    public partial class ProcMainControl : UserControl
    {
        #region Cache Operations

        // Helper method to get a short model type name for the given algorithm
        private string ExtractModelType(PointPairing.PointCorrelationModels.IPointCorrelationModel model)
        {
            // A null model gets its own label rather than throwing on GetType.
            if (model == null) return "NoAlgorithm";

            // Uses the runtime class name without namespace, so any subclass gets its own name
            // rather than a base-class label.
            var typeName = model.GetType().Name;

            // Handle special cases
            if (typeName == "HybridPointPairingAlgorithm")
                return "DisplacementThreshold";
            if (typeName == "MyPointPairingEngine")
                return "SteppingCloudToCloud";
            if (typeName == "FromImport")
                return "FromImport";

            // For other algorithms, just return the type name
            return typeName;
        }

        #endregion

        #region Calculated Cache Methods

        private void CalculateQualityStats(System.Text.StringBuilder stats, List<PointData> refPoints, List<PointData> testPoints)
        {
            // Fewer than three points in either set leaves the StringBuilder untouched.
            if (refPoints.Count < 3 || testPoints.Count < 3) return;

            // Any exception from the helpers is turned into one error line appended after whatever
            // lines were already written.
            try
            {
                // Averages the distance over every unordered pair of points, so cost grows with
                // the square of the point count.
                double refMeanDistance = CalculateMeanDistance(refPoints);
                double testMeanDistance = CalculateMeanDistance(testPoints);

                // Example: a reference mean of 3.0 and a test mean of 1.5 give a ratio of 2.0.
                double localDensityRatio = refMeanDistance / testMeanDistance;
                // Density is points per bounding-box area; 10 points spread over a 2 by 5 box give
                // 1.0.
                double refDensity = refPoints.Count / CalculateConvexHullArea(refPoints);
                double testDensity = testPoints.Count / CalculateConvexHullArea(testPoints);

                double globalDensityRatio = refDensity / testDensity;
                // Returns 0 when the two sets differ in size, because it compares points by
                // matching index.
                double structureDensityMatch = CalculateStructureDensityMatch(refPoints, testPoints);

                stats.AppendLine($"Ref Mean Distance: {refMeanDistance:F4}");
                stats.AppendLine($"Test Mean Distance: {testMeanDistance:F4}");
                stats.AppendLine($"Local Density Ratio: {localDensityRatio:F4}");
                stats.AppendLine($"Global Density Ratio: {globalDensityRatio:F4}");
                stats.AppendLine($"Structure Match: {structureDensityMatch:F4}");

                double refMinX = refPoints.Min(p => p.Coordinates.X);
                double refMaxX = refPoints.Max(p => p.Coordinates.X);
                double refAvgX = refPoints.Average(p => p.Coordinates.X);
                // Holds the standard deviation of the reference X values, not their max minus min.
                double refRangeX = CalculateStandardDeviation(refPoints.Select(p => p.Coordinates.X));

                stats.AppendLine();
                stats.AppendLine("--- Ref X Distribution ---");
                stats.AppendLine($"Min X: {refMinX:F4}");
                stats.AppendLine($"Max X: {refMaxX:F4}");
                stats.AppendLine($"Avg X: {refAvgX:F4}");
                stats.AppendLine($"Std Dev X: {refRangeX:F4}");
            }
            catch (Exception ex)
            {
                stats.AppendLine($"Error calculating quality metrics: {ex.Message}");
            }
        }

        private double CalculateMeanDistance(List<PointData> points)
        {
            // Also keeps the division below from running with a count of zero.
            if (points.Count < 2) return 0;

            double totalDistance = 0;
            int count = 0;

            for (int i = 0; i < points.Count - 1; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    totalDistance += points[i].Coordinates.GetDistanceTo(points[j].Coordinates);
                    count++;
                }
            }

            return totalDistance / count;
        }

        private double CalculateConvexHullArea(List<PointData> points)
        {
            // Returning 1 makes the caller's count divided by area equal the count itself.
            if (points.Count < 3) return 1;

            double minX = points.Min(p => p.Coordinates.X);
            double maxX = points.Max(p => p.Coordinates.X);
            double minY = points.Min(p => p.Coordinates.Y);
            double maxY = points.Max(p => p.Coordinates.Y);

            // Use bounding box area as approximation for convex hull area
            double area = (maxX - minX) * (maxY - minY);
            return area;
        }

        private double CalculateStructureDensityMatch(List<PointData> refPoints, List<PointData> testPoints)
        {
            // Pairs point i of one set with point i of the other, so equal counts are required.
            if (refPoints.Count != testPoints.Count || refPoints.Count < 3) return 0;

            var localMatches = new List<double>();

            for (int i = 0; i < refPoints.Count - 1; i++)
            {
                for (int j = i + 1; j < refPoints.Count; j++)
                {
                    double refDistance = refPoints[i].Coordinates.GetDistanceTo(refPoints[j].Coordinates);
                    double testDistance = testPoints[i].Coordinates.GetDistanceTo(testPoints[j].Coordinates);

                    // Pairs where either distance is zero are skipped, so coincident points do not
                    // add a zero or divide by zero.
                    if (refDistance > 0 && testDistance > 0)
                    {
                        // Smaller over larger keeps each ratio in (0, 1]; distances 2 and 4 give
                        // 0.5 whichever set is larger.
                        double localRatio = Math.Min(refDistance, testDistance) / Math.Max(refDistance, testDistance);
                        localMatches.Add(localRatio);
                    }
                }
            }

            // If every pair was skipped the list is empty and Average throws;
            // CalculateQualityStats catches that.
            return localMatches.Average();
        }

        #endregion

        private void ClearViewports()
        {
            try
            {
                // Failures are logged rather than thrown, so callers can clear the viewports
                // without their own error handling.
                GraphicsCoordinator.Instance.ClearGraphics();
                Log.Debug("Viewports cleared", "PROC_UI");
            }
            catch (Exception ex)
            {
                Log.Error($"Error clearing viewports: {ex.Message}", "PROC_UI");
            }
        }

        #region Correlated Points Panel

        private void lvCorrelatedRefPoints_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The test list is updated to the same row as the reference list.
            SyncListViewSelection(lvCorrelatedRefPoints, lvCorrelatedTestPoints);
        }

        private void lvCorrelatedTestPoints_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SyncListViewSelection(lvCorrelatedTestPoints, lvCorrelatedRefPoints);
        }

        private void SyncListViewSelection(ListView sourceListView, ListView targetListView)
        {
            try
            {
                // The target list must hold an item at the source's index, and a cleared source
                // selection (index -1) skips syncing.
                if (sourceListView.SelectedIndex >= 0 && targetListView.Items.Count > sourceListView.SelectedIndex)
                {
                    // Temporarily remove event handlers to prevent infinite loop
                    targetListView.SelectionChanged -= lvCorrelatedRefPoints_SelectionChanged;
                    // Setting SelectedIndex below would raise the target's SelectionChanged, which
                    // would call back into this method.
                    targetListView.SelectionChanged -= lvCorrelatedTestPoints_SelectionChanged;

                    // Sync the selections
                    targetListView.SelectedIndex = sourceListView.SelectedIndex;
                    targetListView.ScrollIntoView(targetListView.SelectedItem);

                    // Restore event handlers
                    targetListView.SelectionChanged += (targetListView == lvCorrelatedRefPoints) ?
                        lvCorrelatedRefPoints_SelectionChanged : lvCorrelatedTestPoints_SelectionChanged;

                    // Update pair residual display
                    UpdateSelectedPairResidual();
                }

                // Zoom to selected point
                HighlightCorrelatedPair();
                // Highlight and button state refresh even when the selection could not be synced.
                UpdateRejectPairButtonState();
            }
            catch (Exception ex)
            {
                // Errors only go to debug output, so the user sees no message.
                System.Diagnostics.Debug.WriteLine($"Error syncing list view selection: {ex.Message}");
            }
        }

        private void UpdateSelectedPairResidual()
        {
            // Both lists must have a selection; after a successful sync they point at the same
            // pair.
            var selectedRef = lvCorrelatedRefPoints.SelectedItem as PointData;
            var selectedTest = lvCorrelatedTestPoints.SelectedItem as PointData;

            if (selectedRef != null && selectedTest != null)
            {
                // Use the residual from the reference point data
                txtSelectedPairResidual.Text = selectedRef.Residual.ToString("F4");
            }
            else
            {
                // Shown when either list has no selection.
                txtSelectedPairResidual.Text = "N/A";
            }
        }
        #endregion
    }
}
