namespace CadTransientGraphics
{
    /// <summary>
    /// Where a shape's label is placed relative to the shape.
    /// </summary>
    public enum TextPosition
    {
        Top,
        Bottom,
        Left,
        Right
    }
}
