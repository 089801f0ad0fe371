using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadTransientGraphics
{
    /// <summary>
    /// Represents a polyline that can be displayed as a transient graphic.
    /// </summary>
    public class TransientPolyline : TransientShape
    {
        #region Properties

        private Point3dCollection _points;
        /// <summary>
        /// Collection of points defining the polyline
        /// </summary>
        public Point3dCollection Points 
        {
            get => _points;
            set => _points = value;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the TransientPolyline class
        /// </summary>
        /// <param name="points">Vertices of the polyline, at least one</param>
        /// <param name="colorIndex">AutoCAD color index (1-255)</param>
        public TransientPolyline(Point3dCollection points, short colorIndex = 3)
        {
            Points = points;
            // The label is placed from the centre of the vertices' bounding box.
            double minX = points[0].X, maxX = minX, minY = points[0].Y, maxY = minY;
            foreach (Point3d point in points)
            {
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
            }
            Center = new Point3d((minX + maxX) / 2, (minY + maxY) / 2, points[0].Z);
            ColorIndex = colorIndex;
            AlternateColorIndex = colorIndex;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the polyline entity with text description
        /// </summary>
        /// <param name="viewWidth">Current view width for proportional scaling</param>
        public override void Create(double viewWidth)
        {
            // Clear previous entities
            Entities.Clear();

            // Create the polyline entity
            var polyline = new Autodesk.AutoCAD.DatabaseServices.Polyline(Points.Count);

            // Add vertices to the polyline
            for (int i = 0; i < Points.Count; i++)
            {
                // Only X and Y are kept, so every vertex lies in the plane of the Polyline and any
                // Z values in Points are dropped.
                polyline.AddVertexAt(i, new Point2d(Points[i].X, Points[i].Y), 0, 0, 0);
            }

            // Points must be set before Create is called, because the vertex loop reads
            // Points.Count.
            polyline.ColorIndex = ColorIndex;
            Entities.Add(polyline);

            // Add text only if provided
            if (!string.IsNullOrEmpty(Text))
            {
                // Calculate perimeter as maximum distance from center to any vertex
                double perimeter = 0;
                // This is the largest distance from Center to a vertex, a radius rather than a
                // perimeter; with no points it stays 0 and the label offset is zero.
                foreach (Point3d point in Points)
                {
                    double distance = Center.DistanceTo(point);

                    // Store the maximum perimeter value
                    if (distance > perimeter)
                        perimeter = distance;
                }

                // Create text entity with perimeter-based placement
                var textEntity = CreateTextEntity(viewWidth, perimeter);
                Entities.Add(textEntity);
            }
        }

        #endregion
    }
}
