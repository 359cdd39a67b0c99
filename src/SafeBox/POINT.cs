/*
 * A pair of int coordinates that converts implicitly to and from System.Drawing.Point, so either
 * can go where the other is expected.
 */
using System.Runtime.InteropServices;

namespace SafeBox
{
	[ComVisible(false)]
	public struct POINT
	{
		public int X;
		public int Y;

		public POINT(int x, int y)
		{
			this.X = x;
			this.Y = y;
		}

		public static implicit operator System.Drawing.Point(POINT p)
		{
			return new System.Drawing.Point(p.X, p.Y);
		}

		public static implicit operator POINT(System.Drawing.Point p)
		{
			return new POINT(p.X, p.Y);
		}
	}
}
