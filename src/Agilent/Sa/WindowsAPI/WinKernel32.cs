/*
 * Wraps kernel32 calls that read and change this machine's physical DNS host name and read the
 * memory page size. GetComputerName and GetPageSize each fill a native buffer or struct and return
 * one part of it, while SetComputerName runs the rename under an impersonation context from
 * WinAdvapi32 and ends it afterwards.
 */
using System.Security.Principal;
using System.Net;

namespace Agilent.SA.WindowsAPI
{
	/// <summary>
	/// Wrapper class for Kernel32.dll functions
	/// </summary>
	public class WinKernel32
	{
		public enum COMPUTER_NAME_FORMAT
		{
			ComputerNameNetBIOS,
			ComputerNameDnsHostname,
			ComputerNameDnsDomain,
			ComputerNameDnsFullyQualified,
			ComputerNamePhysicalNetBIOS,
			ComputerNamePhysicalDnsHostname,
			ComputerNamePhysicalDnsDomain,
			ComputerNamePhysicalDnsFullyQualified
		}

		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		private static extern bool SetComputerNameEx(COMPUTER_NAME_FORMAT NameType, string lpBuffer);
	
		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		private static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, System.Text.StringBuilder lpBuffer, ref int size);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		private static extern void GetSystemInfo(ref SYSTEM_INFO systemInfo);

		public static string GetComputerName()
		{
			// The builder's capacity and maximum are both 260 characters; buffSize passes that
			// capacity in and receives the length the call reports.
			System.Text.StringBuilder name = new System.Text.StringBuilder(260, 260);
			int buffSize = name.Capacity;
			GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsHostname, name, ref buffSize);
			return name.ToString();
		}

		public static void SetComputerName(string val)
		{
			// Impersonation is necessary for Win2k and above.
			WindowsImpersonationContext imp = WinAdvapi32.StartImpersontaion("administrator", Dns.GetHostName(), "<password>");
			// When no impersonation context comes back, neither the rename nor EndImpersonation
			// runs and the method returns silently.
			if (imp != null) 
			{
				SetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsHostname, val);
				WinAdvapi32.EndImpersonation(imp);
			}
		}

		/// <summary>
		/// Returns the page size
		/// </summary>
		/// <returns></returns>
		internal static int GetPageSize()
		{
            SYSTEM_INFO systemInfo = new SYSTEM_INFO();
			WinKernel32.GetSystemInfo(ref systemInfo);
			return systemInfo.PageSize;
		}
	}
}
