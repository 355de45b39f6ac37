using System;
using System.Runtime.InteropServices;

namespace Agilent.SA.WindowsAPI
{
	/// <summary>
	/// Wrapper class for ntdll.dll: the system's commit charge and commit limit, read from the
	/// system performance information in pages and given in bytes.
	/// </summary>
	public class WinNtDll
	{
		private const int SystemPerformanceInformation = 2;
		// Offsets of CommittedPages and CommitLimit in SYSTEM_PERFORMANCE_INFORMATION.
		private const int CommittedPagesOffset = 0x30;
		private const int CommitLimitOffset = 0x34;
		private const int PerformanceInformationSize = 0x200;

		[DllImport("ntdll.dll")]
		private static extern int NtQuerySystemInformation(int infoClass, IntPtr info, int infoLength, out int returnLength);

		public static long GetTotalCommitLimitBytes()
		{
			return ReadPages(CommitLimitOffset) * WinKernel32.GetPageSize();
		}

		public static long GetTotalCommittedBytes()
		{
			return ReadPages(CommittedPagesOffset) * WinKernel32.GetPageSize();
		}

		private static long ReadPages(int offset)
		{
			IntPtr info = Marshal.AllocHGlobal(PerformanceInformationSize);
			try
			{
				int returned;
				int status = NtQuerySystemInformation(SystemPerformanceInformation, info, PerformanceInformationSize, out returned);
				if (status != 0)
					throw new InvalidOperationException("NtQuerySystemInformation failed, status 0x" + status.ToString("X8"));
				return (uint)Marshal.ReadInt32(info, offset);
			}
			finally
			{
				Marshal.FreeHGlobal(info);
			}
		}
	}
}
