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

        /// <summary>
        /// Id of the point this one is paired with by a correlation; null while it has no partner.
        /// </summary>
        public int? CorrespondingPointId { get; set; }

        // Views of Status, Residual and Id under the names the tool window reads.
        public bool Found => Status == PointStatus.Included || Status == PointStatus.Forced;
        public bool IsIncluded => Status == PointStatus.Included;
        public bool IsExcluded => Status == PointStatus.Removed;
        public bool ForceInclude => Status == PointStatus.Forced;
        public bool IsRejected => Status == PointStatus.Rejected;
        public bool IsUncorrelated => CorrespondingPointId == null;
        public double fResidual => Residual;
        public int PairId => Id;
        public int SortID => Id;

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
            CorrespondingPointId = other.CorrespondingPointId;
        }

        public override string ToString()
        {
            // Three decimals for coordinates and residual.
            return $"Point {Id}: ({Coordinates.X:F3}, {Coordinates.Y:F3}) - {Status} - Residual: {Residual:F3}";
        }
    }
}
