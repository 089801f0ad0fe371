using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadTransientGraphics
{
    /// <summary>
    /// Represents a line that can be displayed as a transient graphic.
    /// </summary>
    public class TransientLine : TransientShape
    {
        #region Properties

        private Point3d _startPoint;
        /// <summary>
        /// The start point of the line
        /// </summary>
        public Point3d StartPoint 
        {
            get => _startPoint;
            set => _startPoint = value;
        }

        private Point3d _endPoint;
        /// <summary>
        /// The end point of the line
        /// </summary>
        public Point3d EndPoint 
        {
            get => _endPoint;
            set => _endPoint = value;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the TransientLine class
        /// </summary>
        /// <param name="startPoint">The start point of the line</param>
        /// <param name="endPoint">The end point of the line</param>
        /// <param name="colorIndex">AutoCAD color index (1-255)</param>
        public TransientLine(Point3d startPoint, Point3d endPoint, short colorIndex = 1)
        {
            // Center is computed from the constructor arguments only; setting StartPoint or
            // EndPoint later leaves Center at the old midpoint.
            StartPoint = startPoint;
            EndPoint = endPoint;

            // Calculate and store the center of the line
            Center = new Point3d(
                (startPoint.X + endPoint.X) / 2,
                (startPoint.Y + endPoint.Y) / 2,
                (startPoint.Z + endPoint.Z) / 2);

            // The constructor sets both colour indexes to the same value, so the line starts out
            // with no distinct alternate colour.
            ColorIndex = colorIndex;
            AlternateColorIndex = colorIndex;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the line entity with text description
        /// </summary>
        /// <param name="viewWidth">Current view width for proportional scaling</param>
        public override void Create(double viewWidth)
        {
            // Clear previous entities
            Entities.Clear();

            // Create the main line entity
            var line = new Autodesk.AutoCAD.DatabaseServices.Line(StartPoint, EndPoint);
            // Only the line entity takes ColorIndex here; how the text entity is coloured depends
            // on CreateTextEntity.
            line.ColorIndex = ColorIndex;
            Entities.Add(line);

            // Add text only if provided
            if (!string.IsNullOrEmpty(Text))
            {
                // Create text entity
                var textEntity = CreateTextEntity(viewWidth, TextHeightRatio * viewWidth * 2);
                // The second argument is twice the label height for this view, e.g. a ratio of
                // 0.01 and a view width of 500 gives 10, so the label offset grows and shrinks
                // with zoom.
                Entities.Add(textEntity);
            }
        }

        #endregion
    }
}
