/*
 * Builds a two-dimensional k-d tree over the coordinates of a list of PointData and answers
 * nearest-point queries against it. The constructor sorts index lists recursively, splitting at
 * each median and alternating between X and Y, so each node holds a position into the original
 * list. The public query methods share one recursive search that carries the best index and
 * distance by reference. Results are positions into that list, and GetPointAtIndex turns them back
 * into PointData.
 */
using Autodesk.AutoCAD.Geometry;
using Proc_Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PointPairing.PointCorrelationModels
{
	public class KdTreeUtility
	{
		/// <summary>
		/// One tree entry: the median point at its level, its position in the source list, and the
		/// axis that splits its two subtrees.
		/// </summary>
		private class Node
		{
			public int Index { get; set; }
			public Point2d Point { get; set; }
			public Node Left { get; set; }
			public Node Right { get; set; }
			public int Axis { get; set; } // 0 for X-axis, 1 for Y-axis
		}

		private Node Root;
		/// <summary>
		/// Nodes store positions into this list, so its order and count must stay as they were at
		/// construction.
		/// </summary>
		private List<PointData> _points;

		public KdTreeUtility(List<PointData> points)
		{
			_points = points;
			var indices = Enumerable.Range(0, points.Count).ToList();
			Root = BuildTree(indices, 0);
		}

		private Node BuildTree(List<int> indices, int depth)
		{
			if (indices.Count == 0)
				return null;

			int axis = depth % 2;
			indices.Sort((a, b) => axis == 0
				? _points[a].Coordinates.X.CompareTo(_points[b].Coordinates.X)
				: _points[a].Coordinates.Y.CompareTo(_points[b].Coordinates.Y));

			// For five indices the median is 2, leaving two indices in each subtree; for four it
			// is 2, leaving two on the left and one on the right.
			int median = indices.Count / 2;
			int medianIndex = indices[median];
			Node node = new Node
			{
				Index = medianIndex,
				Point = _points[medianIndex].Coordinates,
				Axis = axis,
				Left = BuildTree(indices.GetRange(0, median), depth + 1),
				Right = BuildTree(indices.GetRange(median + 1, indices.Count - median - 1), depth + 1)
			};

			return node;
		}

		public int FindNearest(Point2d target)
		{
			// An empty list gives a null root, so -1 comes back unchanged.
			int bestIndex = -1;
			double bestDistance = double.MaxValue;
			Search(Root, target, ref bestIndex, ref bestDistance);
			return bestIndex;
		}

		public int FindNearestWithinDistance(Point2d target, double maxDistance)
		{
			Log.Debug($"Searching for nearest point to ({target.X}, {target.Y}) within {maxDistance} units", "KdTreeUtility");
			int bestIndex = -1;
			double bestDistance = double.MaxValue;
			Search(Root, target, ref bestIndex, ref bestDistance);
			Log.Debug($"Best distance: {bestDistance}, Best index: {bestIndex}", "KdTreeUtility");
			// The full search runs first and the limit is applied afterwards; a distance exactly
			// equal to maxDistance still counts as a match.
			return bestDistance <= maxDistance ? bestIndex : -1;
		}

		public PointData GetPointAtIndex(int index)
		{
			if (index >= 0 && index < _points.Count)
				return _points[index];
			throw new ArgumentOutOfRangeException("Invalid index");
		}

		private void Search(Node node, Point2d target, ref int bestIndex, ref double bestDistance)
		{
			if (node == null)
			{
				Log.Trace("Reached null node", "KdTreeUtility");
				return;
			}

			Log.Trace($"Visiting node: ({node.Point.X}, {node.Point.Y}), Index: {node.Index}", "KdTreeUtility");

			double dx = node.Point.X - target.X;
			double dy = node.Point.Y - target.Y;
			double distance = Math.Sqrt(dx * dx + dy * dy);
			// Strict less-than keeps the first node found when two points are equally close.
			if (distance < bestDistance)
			{
				Log.Trace($"New best distance found: {distance}, Index: {node.Index}", "KdTreeUtility");
				bestDistance = distance;
				bestIndex = node.Index;
			}

			Node bestChild, otherChild;
			double delta;
			if (node.Axis == 0)
			{
				delta = target.X - node.Point.X;
				// Targets below the split go left, matching the build, where the left subtree
				// holds entries sorted before the median.
				bestChild = delta < 0 ? node.Left : node.Right;
				otherChild = delta < 0 ? node.Right : node.Left;
			}
			else
			{
				delta = target.Y - node.Point.Y;
				bestChild = delta < 0 ? node.Left : node.Right;
				otherChild = delta < 0 ? node.Right : node.Left;
			}

			Search(bestChild, target, ref bestIndex, ref bestDistance);

			// The far side can only hold a closer point if the splitting line is nearer than the
			// current best distance.
			if (Math.Abs(delta) < bestDistance)
			{
				Search(otherChild, target, ref bestIndex, ref bestDistance);
			}
		}
	}
}
