using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Agilent.SA.WindowsAPI
{
	/// <summary>
	/// Wrapper class for Advapi32.dll functions: impersonation of another user.
	/// </summary>
	public class WinAdvapi32
	{
		private const int LOGON32_LOGON_INTERACTIVE = 2;
		private const int LOGON32_PROVIDER_DEFAULT = 0;

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool LogonUser(string userName, string domain, string password,
			int logonType, int logonProvider, out IntPtr token);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		/// <summary>
		/// Logs the user on and impersonates it. Returns null when the logon fails.
		/// </summary>
		public static WindowsImpersonationContext StartImpersontaion(string userName, string domain, string password)
		{
			IntPtr token;
			if (!LogonUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
				return null;
			try
			{
				return WindowsIdentity.Impersonate(token);
			}
			finally
			{
				CloseHandle(token);
			}
		}

		public static void EndImpersonation(WindowsImpersonationContext context)
		{
			context.Undo();
		}
	}
}
