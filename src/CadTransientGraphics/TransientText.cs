using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadTransientGraphics
{
    /// <summary>
    /// Represents a text element that can be displayed as a transient graphic.
    /// </summary>
    public class TransientText : TransientShape
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the TransientText class
        /// </summary>
        /// <param name="position">Position of the text</param>
        /// <param name="text">Text contents</param>
        /// <param name="heightRatio">Height ratio relative to view</param>
        /// <param name="colorIndex">AutoCAD color index</param>
        public TransientText(Point3d position, string text, double heightRatio = 0.01, short colorIndex = 7)
        {
            Center = position;
            Text = text;
            TextHeightRatio = heightRatio;
            ColorIndex = colorIndex;
            // Both colour indexes match, so this text starts out with no distinct alternate
            // colour.
            AlternateColorIndex = colorIndex;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the text entity
        /// </summary>
        /// <param name="viewWidth">Current view width for proportional scaling</param>
        public override void Create(double viewWidth)
        {
            // Clear previous entities
            Entities.Clear();

            // Calculate text height based on view width
            double textHeight = viewWidth * TextHeightRatio;

            // Create text entity
            var textEntity = new DBText();
            // Center serves as the text insertion point, so the label starts at the given position
            // instead of being placed beside a shape.
            textEntity.Position = Center;
            textEntity.TextString = Text;
            textEntity.Height = textHeight;
            textEntity.ColorIndex = ColorIndex;

            Entities.Add(textEntity);
        }

        #endregion
    }
}
