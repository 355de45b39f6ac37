using System;


namespace Agilent.SA.WindowsAPI
{
	/// <summary>
	/// GDI32 imports for off-screen drawing. The usual order is: create a compatible DC and bitmap,
	/// select the bitmap, BitBlt, then select the old object back and delete both.
	/// </summary>
	public class WinGDI32
	{
        // RasterOps used
        public const int SRCCOPY = 0x00CC0020;

		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		public static extern IntPtr DeleteDC(IntPtr hDc);

		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		public static extern IntPtr DeleteObject(IntPtr hDc);

		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		public static extern bool BitBlt(IntPtr hdcDest, // handle to destination DC
			int xDest,  // x-coord of destination upper-left corner
			int yDest,  // y-coord of destination upper-left corner
			int wDest,  // width of destination rectangle
			int hDest,  // height of destination rectangle
			IntPtr hdcSource, // handle to source DC
			int xSrc,   // x-coordinate of source upper-left corner
			int ySrc,   // y-coordinate of source upper-left corner
			int RasterOp // raster operation code
			);

		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		public static extern IntPtr CreateCompatibleBitmap(
			IntPtr hdc,
			int nWidth,
			int nHeight
			);

		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

		/// <summary>
		/// Returns the object that was selected before. Select it back into the DC before the DC is
		/// deleted.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr bmp);
	}
}
