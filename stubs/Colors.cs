// Stand-in for the CAD host's API (Autodesk.AutoCAD.Colors): only the members the plug-in calls.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByAci
    }

    public class Color
    {
        private Color(ColorMethod colorMethod, short colorIndex)
        {
            ColorMethod = colorMethod;
            ColorIndex = colorIndex;
        }

        internal ColorMethod ColorMethod { get; }
        internal short ColorIndex { get; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color(colorMethod, colorIndex);

        public override string ToString() => ColorIndex.ToString();
    }
}
