using Autodesk.AutoCAD.Geometry;

namespace Proc_Data
{
    /// <summary>
    /// atls points with ids and coordinates also status like included excluded and residual 
    /// </summary>
    public class PointData
    {
        public int Id { get; set; }
        public Point2d Coordinates { get; set; }
        public PointStatus Status { get; set; }
        public double Residual { get; set; }

        public PointData(int id, Point2d coordinates)
        {
            Id = id;
            Coordinates = coordinates;
            // New points start included with zero residual until processing sets them.
            Status = PointStatus.Included;
            Residual = 0.0;
        }

        /// <summary>
        /// Copies every field; Point2d is a struct, so the copy shares no coordinate state with the
        /// source.
        /// </summary>
        public PointData(PointData other)
        {
            Id = other.Id;
            Coordinates = other.Coordinates;
            Status = other.Status;
            Residual = other.Residual;
        }

        public override string ToString()
        {
            // Three decimals for coordinates and residual.
            return $"Point {Id}: ({Coordinates.X:F3}, {Coordinates.Y:F3}) - {Status} - Residual: {Residual:F3}";
        }
    }
}
