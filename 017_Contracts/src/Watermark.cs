/*
 * Stores watermark text, a colour as a string, font size, rotation and one of the nine Position
 * anchors. All are set once in the constructor, and ToString lists each one.
 */
namespace Contracts
{
    public class Watermark
    {
        public readonly string Text;
        public readonly string Color;

        public readonly int FontSize;
        public readonly int Rotation;
        public readonly Position Position;

        public Watermark(string text, string color, int fontSize, int rotation, Position position)
        {
            Text = text;
            Color = color;
            FontSize = fontSize;
            Rotation = rotation;
            Position = position;
        }

        public override string ToString() => $"Text=[{Text}], Color=[{Color}], FontSize=[{FontSize}], Rotation=[{Rotation}], Position=[{Position}]";
    }
}
