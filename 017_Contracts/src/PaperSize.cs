/*
 * Paper width and height; the constructor takes width first, and ToString prints "width, height".
 */
namespace Contracts
{
	public class PaperSize
	{
		public readonly int Height;
		public readonly int Width;

		public PaperSize(int width, int height)
		{
			Width = width;
			Height = height;
		}

		public override string ToString()
		{
			return Width + ", " + Height;
		}
	}
}
