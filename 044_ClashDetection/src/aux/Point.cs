/*
 * Mutable value types holding a point and a rectangle as 64-bit integer coordinates, each with a
 * readable ToString and a Zero value.
 */
using UnityEngine;


namespace aux {
	public struct Point
	{
		public long x;
		public long y;

		public override string ToString()
		{
			return string.Format("x: {0}. y: {1}", x, y);
		}

		public static Point Zero = new Point()
		{
			x = 0,
			y = 0
		};
	}

	/// <summary>
	/// Edges are stored exactly as assigned; nothing keeps left at or below right, or top at or
	/// below bottom.
	/// </summary>
	public struct Rectangle
	{
		public long left;
		public long top;
		public long right;
		public long bottom;

		public override string ToString()
		{
			return string.Format("left: {0}, top: {1}, right: {2}, bottom: {3}",
				left, top, right, bottom);
		}
		
		public static Rectangle Zero = new Rectangle()
		{
			left = 0, top = 0, right = 0, bottom = 0
		};
	}
}
