/*
 * Holds Win32 numeric values for window messages, scrolling, window show and placement, flashing,
 * keyboard input, display settings and button control messages, which other wrappers in this
 * namespace pass to user32 calls; ProcessControl.ProcessFocus, for instance, passes SW_RESTORE to
 * ShowWindow. Nothing here has state or behaviour.
 */
namespace Agilent.SA.WindowsAPI
{
	/// <summary>
	/// Every member is a const, so C# copies its value into each compiled caller; a changed value
	/// takes effect only in assemblies rebuilt against this class.
	/// </summary>
	public class WinConstants
	{
		/// <summary>
		/// WM_VSCROLL carries one of the SB_ codes below in the low word of wParam.
		/// </summary>
		public const int WM_CLOSE = 0x0010;
		public const int WM_PAINT = 0x000F;
		public const int WM_SCROLL = 0x0114;
		public const int WM_VSCROLL = 0x0115;

		/// <summary>
		/// Pairs share a value because the same code means up or left, down or right, depending on
		/// whether it goes with a vertical or a horizontal scroll message; SB_LINEUP and
		/// SB_LINELEFT, for example, are both 0.
		/// </summary>
		public const int SB_LINEUP = 0;
		public const int SB_LINELEFT = 0;
		public const int SB_LINEDOWN = 1;
		public const int SB_LINERIGHT = 1;
		public const int SB_PAGEUP = 2;
		public const int SB_PAGELEFT = 2;
		public const int SB_PAGEDOWN = 3;
		public const int SB_PAGERIGTH = 3;
		public const int SB_PAGETOP = 6;
		public const int SB_LEFT = 6;
		public const int SB_PAGEBOTTOM = 7;
		public const int SB_RIGHT = 7;
		public const int SB_ENDSCROLL = 8;

		/// <summary>
		/// This is the BitBlt raster operation that copies source pixels unchanged; WinGDI32
		/// declares the same value under the same name, so either can be passed.
		/// </summary>
		public const int SRCCOPY = 0x00CC0020;

		public const int SM_CXSCREEN = 0;
		public const int SM_CYSCREEN = 1;

		public const int WM_COMMAND = 0x00000111;
		/// <summary>
		/// WM_SYSCOMMAND takes one of the SC_ codes in wParam to restore, close, maximize or
		/// minimize a window the way its system menu would.
		/// </summary>
		public const int WM_SYSCOMMAND = 0x0112;
		public const int SC_RESTORE = 0xF120;
		public const int SC_CLOSE = 0xF060;
		public const int SC_MAXIMIZE = 0xF030;
		public const int SC_MINIMIZE = 0xF020;

		/// <summary>
		/// These negative indices make GetWindowLong and SetWindowLong select the style and
		/// extended style words rather than a byte offset into window extra memory.
		/// </summary>
		public const int GWL_STYLE = -16;
		public const int GWL_EXSTYLE = -20;

		/// <summary>
		/// FIRST and LAST pairs bound message ranges for the filter arguments of GetMessage and
		/// PeekMessage; keyboard messages run from 0x0100 through 0x0109, so WM_KEYFIRST and
		/// WM_KEYDOWN coincide.
		/// </summary>
		public const int WM_KEYFIRST = 0x0100;
		public const int WM_KEYDOWN = 0x0100;
		public const int WM_KEYUP = 0x0101;
		public const int WM_KEYLAST = 0x0109;

		public const int WM_MOUSEFIRST = 0x0200;
		public const int WM_LBUTTONDOWN = 0x0201;
		public const int WM_LBUTTONUP = 0x0202;
		public const int WM_LBUTTONDBLCLK = 0x0203;
		public const int WM_MOUSELAST = 0x020D;

		/// <summary>
		/// PeekMessage with PM_NOREMOVE leaves the message queued, while PM_REMOVE takes it off the
		/// queue.
		/// </summary>
		public const int PM_NOREMOVE = 0x0000;
		public const int PM_REMOVE = 0x0001;

		public const int SW_HIDE = 0;
		public const int SW_SHOWNORMAL = 1;
		public const int SW_SHOWMINIMIZED = 2;
		public const int SW_SHOWMAXIMIZED = 3;
		public const int SW_SHOWNOACTIVATE = 4;
		/// <summary>
		/// SW_RESTORE brings a minimized or maximized window back to its normal size and position.
		/// </summary>
		public const int SW_RESTORE = 9;
		public const int SW_SHOWDEFAULT = 10;
		public const int HWND_TOPMOST = (-1);
		public const int HWND_NOTOPMOST = (-2);
		public const int HWND_BOTTOM = (1);

		/// <summary>
		/// The SWP_ flags are bits that can be ORed for SetWindowPos, e.g. SWP_NOSIZE | SWP_NOMOVE
		/// = 0x0003 keeps both size and position.
		/// </summary>
		public const uint SWP_NOSIZE = 0x0001;
		public const uint SWP_NOMOVE = 0x0002;
		public const uint SWP_SHOWWINDOW = 0x0040;
		public const uint SWP_NOACTIVATE = 0x0010;

		/// <summary>
		/// FlashWindowEx flags are bits: FLASHW_ALL is CAPTION | TRAY (1 | 2 = 3), and
		/// FLASHW_TIMERNOFG (0x0C) includes the FLASHW_TIMER bit 0x04.
		/// </summary>
		public const int FLASHW_STOP = 0; 
		public const int FLASHW_CAPTION = 0x00000001;
		public const int FLASHW_TRAY = 0x00000002;
		public const int FLASHW_ALL = 0x00000003;
		public const int FLASHW_TIMER = 0x00000004;
		public const int FLASHW_TIMERNOFG = 0x0000000C;

		public const int WM_USER = 0x0400;
		/// <summary>
		/// The value is offset from WM_USER: 0x0400 + 57 = 0x0439.
		/// </summary>
		public const int EM_FORMATRANGE = WM_USER+57;

		/// <summary>
		/// For keybd_event, KEYEVENTF_KEYDOWN is 0 because a press is sent with no flags, and
		/// KEYEVENTF_KEYUP marks the release.
		/// </summary>
		public const int KEYEVENTF_KEYDOWN = 0x0000;
		public const int KEYEVENTF_KEYPRESS = 0x0001;
		public const int KEYEVENTF_KEYUP = 0x0002;
		public const int KEYEVENTF_SILENT = 0x0004;

		/* Virtual Keys, Standard Set */
		public const int VK_MENU = 0x12;
		/// <summary>
		/// The codes are not in numeric order; VK_SHIFT, VK_CONTROL and VK_MENU (0x10 to 0x12)
		/// stand for either side, while VK_LSHIFT through VK_RMENU (0xa0 to 0xa5) stand for one
		/// side.
		/// </summary>
		public const int VK_SHIFT           = 0x10;
		public const int VK_CONTROL         = 0x11;
        public const int VK_OFF             = 0xdf;
        public const int VK_NUMPAD7				= 0x67;
        public const int VK_BACK				= 0x8;
        public const int VK_NUMPAD8				= 0x68;
        public const int VK_TAB					= 0x9;
        public const int VK_NUMPAD9				= 0x69;
        public const int VK_RETURN				= 0xd;
        public const int VK_MULTIPLY			= 0x6a;
        public const int VK_ADD					= 0x6b;
        public const int VK_SEPARATOR			= 0x6c;
        public const int VK_SUBTRACT			= 0x6d;
        public const int VK_PAUSE				= 0x13;
        public const int VK_DECIMAL				= 0x6e;
        public const int VK_CAPITAL				= 0x14;
        public const int VK_DIVIDE			    = 0x6f;
        public const int VK_ESCAPE				= 0x1b;
        public const int VK_F1					= 0x70;
        public const int VK_SPACE				= 0x20;
        public const int VK_F2					= 0x71;
        public const int VK_END					= 0x23;
        public const int VK_F3					= 0x72;
        public const int VK_HOME				= 0x24;
        public const int VK_F4					= 0x73;
        public const int VK_LEFT				= 0x25;
        public const int VK_F5					= 0x74;
        public const int VK_UP					= 0x26;
        public const int VK_F6					= 0x75;
        public const int VK_RIGHT				= 0x27;
        public const int VK_F7					= 0x76;
        public const int VK_DOWN				= 0x28;
        public const int VK_F8					= 0x77;
        public const int VK_PRINT				= 0x2a;
        public const int VK_F9					= 0x78;
        public const int VK_SNAPSHOT			= 0x2c;
        public const int VK_F10					= 0x79;
        public const int VK_INSERT				= 0x2d;
        public const int VK_F11					= 0x7a;
        public const int VK_DELETE				= 0x2e;
        public const int VK_F12					= 0x7b;
        public const int VK_LWIN				= 0x5b;
        public const int VK_NUMLOCK				= 0x90;
        public const int VK_RWIN				= 0x5c;
        public const int VK_SCROLL				= 0x91;
        public const int VK_NUMPAD0				= 0x60;
        public const int VK_LSHIFT              = 0xa0;
        public const int VK_NUMPAD1				= 0x61;
        public const int VK_RSHIFT              = 0xa1;
        public const int VK_NUMPAD2				= 0x62;
        public const int VK_LCONTROL            = 0xa2;
        public const int VK_NUMPAD3				= 0x63;
        public const int VK_RCONTROL            = 0xa3;
        public const int VK_NUMPAD4				= 0x64;
        public const int VK_LMENU               = 0xa4;
        public const int VK_NUMPAD5				= 0x65;
        public const int VK_RMENU               = 0xa5;
        public const int VK_NUMPAD6				= 0x66;
        public const int VK_HELP				= 0x2f;
        public const int VK_VOLUME_UP           = 0xaf;
        public const int VK_VOLUME_DOWN         = 0xae;
        public const int VK_VOLUME_MUTE         = 0xad;

        /// <summary>
        /// Scan codes are typed byte, not int, to match the byte scan-code parameter of
        /// keybd_event.
        /// </summary>
        public const byte SCAN_RSHIFT             = 0xb6;
        public const byte SCAN_LSHIFT             = 0xaa;
        public const byte SCAN_LCTRL 			= 0x9d;
        public const byte SCAN_LALT 			= 0xb8;
        public const byte SCAN_TAB				= 0x8f;
        public const byte SCAN_ESC				= 0x81;

		/* Mode number that requests the current display settings */
		public const int ENUM_CURRENT_SETTINGS = -1;

		/* Flags of ChangeDisplaySettingsEx */
		public const int CDS_UPDATEREGISTRY = 0x00000001;
		/// <summary>
		/// ChangeDisplaySettingsEx flags can be combined; CDS_TEST checks whether a mode could be
		/// set without applying it.
		/// </summary>
		public const int CDS_TEST = 0x00000002;

		/* Return values of ChangeDisplaySettingsEx */
		public const int DISP_CHANGE_SUCCESSFUL = 0;
		/// <summary>
		/// DISP_CHANGE_RESTART means the change takes effect only after a restart, and a negative
		/// value signals failure.
		/// </summary>
		public const int DISP_CHANGE_RESTART = 1;
		public const int DISP_CHANGE_FAILED = -1;

		/* Button Messages */
		public const int BCM_FIRST = 0x1600; /* Button control messages */
		/// <summary>
		/// Each button message is an offset from BCM_FIRST, e.g. BCM_SETSHIELD = 0x1600 + 0x000c =
		/// 0x160C.
		/// </summary>
		public const int BCM_GETIDEALSIZE = (BCM_FIRST + 0x0001);
		public const int BCM_SETIMAGELIST = (BCM_FIRST + 0x0002);
		public const int BCM_GETIMAGELIST = (BCM_FIRST + 0x0003);
		public const int BCM_SETTEXTMARGIN = (BCM_FIRST + 0x0004);
		public const int BCM_GETTEXTMARGIN = (BCM_FIRST + 0x0005);
		public const int BCM_SETDROPDOWNSTATE = (BCM_FIRST + 0x0006);
		public const int BCM_SETSPLITINFO = (BCM_FIRST + 0x0007);
		public const int BCM_GETSPLITINFO = (BCM_FIRST + 0x0008);
		public const int BCM_SETNOTE = (BCM_FIRST + 0x0009);
		public const int BCM_GETNOTE = (BCM_FIRST + 0x000a);
		public const int BCM_GETNOTELENGTH = (BCM_FIRST + 0x000b);
		public const int BCM_SETSHIELD = (BCM_FIRST + 0x000c);
	}
}
