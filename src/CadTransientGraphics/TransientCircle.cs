/*
 * Builds a circle marker whose size is a fraction of the current view width, with an optional
 * label, each time the manager calls Create.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadTransientGraphics
{
    public class TransientCircle : TransientShape
    {
        public double SizeRatio { get; set; }

        public TransientCircle(Point3d center, double sizeRatio, short colorIndex = 1)
        {
            Center = center;
            SizeRatio = sizeRatio;
            ColorIndex = colorIndex;
            AlternateColorIndex = colorIndex;
        }

        public override void Create(double viewWidth)
        {
            Entities.Clear();
            // SizeRatio is a fraction of the view width taken as the diameter. A view width of 200
            // and a ratio of 0.05 give a radius of 5, which is also the label offset.
            double radius = viewWidth * SizeRatio / 2.0;
            Circle circle = new Circle(Center, Vector3d.ZAxis, radius);
            circle.ColorIndex = ColorIndex;
            Entities.Add(circle);
            if (!string.IsNullOrEmpty(Text))
            {
                MText textEntity = CreateTextEntity(viewWidth, radius);
                Entities.Add(textEntity);
            }
        }
    }
}
