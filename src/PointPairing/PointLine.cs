/*
 * Models an undirected segment between two PointData items, identified by the two point Ids rather
 * than by coordinates. Length is measured once, at construction. Equals and GetHashCode ignore
 * endpoint order, so Line(1,2) equals Line(2,1) and hashes alike. The other methods compare Ids
 * with a second line, and CanFormTriangleWith builds on ConnectsWith.
 */
using Autodesk.AutoCAD.Geometry;

namespace PointPairing
{
    public class PointLine
    {
        public Proc_Data.PointData Point1 { get; }
        public Proc_Data.PointData Point2 { get; }
        public double Length { get; }
        public string Hash { get; }

        public PointLine(Proc_Data.PointData point1, Proc_Data.PointData point2)
        {
            Point1 = point1;
            Point2 = point2;
            Length = point1.Coordinates.GetDistanceTo(point2.Coordinates);
            Hash = Triangle.GetEdgeHash(point1, point2);
        }

        public bool ConnectsWith(PointLine other)
        {
            // True when the lines share at least one endpoint Id but are not the same line in
            // either order: (1,2) with (2,3) is true, (1,2) with (2,1) is false.
            return (Point1.Id == other.Point1.Id || Point1.Id == other.Point2.Id ||
                    Point2.Id == other.Point1.Id || Point2.Id == other.Point2.Id) &&
                   !(Point1.Id == other.Point1.Id && Point2.Id == other.Point2.Id) &&
                   !(Point1.Id == other.Point2.Id && Point2.Id == other.Point1.Id);
        }

        /// <summary>
        /// Point1 is checked first, so (1,2) with (2,3) returns point 2; with no shared Id the
        /// result is null.
        /// </summary>
        public Proc_Data.PointData GetCommonPoint(PointLine other)
        {
            if (Point1.Id == other.Point1.Id || Point1.Id == other.Point2.Id)
                return Point1;
            if (Point2.Id == other.Point1.Id || Point2.Id == other.Point2.Id)
                return Point2;
            return null;
        }

        /// <summary>
        /// For (1,2) with (2,3) this returns point 1; for the same line in either order both
        /// endpoints match and the result is null.
        /// </summary>
        public Proc_Data.PointData GetNonCommonPoint(PointLine other)
        {
            if (Point1.Id != other.Point1.Id && Point1.Id != other.Point2.Id)
                return Point1;
            if (Point2.Id != other.Point1.Id && Point2.Id != other.Point2.Id)
                return Point2;
            return null;
        }

        /// <summary>
        /// Needs ConnectsWith to hold for each of the three pairs.
        /// </summary>
        public bool CanFormTriangleWith(PointLine line2, PointLine line3)
        {
            bool connects12 = ConnectsWith(line2);
            bool connects13 = ConnectsWith(line3);
            bool connects23 = line2.ConnectsWith(line3);

            return connects12 && connects13 && connects23;
        }

        public override bool Equals(object obj)
        {
            if (obj is PointLine other)
            {
                return (Point1.Id == other.Point1.Id && Point2.Id == other.Point2.Id) ||
                       (Point1.Id == other.Point2.Id && Point2.Id == other.Point1.Id);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // XOR is symmetric, which keeps the hash in step with the order-free Equals.
            return Point1.Id.GetHashCode() ^ Point2.Id.GetHashCode();
        }

        public override string ToString()
        {
            return $"Line({Point1.Id}, {Point2.Id}) - Length: {Length:F3}";
        }
    }
}
