using System;
using System.Collections.Generic;
using System.Linq;
using Proc_Data;

namespace PointPairing;

/// <summary>
///     Represents a triangle formed by three points, with properties that can be used for comparison
///     between different triangles.
/// </summary>
public class Triangle
{
    /// <summary>
    /// Each cached value has a matching flag. The flags are never cleared, and the point setters
    /// are private, so a cached value stays valid only while the vertices are set just through
    /// IdentifySmallestAngleFallback before any property is read.
    /// </summary>
    private (double ab, double bc, double ca) _sideLengths;
    private double _area;
    private double _perimeter;
    private double _aPRatio;
    private double _circumcircleRadius;
    private bool _sideLengthsCalculated;
    private bool _areaCalculated;
    private bool _perimeterCalculated;
    private bool _aPRatioCalculated;
    private bool _angleCalculated;
    private bool _hasCircumcircle;

    /// <summary>
    ///     The first point of the triangle.
    /// </summary>
    public PointData Point1 { get; private set; }

    /// <summary>
    ///     The second point of the triangle.
    /// </summary>
    public PointData Point2 { get; private set; }

    /// <summary>
    ///     The third point of the triangle.
    /// </summary>
    public PointData Point3 { get; private set; }

    /// <summary>
    ///     The side lengths of the triangle (ab, bc, ca).
    /// </summary>
    public (double ab, double bc, double ca) SideLengths
    {
        get
        {
            // Side lengths are computed on first access and cached after that.
            if (!_sideLengthsCalculated)
            {
                CalculateSideLengths();
            }

            return _sideLengths;
        }
        private set => _sideLengths = value;
    }

    /// <summary>
    ///     The area of the triangle.
    /// </summary>
    public double Area
    {
        get
        {
            if (!_areaCalculated)
            {
                CalculateArea();
            }

            return _area;
        }
        private set => _area = value;
    }

    /// <summary>
    ///     The perimeter of the triangle.
    /// </summary>
    public double Perimeter
    {
        get
        {
            if (!_perimeterCalculated)
            {
                CalculatePerimeter();
            }

            return _perimeter;
        }
        private set => _perimeter = value;
    }

    /// <summary>
    ///     The area-to-perimeter ratio of the triangle.
    /// </summary>
    public double APRatio
    {
        get
        {
            if (!_aPRatioCalculated)
            {
                CalculateAPRatio();
            }

            return _aPRatio;
        }
        private set => _aPRatio = value;
    }

    /// <summary>
    ///     A score representing the quality of match with another triangle.
    ///     Higher values indicate better match quality.
    /// </summary>
    public double MatchQuality { get; set; }

    /// <summary>
    ///     Collection of triangles that share an edge with this triangle.
    ///     Key is a string representation of the shared edge, value is the adjacent triangle.
    /// </summary>
    public Dictionary<string, Triangle> AdjacentTriangles { get; } = [];

    /// <summary>
    ///     The angles of the triangle in radians (angle1, angle2, angle3).
    /// </summary>
    public (double angle1, double angle2, double angle3) Angles { get; private set; }

    /// <summary>
    ///     The radius of the circumcircle of the triangle.
    /// </summary>
    public double CircumcircleRadius
    {
        get
        {
            if (!_hasCircumcircle)
                CalculateCircumcircle();
            return _circumcircleRadius;
        }
        private set => _circumcircleRadius = value;
    }

    /// <summary>
    ///     The center point of the circumcircle.
    /// </summary>
    public Autodesk.AutoCAD.Geometry.Point2d CircumcircleCenter { get; private set; }

    /// <summary>
    ///     Whether circumcircle properties have been calculated.
    /// </summary>
    public bool HasCircumcircle
    {
        get => _hasCircumcircle;
        private set => _hasCircumcircle = value;
    }

    /// <summary>
    ///     The keypoint P1 – the vertex with the smallest angle.
    /// </summary>
    public PointData KeyPoint { get; private set; }
    /// <summary>
    ///     The angle at the keypoint in radians.
    /// </summary>
    public double KeypointAngle { get; private set; }
    /// <summary>
    ///     SASマッチング用の辺長比。
    /// </summary>
    public double SideRatio { get; private set; }
    /// <summary>
    ///     Original index of keypoint (0, 1, or 2 corresponding to Point1, Point2, or Point3).
    /// </summary>
    public int KeypointIndex { get; private set; }
    /// <summary>
    ///     Points reordered starting from the keypoint.
    /// </summary>
    public PointData[] OrderedPoints { get; private set; }
    /// <summary>
    ///     Side lengths reordered to match the point order.
    /// </summary>
    public double[] OrderedSides { get; private set; }

    /// <summary>
    ///     Creates a triangle whose first vertex is the one with the smallest angle.
    /// </summary>
    public Triangle(PointData p1, PointData p2, PointData p3, bool createCircumcircle)
    {
        OrderedPoints = new PointData[3];
        IdentifySmallestAngleFallback(p1, p2, p3);
        if (createCircumcircle)
            CalculateCircumcircle();
    }

    /// <summary>
    ///     Calculates the circumcircle properties of the triangle.
    ///     The circumcircle is the unique circle that passes through all three vertices of the triangle.
    /// </summary>
    public void CalculateCircumcircle()
    {
        if (HasCircumcircle)
            return;

        var x1 = Point1.Coordinates.X;
        var y1 = Point1.Coordinates.Y;
        var x2 = Point2.Coordinates.X;
        var y2 = Point2.Coordinates.Y;
        var x3 = Point3.Coordinates.X;
        var y3 = Point3.Coordinates.Y;

        // This is twice the signed area of the triangle; its sign depends on vertex order, but
        // dividing both ux and uy by it makes the center independent of orientation.
        var d = 2.0 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));

        // A near-zero determinant means the three points are collinear or coincident, so no finite
        // circumcircle exists; the flag is still set so later calls skip the work, and center and
        // radius keep their defaults of origin and zero.
        if (Math.Abs(d) < 1e-10) // Collinear points
        {
            HasCircumcircle = true;
            return;
        }

        // The center coordinates come from the standard determinant formula. Example: points
        // (0,0), (4,0), (0,3) give d = 24, ux = 2 and uy = 1.5, so the radius is 2.5.
        double ux = (x1 * x1 + y1 * y1) * (y2 - y3) +
                    (x2 * x2 + y2 * y2) * (y3 - y1) +
                    (x3 * x3 + y3 * y3) * (y1 - y2);
        ux /= d;

        double uy = (x1 * x1 + y1 * y1) * (x3 - x2) +
                    (x2 * x2 + y2 * y2) * (x1 - x3) +
                    (x3 * x3 + y3 * y3) * (x2 - x1);
        uy /= d;

        CircumcircleCenter = new Autodesk.AutoCAD.Geometry.Point2d(ux, uy);

        // The radius is measured to Point1 only, since the center is equidistant from all three
        // vertices.
        CircumcircleRadius = Math.Sqrt((ux - x1) * (ux - x1) + (uy - y1) * (uy - y1));
        HasCircumcircle = true;
    }

    /// <summary>
    ///     Determines if a point lies inside this triangle's circumcircle.
    /// </summary>
    /// <param name="point">The point to check.</param>
    /// <returns>True if the point lies inside or on the circumcircle, false otherwise.</returns>
    public bool IsPointInCircumcircle(Autodesk.AutoCAD.Geometry.Point2d point)
    {
        if (!HasCircumcircle)
            CalculateCircumcircle();

        // CalculateCircumcircle always sets the flag, so this branch is reached only if the flag
        // stays false; a collinear triangle passes it with a zero radius, so only a point at the
        // origin tests as inside.
        if (!HasCircumcircle)
            return false;

        var distance = point.GetDistanceTo(CircumcircleCenter);
        // The comparison is inclusive, so a point exactly on the circle counts as inside; no
        // tolerance is applied.
        return distance <= CircumcircleRadius;
    }

    private void CalculateSideLengths()
    {
        double ab = Point1.Coordinates.GetDistanceTo(Point2.Coordinates);
        double bc = Point2.Coordinates.GetDistanceTo(Point3.Coordinates);
        double ca = Point3.Coordinates.GetDistanceTo(Point1.Coordinates);

        SideLengths = (ab, bc, ca);
        _sideLengthsCalculated = true;
    }

    private void CalculateArea()
    {
        // Calculate the triangle area using the cross product formula
        // Triangle area = 0.5 * |AB × AC|
        Area = 0.5 * Math.Abs(
            (Point2.Coordinates.X - Point1.Coordinates.X) * (Point3.Coordinates.Y - Point1.Coordinates.Y) -
            (Point3.Coordinates.X - Point1.Coordinates.X) * (Point2.Coordinates.Y - Point1.Coordinates.Y)
        );
        _areaCalculated = true;
    }

    private void CalculatePerimeter()
    {
        // The perimeter depends on the cached side lengths, so they are filled first if needed.
        if (!_sideLengthsCalculated)
        {
            CalculateSideLengths();
        }

        Perimeter = SideLengths.ab + SideLengths.bc + SideLengths.ca;
        _perimeterCalculated = true;
    }

    private void CalculateAPRatio()
    {
        if (!_areaCalculated)
        {
            CalculateArea();
        }

        if (!_perimeterCalculated)
        {
            CalculatePerimeter();
        }

        // For collinear points the area is zero and the ratio is zero; if all three points
        // coincide the perimeter is zero too, and the ratio becomes NaN.
        APRatio = Area / Perimeter;
        _aPRatioCalculated = true;
    }

    /// <summary>
    ///     Calculates all triangle properties at once.
    /// </summary>
    public void CalculateAllProperties()
    {
        // Each step recomputes unconditionally, so calling this refreshes every cached value, not
        // just the missing ones. Angles and the circumcircle are not included.
        CalculateSideLengths();
        CalculateArea();
        CalculatePerimeter();
        CalculateAPRatio();
    }

    /// <summary>
    ///     Creates a unique hash for an edge between two points.
    /// </summary>
    /// <param name="p1">First point of the edge.</param>
    /// <param name="p2">Second point of the edge.</param>
    /// <returns>A unique hash string for the edge.</returns>
    public static string GetEdgeHash(PointData p1, PointData p2)
    {
        // Create a consistent ordering for the pair of points to ensure same hash regardless of order
        int id1 = Math.Min(p1.Id, p2.Id);
        // Sorting the two IDs makes the key independent of direction, so edge (7,3) and edge (3,7)
        // both give "3_7".
        int id2 = Math.Max(p1.Id, p2.Id);

        return $"{id1}_{id2}";
    }

    /// <summary>
    ///     Determines if this triangle shares an edge with another triangle.
    /// </summary>
    /// <param name="other">The triangle to compare with.</param>
    /// <returns>True if the triangles share an edge, false otherwise.</returns>
    public bool SharesEdgeWith(Triangle other)
    {
        var thisEdges = GetEdges();
        var otherEdges = other.GetEdges();

        foreach (var thisEdge in thisEdges)
        {
            foreach (var otherEdge in otherEdges)
            {
                // Edges are compared by Id in both directions, so a shared edge is found even when
                // the two triangles list its endpoints in opposite order.
                if ((thisEdge.p1.Id == otherEdge.p1.Id && thisEdge.p2.Id == otherEdge.p2.Id) ||
                    (thisEdge.p1.Id == otherEdge.p2.Id && thisEdge.p2.Id == otherEdge.p1.Id))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    ///     Gets the hash of the edge shared with another triangle.
    /// </summary>
    /// <param name="other">The triangle to find a shared edge with.</param>
    /// <returns>The hash of the shared edge, or null if no shared edge exists.</returns>
    public string GetSharedEdgeHash(Triangle other)
    {
        var thisEdges = GetEdges();
        var otherEdges = other.GetEdges();

        foreach (var thisEdge in thisEdges)
        {
            foreach (var otherEdge in otherEdges)
            {
                if ((thisEdge.p1.Id == otherEdge.p1.Id && thisEdge.p2.Id == otherEdge.p2.Id) ||
                    (thisEdge.p1.Id == otherEdge.p2.Id && thisEdge.p2.Id == otherEdge.p1.Id))
                {
                    // Only the first shared edge found is returned; two distinct triangles share
                    // at most one edge, but two triangles on the same three point IDs share all
                    // three.
                    return GetEdgeHash(thisEdge.p1, thisEdge.p2);
                }
            }
        }

        return null;
    }

    /// <summary>
    ///     Checks if a point is one of the three vertices of this triangle.
    /// </summary>
    /// <param name="point">The point to check.</param>
    /// <returns>True if the point is a vertex of this triangle, false otherwise.</returns>
    public bool HasPoint(PointData point)
    {
        return Point1.Id == point.Id || Point2.Id == point.Id || Point3.Id == point.Id;
    }

    /// <summary>
    ///     Returns all edges of the triangle as tuples of points.
    /// </summary>
    /// <returns>A list of tuples, each containing two points that form an edge.</returns>
    public List<(PointData p1, PointData p2)> GetEdges()
    {
        return
        [
            (Point1, Point2),
            (Point2, Point3),
            (Point3, Point1)
        ];
    }

    /// <summary>
    ///     Returns all vertices of the triangle in a list.
    /// </summary>
    /// <returns>A list containing the three points that form the triangle.</returns>
    public List<PointData> GetPoints()
    {
        return [Point1, Point2, Point3];
    }

    /// <summary>
    ///     Gets a string signature for this triangle that is invariant to the order of the points.
    ///     This is used for matching triangles between files.
    /// </summary>
    /// <returns>A string representing the triangle's shape, regardless of point order.</returns>
    public string GetOrderInvariantSignature()
    {
        // Use the sorted side lengths as a signature
        var sortedLengths = new List<double> { SideLengths.ab, SideLengths.bc, SideLengths.ca };
        // Sorting the sides and angles makes the signature the same for any vertex order or mirror
        // image.
        sortedLengths.Sort();

        // Round to a certain precision to account for floating point errors
        // Use angles as a secondary sort for configurations with same side lengths
        var sortedAngles = new List<double> { Angles.angle1, Angles.angle2, Angles.angle3 };
        sortedAngles.Sort();

        // Values are formatted to three decimals, so triangles whose sides differ by less than
        // about 0.0005 can give the same key, while values just across a rounding boundary give
        // different keys. Angles stay zero unless the angles were set first.
        return $"{sortedLengths[0]:F3}_{sortedLengths[1]:F3}_{sortedLengths[2]:F3}_{sortedAngles[0]:F3}_{sortedAngles[1]:F3}_{sortedAngles[2]:F3}";
    }

    /// <summary>
    ///     Compares this triangle with another based on specified property.
    /// </summary>
    /// <param name="other">The triangle to compare with.</param>
    /// <param name="property">The property to use for comparison.</param>
    /// <returns>A value representing the similarity (lower is more similar).</returns>
    public double CompareTo(Triangle other, TriangleComparisonProperty property)
    {
        // Each result is an absolute difference in that property's own units; an unlisted property
        // returns 0, which reads as a perfect match.
        return property switch
        {
            TriangleComparisonProperty.APRatio => Math.Abs(APRatio - other.APRatio),
            TriangleComparisonProperty.Area => Math.Abs(Area - other.Area),
            TriangleComparisonProperty.Perimeter => Math.Abs(Perimeter - other.Perimeter),
            TriangleComparisonProperty.CircumcircleRadius => Math.Abs(CircumcircleRadius - other.CircumcircleRadius),
            _ => 0
        };
    }

    /// <summary>
    ///     Calculates a quality match score with another triangle.
    ///     Higher values indicate better match quality.
    /// </summary>
    /// <param name="other">The triangle to compare with.</param>
    /// <param name="property">The primary property used for comparison.</param>
    /// <param name="tolerance">The tolerance value used in the comparison.</param>
    /// <returns>A quality score between 0 and 1, where 1 is a perfect match.</returns>
    public double CalculateQualityMatch(Triangle other, TriangleComparisonProperty property, double tolerance)
    {
        // Calculate shape similarity (0-1, where 1 is a perfect match)
        var shapeSimilarity = CalculateShapeSimilarity(other);

        // Calculate property-based similarity (0-1, where 1 is a perfect match)
        var propertyDifference = CompareTo(other, property);
        // A difference equal to or above the tolerance gives zero property similarity. Example: a
        // difference of 0.2 with tolerance 1.0 gives 0.8. A tolerance of zero produces infinity or
        // NaN before the clamp.
        var propertySimilarity = 1.0 - propertyDifference / tolerance;

        // Clamp property similarity to 0-1 range
        propertySimilarity = Math.Max(0, Math.Min(1, propertySimilarity));

        // Combine similarities with weights
        // Shape similarity has higher weight as it's more fundamental to the match quality
        return 0.7 * shapeSimilarity + 0.3 * propertySimilarity;
    }

    /// <summary>
    ///     Calculates the shape similarity between this triangle and another.
    ///     Uses the SSS (Side-Side-Side) theorem to determine how close two triangles are in shape.
    /// </summary>
    /// <param name="other">The triangle to compare with.</param>
    /// <returns>A value between 0 and 1, where 1 is a perfect match.</returns>
    public double CalculateShapeSimilarity(Triangle other)
    {
        // Sort the side lengths to ensure proper comparison
        var sides1 = new List<double> { SideLengths.ab, SideLengths.bc, SideLengths.ca };
        var sides2 = new List<double> { other.SideLengths.ab, other.SideLengths.bc, other.SideLengths.ca };

        sides1.Sort();
        sides2.Sort();

        // Calculate normalized differences
        var maxDim = Math.Max(sides1.Max(), sides2.Max());
        // Differences are scaled by the longest side of either triangle, so the score does not
        // depend on drawing units. Example: sides 3,4,5 against 3,4,6 give diffs 0, 0 and 1/6.
        var diff1 = Math.Abs(sides1[0] - sides2[0]) / maxDim;
        var diff2 = Math.Abs(sides1[1] - sides2[1]) / maxDim;
        var diff3 = Math.Abs(sides1[2] - sides2[2]) / maxDim;

        // Check angle similarity for more robust matching
        var angles1 = new List<double> { Angles.angle1, Angles.angle2, Angles.angle3 };
        var angles2 = new List<double> { other.Angles.angle1, other.Angles.angle2, other.Angles.angle3 };
        angles1.Sort();
        angles2.Sort();

        // Angles stay at zero until IdentifySmallestAngleFallback has run, so without it this term
        // reports identical angles for any pair.
        var angleDiff1 = Math.Abs(angles1[0] - angles2[0]);
        var angleDiff2 = Math.Abs(angles1[1] - angles2[1]);
        var angleDiff3 = Math.Abs(angles1[2] - angles2[2]);

        // Convert angle differences to 0-1 scale (π radians = 180 degrees)
        var maxAngleDiff = Math.PI;
        // Each sorted angle difference is at most π, so each normalized term lies between 0 and 1.
        var normalizedAngleDiff1 = angleDiff1 / maxAngleDiff;
        var normalizedAngleDiff2 = angleDiff2 / maxAngleDiff;
        var normalizedAngleDiff3 = angleDiff3 / maxAngleDiff;

        // Calculate overall similarity (averaging the three differences and inverting the result)
        var avgSideDiff = (diff1 + diff2 + diff3) / 3.0;
        var avgAngleDiff = (normalizedAngleDiff1 + normalizedAngleDiff2 + normalizedAngleDiff3) / 3.0;

        // Combine side and angle differences with weights (40% sides, 60% angles)
        var sideSimilarity = 1.0 - avgSideDiff;
        var angleSimilarity = 1.0 - avgAngleDiff;

        // Both parts lie between 0 and 1, so the result is also between 0 and 1 as long as no side
        // is NaN.
        return 0.4 * sideSimilarity + 0.6 * angleSimilarity;
    }

    /// <summary>
    ///     Gets angles of the triangle sorted in ascending order.
    /// </summary>
    /// <returns>Array of three angles sorted from smallest to largest.</returns>
    public double[] GetSortedAngles()
    {
        var angles = new[] { Angles.angle1, Angles.angle2, Angles.angle3 };
        Array.Sort(angles);
        return angles;
    }

    /// <summary>
    ///     Calculates angle similarity between this triangle and another.
    ///     Uses direct comparison of angles for more accurate matching.
    /// </summary>
    /// <param name="other">The triangle to compare with.</param>
    /// <returns>Value between 0 and 1, where 1 is a perfect match.</returns>
    public double CalculateAngleSimilarity(Triangle other)
    {
        var angles1 = GetSortedAngles();
        var angles2 = other.GetSortedAngles();

        // Calculate average absolute difference
        double totalDiff = 0;
        for (int i = 0; i < 3; i++)
        {
            totalDiff += Math.Abs(angles1[i] - angles2[i]);
        }

        // Maximum possible difference would be 3π (180 degrees per angle × 3)
        double maxPossibleDiff = 3 * Math.PI;

        // Normalize and invert (so 1 is perfect match, 0 is worst match)
        return 1.0 - (totalDiff / maxPossibleDiff);
    }
    /// <summary>
    ///     Traces the keypoint identification for this triangle.
    ///     Call this before attempting to match triangles.
    /// </summary>
    public void IdentifyKeypoint()
    {
        // This method only writes a trace message; it does not set KeyPoint, SideRatio or
        // OrderedPoints.
        Log.Trace($"Identifying keypoint for triangle with points {Point1.Id}, {Point2.Id}, {Point3.Id}", nameof(Triangle));
    }

    /// <summary>
    ///     Calculates similarity between this triangle and another using the SAS approach.
    /// </summary>
    /// <param name="other">The triangle to compare with.</param>
    /// <param name="sideRatioWeight">Weight for side ratio comparison (default 0.4).</param>
    /// <param name="angleWeight">Weight for angle comparison (default 0.6).</param>
    /// <returns>Quality score between 0-1, where 1 is a perfect match.</returns>
    public double CalculateSASQuality(Triangle other, double sideRatioWeight = 0.4, double angleWeight = 0.6)
    {
        // Make sure both triangles have identified their keypoints
        if (KeyPoint == null) IdentifyKeypoint();
        if (other.KeyPoint == null) other.IdentifyKeypoint();
        // Ensure weights sum to 1 for interpretable results
        if (Math.Abs(sideRatioWeight + angleWeight - 1.0) > 0.001)
        {
            Log.Warning($"Weights should sum to 1.0. Provided: {sideRatioWeight} + {angleWeight} = {sideRatioWeight + angleWeight}", nameof(Triangle));
            var totalWeight = sideRatioWeight + angleWeight;
            sideRatioWeight /= totalWeight;
            angleWeight /= totalWeight;
        }

        // Calculate side ratio difference (0-1)
        var sideRatioDifference = Math.Abs(SideRatio - other.SideRatio);
        // The ratio difference is used without scaling, so the similarity drops below zero when
        // the two ratios differ by more than 1.
        var sideRatioSimilarity = 1.0 - sideRatioDifference;

        // Calculate angle difference (0-1)
        var angleDifference = Math.Abs(KeypointAngle - other.KeypointAngle);
        var angleSimilarity = 1.0 - (angleDifference / Math.PI); // Normalize by dividing by π

        // Combine weighted similarities
        var similarity = sideRatioWeight * sideRatioSimilarity + angleWeight * angleSimilarity;

        Log.Trace($"SAS Quality: {similarity:F3} (Side Ratio: {sideRatioSimilarity:F3}, Angle: {angleSimilarity:F3})", nameof(Triangle));
        return similarity;
    }


    /// <summary>
    ///     Creates a point mapping between this triangle and another using SAS correspondence.
    /// </summary>
    /// <param name="other">The other triangle to map points to.</param>
    /// <returns>Dictionary of point mappings (source ID → target ID).</returns>
    public Dictionary<int, int> CreatePointMapping(Triangle other)
    {
        // Ensure keypoints are identified
        if (KeyPoint == null) IdentifyKeypoint();
        if (other.KeyPoint == null) other.IdentifyKeypoint();

        var mapping = new Dictionary<int, int>();

        // Map points in order starting from keypoint
        for (var i = 0; i < 3; i++)
        {
            // Vertices are paired by position in OrderedPoints, keypoint to keypoint, then the
            // next two in order. The array must already exist on both triangles, because it is
            // never created here.
            mapping[OrderedPoints[i].Id] = other.OrderedPoints[i].Id;
        }

        return mapping;
    }

    /// <summary>
    ///     Identifies the smallest angle of a triangle using the law of cosines
    ///     and reorders the vertices so that it comes first.
    /// </summary>
    private void IdentifySmallestAngleFallback(PointData p1, PointData p2, PointData p3)
    {
        // Calculate distances between points
        double d1 = p1.Coordinates.GetDistanceTo(p2.Coordinates); // distance p1-p2
        double d2 = p2.Coordinates.GetDistanceTo(p3.Coordinates); // distance p2-p3
        double d3 = p3.Coordinates.GetDistanceTo(p1.Coordinates); // distance p3-p1

        // Use the law of cosines to calculate angles
        // cos(A) = (b² + c² - a²) / 2bc
        double angleP1 = Math.Acos((d1 * d1 + d3 * d3 - d2 * d2) / (2 * d1 * d3));
        double angleP2 = Math.Acos((d1 * d1 + d2 * d2 - d3 * d3) / (2 * d1 * d2));
        double angleP3 = Math.Acos((d2 * d2 + d3 * d3 - d1 * d1) / (2 * d2 * d3));

        // Determine which angle is smallest and reorder accordingly
        if (angleP1 <= angleP2 && angleP1 <= angleP3)
        {
            Point1 = p1;
            Point2 = p2;
            Point3 = p3;

            Angles = (angleP1, angleP2, angleP3);
        }
        else if (angleP2 <= angleP1 && angleP2 <= angleP3)
        {
            Point1 = p2;
            Point2 = p3;
            Point3 = p1;

            Angles = (angleP2, angleP3, angleP1);
        }
        else // angleP3 is smallest
        {
            Point1 = p3;
            Point2 = p1;
            Point3 = p2;

            Angles = (angleP3, angleP1, angleP2);
        }

        _angleCalculated = true;

        // Set up keypoint and ordered points
        KeyPoint = Point1;
        KeypointAngle = Angles.angle1;
        KeypointIndex = 0; // Point1 is now the keypoint in all cases
        OrderedPoints[0] = Point1; // The keypoint
        OrderedPoints[1] = Point2;
        OrderedPoints[2] = Point3;
        // The two sides meeting at the keypoint (ab and ca), shorter over longer, so the ratio lies in 0-1.
        SideRatio = Math.Min(SideLengths.ab, SideLengths.ca) / Math.Max(SideLengths.ab, SideLengths.ca);
    }

    /// <summary>
    ///     String representation of triangle.
    /// </summary>
    public override string ToString()
    {
        // Reading APRatio here computes and caches area and perimeter if they are not already
        // cached.
        return $"Triangle[{Point1.Id}, {Point2.Id}, {Point3.Id}], Ratio: {APRatio:F3}";
    }
}
