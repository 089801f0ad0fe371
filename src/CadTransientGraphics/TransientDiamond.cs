/*
 * Builds a closed diamond outline around the centre point, with its half-diagonal set as a
 * fraction of the view width, and adds an optional label offset by that half-size.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadTransientGraphics
{
    public class TransientDiamond : TransientShape
    {
        public double SizeRatio { get; set; }

        public TransientDiamond(Point3d center, double sizeRatio, short colorIndex = 2)
        {
            Center = center;
            SizeRatio = sizeRatio;
            ColorIndex = colorIndex;
            AlternateColorIndex = colorIndex;
        }

        public override void Create(double viewWidth)
        {
            Entities.Clear();
            double halfSize = viewWidth * SizeRatio / 2.0;
            Point3dCollection points = new Point3dCollection();
            // The corners run top, right, bottom, left and then top again to close the outline.
            // Centre (10,10) and halfSize 2 give (10,12), (12,10), (10,8), (8,10), (10,12).
            points.Add(new Point3d(Center.X, Center.Y + halfSize, Center.Z));
            points.Add(new Point3d(Center.X + halfSize, Center.Y, Center.Z));
            points.Add(new Point3d(Center.X, Center.Y - halfSize, Center.Z));
            points.Add(new Point3d(Center.X - halfSize, Center.Y, Center.Z));
            points.Add(new Point3d(Center.X, Center.Y + halfSize, Center.Z));

            var polyline = new Polyline(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                // The vertices are 2D, so only X and Y of each corner are used. A bulge of zero
                // and widths of zero give straight, thin segments.
                polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
            }
            polyline.ColorIndex = ColorIndex;

            Entities.Add(polyline);
            if (!string.IsNullOrEmpty(Text))
            {
                MText textEntity = CreateTextEntity(viewWidth, halfSize);
                Entities.Add(textEntity);
            }
        }
    }
}
