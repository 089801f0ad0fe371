/*
 * Lets the user mark selected rating points as removed or forced and keeps the rating point
 * display, buttons and tab header in step with the controller's test points.
 * UpdateRatingPointsDisplay first calls SetStatusAfterAnalyze, which enables the analysis button
 * and enables Include, Remove and Force only when rows are selected and iteration results exist.
 * It then reloads point data unless clearing, checks drawing labels and shows the count of
 * included points in the tab header. Each menu handler reads Id from the selected grid rows,
 * changes the matching test point in _procController's list, logs the resulting status counts and
 * refreshes only if something changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Proc;
using Proc_Data;

namespace ProcUI
{
	public partial class ProcMainControl : UserControl
	{
		/// <summary>
		/// Unless clear is true, point data is reloaded after the grid is cleared. Any exception is
		/// logged and rethrown to the caller.
		/// </summary>
		private void UpdateRatingPointsDisplay(bool clear)
		{
			try
			{
				Log.Info($"UpdateRatingPointsDisplay called with clear={clear}", "ProcMainControl");
				// Passing true re-enables the analysis button and recomputes the button states;
				// that step clears the grid too, before the clear on the next line.
				SetStatusAfterAnalyze(true);
				ClearCurrentRatingPointsGrid();
				var hasResults = HasIterationResults();
				if (clear) { UpdateStatus("Rating points display reset."); }
				else { UpdateStatus("Rating points updated."); RefreshPointData(); }
				// A false result only raises a warning box; the method goes on, so the header is
				// still updated.
				if (!CheckAndShowDrawingLabels())
				{
					Log.Warning("Drawing labels NOT occurring.", "ProcMainControl");
					MessageBox.Show("No drawing labels were found that match the project's point names.", "Drawing Labels Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
				}
				var testPoints = _procController.GetCorelTestPoints();
				// Only points whose IsIncluded is true are counted, and a null list gives 0: three
				// points with two included yields "Test Points (2)".
				var rpCount = testPoints?.Count(tp => tp.IsIncluded) ?? 0;
				// The header always shows the current count, zero included.
				if (tabPointAnalysis != null)
				{
					tabPointAnalysis.Header = $"Test Points ({rpCount})";
				}
			}
			catch (Exception ex)
			{
				Log.Error("Error updating rating points display: " + ex.Message, "ProcMainControl");
				throw;
			}
		}

		/// <summary>
		/// Each of the three status buttons needs at least one selected row and iteration results,
		/// so two selected rows with no results leave all three disabled.
		/// </summary>
		private void SetStatusAfterAnalyze(bool analyzeDone)
		{
			try
			{
				Log.Info($"SetStatusAfterAnalyze called with analyzeDone={analyzeDone}", "ProcMainControl");

				// Get results BEFORE clearing them
				var results = _procController.GetIterationResults();
				var hasResults = HasIterationResults();

				// With false, the button is disabled and its tooltip and status text are left as
				// they were.
				btnStartAnalysis.IsEnabled = analyzeDone;
				if (analyzeDone)
				{
					btnStartAnalysis.ToolTip = "Recalculate regardless of whether the points have changed";
					UpdateStatus("Analysis complete.");
				}

				ClearCurrentRatingPointsGrid();
				// Refreshing makes the grid regenerate its view from its items so rows reflect
				// current values.
				dgPoints.Items.Refresh();

				// Only enable buttons if we have results
				var selectedCount = dgPoints.SelectedItems?.Count ?? 0;
				btnInclude.IsEnabled = selectedCount > 0 && hasResults;
				btnRemove.IsEnabled = selectedCount > 0 && hasResults;
				btnForce.IsEnabled = selectedCount > 0 && hasResults;
				Log.Debug($"SetStatusAfterAnalyze complete - IncludeEnabled={selectedCount > 0}", "ProcMainControl");
			}
			catch (Exception ex)
			{
				Log.Error("Error updating rating points display after analysis: " + ex.Message, "ProcMainControl");
				throw;
			}
		}

		/// <summary>
		/// Per-row failures are logged and the loop moves on; any outer failure is shown in a
		/// message box rather than rethrown.
		/// </summary>
		private void mnuRemove_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Log.Info("mnuRemove_Click called", "PointSelection");
				var refresh = false;
				var selectedItems = dgPoints.SelectedItems;
				Log.Info($"Selected items count: {selectedItems.Count}", "PointSelection");
				var testPoints = _procController.GetCorelTestPoints();
				if (testPoints == null)
				{
					Log.Error("Test points are null. Cannot update point statuses.", "PointSelection");
					return;
				}
				foreach (var item in selectedItems)
				{
					try
					{
						// Rows are read by reflection, so any row type with an int Id property
						// works; a missing property or non-int value throws, and the inner catch
						// logs it and skips that row.
						var pointId = (int)item.GetType().GetProperty("Id").GetValue(item);
						Log.Info($"Processing item with ID: {pointId}", "PointSelection");
						// The match is made in the controller's list, so the change lands on the
						// shared test point and not only on the grid row.
						var testPoint = testPoints.Find(tp => tp.Id == pointId);
						if (testPoint != null)
						{
							Log.Info($"Found test point with ID: {pointId}, Current Status: {testPoint.Status}", "PointSelection");
							// Points already Removed are skipped and do not set refresh.
							if (testPoint.Status != PointStatus.Removed)
							{
								testPoint.Status = PointStatus.Removed;
								// Try to update the property if it exists (for WPF binding)
								try { item.GetType().GetProperty("Status")?.SetValue(item, PointStatus.Removed); } catch { }
								refresh = true;
								Log.Info($"Updated status for point ID: {pointId} to Removed", "PointSelection");
							}
						}
						else
						{
							Log.Warning($"Test point not found for ID: {pointId}", "PointSelection");
						}
					}
					catch (Exception ex)
					{
						Log.Error("Error processing selected item: " + ex.Message, "PointSelection");
					}
				}
				Log.Info("Test points after modification:", "PointSelection");
				int includedCount = 0;
				int removedCount = 0;
				int forcedCount = 0;
				// Only these three statuses are tallied; any other value is not counted.
				foreach (var tp in testPoints)
				{
					if (tp.Status == PointStatus.Included) includedCount++;
					else if (tp.Status == PointStatus.Removed) removedCount++;
					else if (tp.Status == PointStatus.Forced) forcedCount++;
				}
				Log.Info($"Point status counts - Included: {includedCount}, Removed: {removedCount}, Forced: {forcedCount}", "PointSelection");
				// The header and data are reloaded only when at least one point actually changed.
				if (refresh)
				{
					Log.Info("Point statuses changed, refreshing display", "PointSelection");
					UpdateTestPointsTabHeader();
					RefreshPointData();
				}
				else
				{
					Log.Warning("No point statuses were changed", "PointSelection");
				}
			}
			catch (Exception ex)
			{
				Log.Error("mnuRemove_Click failed: " + ex.Message, "PointSelection");
				Log.Error("Stack trace: " + ex.StackTrace, "PointSelection");
				MessageBox.Show("Remove operation failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Follows the same flow as the remove handler but sets Forced, with the same per-row and
		/// outer error handling.
		/// </summary>
		private void mnuForce_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Log.Info("mnuForce_Click called", "PointSelection");
				var refresh = false;
				var selectedItems = dgPoints.SelectedItems;
				Log.Info($"Selected items count: {selectedItems.Count}", "PointSelection");
				var testPoints = _procController.GetCorelTestPoints();
				if (testPoints == null)
				{
					Log.Error("Test points are null. Cannot update point statuses.", "PointSelection");
					return;
				}
				foreach (var item in selectedItems)
				{
					try
					{
						var pointId = (int)item.GetType().GetProperty("Id").GetValue(item);
						Log.Info($"Processing item with ID: {pointId}", "PointSelection");
						var testPoint = testPoints.Find(tp => tp.Id == pointId);
						if (testPoint != null)
						{
							Log.Info($"Found test point with ID: {pointId}, Current Status: {testPoint.Status}", "PointSelection");
							// Selecting one Included and one Forced point changes only the first,
							// and refresh still becomes true.
							if (testPoint.Status != PointStatus.Forced)
							{
								testPoint.Status = PointStatus.Forced;
								// Try to update the property if it exists (for WPF binding)
								try { item.GetType().GetProperty("Status")?.SetValue(item, PointStatus.Forced); } catch { }
								refresh = true;
								Log.Info($"Updated status for point ID: {pointId} to Forced", "PointSelection");
							}
						}
						else
						{
							Log.Warning($"Test point not found for ID: {pointId}", "PointSelection");
						}
					}
					catch (Exception ex)
					{
						Log.Error("Error processing selected item: " + ex.Message, "PointSelection");
					}
				}
				Log.Info("Test points after modification:", "PointSelection");
				int includedCount = 0;
				int removedCount = 0;
				int forcedCount = 0;
				foreach (var tp in testPoints)
				{
					if (tp.Status == PointStatus.Included) includedCount++;
					else if (tp.Status == PointStatus.Removed) removedCount++;
					else if (tp.Status == PointStatus.Forced) forcedCount++;
				}
				Log.Info($"Point status counts - Included: {includedCount}, Removed: {removedCount}, Forced: {forcedCount}", "PointSelection");
				if (refresh)
				{
					Log.Info("Point statuses changed, refreshing display", "PointSelection");
					UpdateTestPointsTabHeader();
					RefreshPointData();
				}
				else
				{
					Log.Warning("No point statuses were changed", "PointSelection");
				}
			}
			catch (Exception ex)
			{
				Log.Error("mnuForce_Click failed: " + ex.Message, "PointSelection");
				Log.Error("Stack trace: " + ex.StackTrace, "PointSelection");
				// The error is shown and not rethrown, so it never leaves the event handler.
				MessageBox.Show("Force operation failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}
}
