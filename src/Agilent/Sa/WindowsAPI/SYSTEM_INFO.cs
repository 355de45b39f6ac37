using System;
using System.Runtime.InteropServices;

namespace Agilent.SA.WindowsAPI
{
	/// <summary>
	/// The native SYSTEM_INFO structure filled by GetSystemInfo; the field order and sizes follow
	/// the native layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SYSTEM_INFO
	{
		public ushort ProcessorArchitecture;
		public ushort Reserved;
		public int PageSize;
		public IntPtr MinimumApplicationAddress;
		public IntPtr MaximumApplicationAddress;
		public IntPtr ActiveProcessorMask;
		public int NumberOfProcessors;
		public int ProcessorType;
		public int AllocationGranularity;
		public ushort ProcessorLevel;
		public ushort ProcessorRevision;
	}
}
