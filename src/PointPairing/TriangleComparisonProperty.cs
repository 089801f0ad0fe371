namespace PointPairing
{
    /// <summary>
    /// The triangle property that triangles are binned and compared by.
    /// </summary>
    public enum TriangleComparisonProperty
    {
        APRatio,
        Area,
        Perimeter,
        CircumcircleRadius,
        AreaPlanar
    }
}
