using System;

namespace Agilent.SA.WindowsAPI
{
	/// <summary>
	/// Wrapper class for User32.dll functions. The message and command constants come from
	/// WinConstants.
	/// </summary>
	public class WinUser32 : WinConstants
	{
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern IntPtr SendMessageA(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern bool BringWindowToTop(IntPtr hWnd);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);
	}
}
