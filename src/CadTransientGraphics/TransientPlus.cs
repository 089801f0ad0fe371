/*
 * Builds a plus-sign marker from two crossing lines through the centre, sized from the view width,
 * with an optional label offset by one arm length.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadTransientGraphics
{
    public class TransientPlus : TransientShape
    {
        public double SizeRatio { get; set; }

        public TransientPlus(Point3d center, double sizeRatio, short colorIndex = 3)
        {
            Center = center;
            SizeRatio = sizeRatio;
            ColorIndex = colorIndex;
            AlternateColorIndex = colorIndex;
        }

        public override void Create(double viewWidth)
        {
            Entities.Clear();
            // This is the half-length of each stroke. A view width of 200 and a ratio of 0.1 give
            // arms of 10, so each line spans 20 units.
            double length = viewWidth * SizeRatio / 2.0;
            Line line = new Line(new Point3d(Center.X - length, Center.Y, Center.Z), new Point3d(Center.X + length, Center.Y, Center.Z));
            line.ColorIndex = ColorIndex;
            Line line2 = new Line(new Point3d(Center.X, Center.Y - length, Center.Z), new Point3d(Center.X, Center.Y + length, Center.Z));
            line2.ColorIndex = ColorIndex;
            // Both strokes share the base colour, so a colour blink repaints them together.
            Entities.Add(line);
            Entities.Add(line2);
            if (!string.IsNullOrEmpty(Text))
            {
                MText textEntity = CreateTextEntity(viewWidth, length);
                Entities.Add(textEntity);
            }
        }
    }
}
