using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Agilent.SA.WindowsAPI
{
	/// <summary>
	/// ProcessControl class controls the setting of process priority, terminationof all instance of a process and getting 
	/// system and process usage data.
	/// </summary>
	public class ProcessControl
	{
		//
		// Process Access Rights
		//
		private const int PROCESS_QUERY_INFORMATION  = 0x400;
		private const int PROCESS_SET_INFORMATION  = 0x200;
		private const int PROCESS_SET_QUOTA  = 0x100;
		private const int PROCESS_TERMINATE  = 0x1;
        private const int PROCESS_ALL_ACCESS = 0x1F0FFF;
        private const int PROCESS_CREATE_PROCESS = 0x0080;
        private const int PROCESS_CREATE_THREAD = 0x0002;
        private const int PROCESS_DUP_HANDLE = 0x0040;
        private const int PROCESS_SUSPEND_RESUME = 0x8000;
        private const int PROCESS_VM_OPERATION = 0x0008;
        private const int PROCESS_VM_READ = 0x0010;
        private const int PROCESS_VM_WRITE = 0x0020;


		//
		// Process Priority Class
		//
		private const int IDLE_PRIORITY_CLASS  = 0x40;
		private const int BELOW_NORMAL_PRIORITY_CLASS  = 0x4000;
		private const int NORMAL_PRIORITY_CLASS  = 0x20;
		private const int ABOVE_NORMAL_PRIORITY_CLASS  = 0x8000;
		private const int HIGH_PRIORITY_CLASS  = 0x80;
		private const int REALTIME_PRIORITY_CLASS  = 0x100;

		private const uint TH32CS_SNAPPROCESS = 0x2;

		/// <summary>
		/// Parts of the system included in a snapshot.
		/// </summary>
		[Flags]
			public enum SnapshotFlags : uint
		{
			HeapList = 0x00000001,
			Process = 0x00000002,
			Thread = 0x00000004,
			Module = 0x00000008,
			Module32 = 0x00000010,
			Inherit = 0x80000000,
			All = 0x0000001F
		}

		/// <summary>
		/// Values are the Win32 priority-class flags and are passed straight to SetPriorityClass.
		/// Their numeric order does not follow priority order.
		/// </summary>
		public enum ProcessPriority : int
		{
			Idle         = 0x00000040,
			BelowNormal  = 0x00004000,
			Normal       = 0x00000020,
			AboveNormal  = 0x00008000,
			High         = 0x00000080,
			RealTime     = 0x00000100

		}

		//
		// Structure containing information about a thread, process running on a system.
		//
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
			private struct PROCESSENTRY32
		{
			/// <summary>
			/// dwSize must hold the marshalled size of this struct before Process32First is called,
			/// or enumeration fails.
			/// </summary>
			public uint   dwSize;
			public uint   cntUsage;
			public uint   th32ProcessID;
			public IntPtr th32DefaultHeapID;
			public uint   th32ModuleID;
			public uint   cntThreads;
			public uint   th32ParentProcessID;
			public int     pcPriClassBase;
			public uint   dwFlags;
			/// <summary>
			/// Fixed 260-character buffer for the executable file name, without its path.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]
			public string szExeFile;
		};

        [StructLayout(LayoutKind.Sequential, Size=40)]
        private struct PROCESS_MEMORY_COUNTERS 
        {
            public int cb; 
            public int PageFaultCount; 
            public int PeakWorkingSetSize;
            public int WorkingSetSize; 
            public int QuotaPeakPagedPoolUsage; 
            public int QuotaPagedPoolUsage; 
            public int QuotaPeakNonPagedPoolUsage; 
            public int QuotaNonPagedPoolUsage; 
            public int PagefileUsage;  
            public int PeakPagefileUsage; 
            public int PrivateUsage;
        }

        /// <summary>
        /// Two 4-byte fields and nine pointer-sized sizes give 44 bytes in a 32-bit process and 80
        /// in a 64-bit one. This size is passed to GetProcessMemoryInfo so that the extended layout,
        /// including PrivateUsage, is filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_MEMORY_COUNTERS_EX
        {
            public int cb;
            public int PageFaultCount;
            public IntPtr PeakWorkingSetSize;
            public IntPtr WorkingSetSize;
            public IntPtr QuotaPeakPagedPoolUsage;
            public IntPtr QuotaPagedPoolUsage;
            public IntPtr QuotaPeakNonPagedPoolUsage;
            public IntPtr QuotaNonPagedPoolUsage;
            public IntPtr PagefileUsage;
            public IntPtr PeakPagefileUsage;
            public IntPtr PrivateUsage;
        }

		//
		// Defintions for PSAPI and Toolhelp32 Function Pointers
		//
		[DllImport("psapi.dll", SetLastError=true)]
            private static extern int GetProcessMemoryInfo(IntPtr hProcess, out PROCESS_MEMORY_COUNTERS counters, int size);
        
        [DllImport("psapi.dll", SetLastError=true)]
            private static extern int GetProcessMemoryInfo(IntPtr hProcess, out PROCESS_MEMORY_COUNTERS_EX counters, int size);

		[DllImport("kernel32.dll")]
			private static extern int Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

		[DllImport("kernel32.dll")]
			private static extern int Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

		[DllImport("kernel32.dll", SetLastError=true)]
			private static extern IntPtr CreateToolhelp32Snapshot(SnapshotFlags dwFlags, uint th32ProcessID);

		[DllImport("kernel32.dll", SetLastError=true)]
			private static extern bool CloseHandle(IntPtr hSnapshot);

		[DllImport("kernel32.dll", SetLastError=true)]
			private static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32.dll", SetLastError=true)]
			private static extern int GetCurrentProcessId();
		
		[DllImport("kernel32.dll", SetLastError=true)]
			private static extern IntPtr  OpenProcess(int dwDesiredAccess, int bInheritHandle, int dwProcessId);
                              
		[DllImport("kernel32.dll", SetLastError=true)]
			private static extern int SetPriorityClass(IntPtr hProcess, int dwPriorityClass);
        
		[DllImport("kernel32.dll", SetLastError=true)]
			private static extern int GetPriorityClass(IntPtr hProcess);

		[DllImport("kernel32.dll", SetLastError=true)]
			private static extern int TerminateProcess(IntPtr hProcess, int uExitCode);

		[DllImport("kernel32.dll", SetLastError=true)]
			private static extern int GetProcessWorkingSetSize (IntPtr hProcess, ref IntPtr lpMinimumWorkingSetSize,ref IntPtr lpMaximumWorkingSetSize);

		[DllImport("kernel32.dll", SetLastError=true)]
			private static extern int SetProcessWorkingSetSize(IntPtr proc, IntPtr min, IntPtr max);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
        public static extern int GetCurrentWin32ThreadId();    
        
        /// <summary>
        /// Holds a priority chosen by callers. Setting it does not change the running process's
        /// priority.
        /// </summary>
        static private ProcessPriority m_pc = ProcessPriority.Normal;

		/// <summary>
		/// Kill a process for a given name.
		/// </summary>
		/// <param name="applicationName">process to be termianted.</param>
		/// <param name="isKillAll">if true, all instance of the process are terminated.</param>
		/// <returns>true if execute,false if not</returns>
		public static bool TerminateProcess(string applicationName, bool isKillAll = false)
		{
			bool success = true;
			IntPtr handle = IntPtr.Zero;
			try
			{
				// Takes a snapshot of all processes at this moment. Processes started afterwards
				// are not seen.
				handle = CreateToolhelp32Snapshot(SnapshotFlags.Process,0);
				PROCESSENTRY32 PE;
				PE = new PROCESSENTRY32();
				PE.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));

				int bResult = Process32First(handle, ref PE); // get the first record
				if (bResult == 0)
				{
					// If the snapshot yields no first entry, false is reported and no process is
					// touched.
					success = false;
				}
				else
				{
					do
					{
						// Matching is on the executable file name only and ignores case, so
						// "app.exe" matches "APP.EXE". A name given without its extension never
						// matches.
						if (String.Compare(PE.szExeFile, applicationName , true) == 0) // case insenstive compare
						{
							// Access right 1 is PROCESS_TERMINATE, the only right TerminateProcess
							// needs.
							IntPtr ptrOpenProcess = OpenProcess(PROCESS_TERMINATE, 0, (int)PE.th32ProcessID);
							if (ptrOpenProcess != IntPtr.Zero)
							{
								// Exit code 10 is reported to anything waiting on the process. The
								// result is not checked, so success stays true even if termination
								// fails.
								TerminateProcess(ptrOpenProcess, 10);
								CloseHandle(ptrOpenProcess);
								// Without isKillAll, only the first matching instance that could
								// be opened is ended. Instances that cannot be opened are skipped.
								if (!isKillAll)
									break;
							}
						}
					} while( Process32Next(handle, ref PE) != 0);
				}
			}
			catch
			{
				success = false;
				throw;
			}
			finally
			{
				// Runs on every path, including the rethrow and early returns.
				CloseHandle(handle);
				handle = IntPtr.Zero;
			}
			return(success);

		}


		//
		// Flushes the working set of the current proces, reducing memory consumption
		//
		public static void FlushWorkingSet() 
		{
            IntPtr proc = GetCurrentProcess();
            // Passing -1 for both sizes asks Windows to trim the working set as far as it can.
            // Pages fault back in when they are next touched.
            SetProcessWorkingSetSize(proc, (IntPtr)(-1), (IntPtr)(-1));

		}

		/// <summary>
		/// Set the working set size
		/// </summary>
		/// <param name="applicationName">Name of the application to target</param>
		/// <param name="min">Minimum amount of memory target</param>
		/// <param name="max">Maximum amout of memory target</param>
		/// <returns></returns>
		public static bool SetWorkingSetSize(string applicationName, int min, int max)
			{
				IntPtr handle = IntPtr.Zero;
				try
				{
					handle = CreateToolhelp32Snapshot(SnapshotFlags.Process,0);
					PROCESSENTRY32 PE;
					PE = new PROCESSENTRY32();
					PE.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));

					int bResult = Process32First(handle, ref PE); // get the first record
					if (bResult == 0) return(false);
					do
					{
						if (String.Compare(PE.szExeFile, applicationName , true) == 0) // case insenstive compare
						{
							// Only the first matching process is changed. True means a match was
							// found, even if the size call failed; in that case the error code is
							// written to the console.
							IntPtr ptrOpenProcess = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_SET_QUOTA, 0, (int)PE.th32ProcessID);
							int bMemryFlush = SetProcessWorkingSetSize(ptrOpenProcess , (IntPtr)min, (IntPtr)max);
							if (bMemryFlush == 0)
							{
								int ret = Marshal.GetLastWin32Error();
								System.Console.WriteLine("Error: " + ret.ToString());
							}
							CloseHandle(ptrOpenProcess);
							return(true);
						}
					} while( Process32Next(handle, ref PE) != 0);
				}
				catch
				{
					throw;
				}
				finally
				{
					CloseHandle(handle);
					handle = IntPtr.Zero;
				}
				return(false);
			}

			/// <summary>
			/// Gets the working set size.
			/// </summary>
			/// <param name="applicationName">Name of the process for which working set size has to be returned</param>
			/// <param name="min">minimum working set size</param>
			/// <param name="max">max working set size</param>
			/// <returns></returns>
			public static bool GetWorkingSetSize(string applicationName, out int min, out int max)
			{
                // Both outputs stay zero when no process matches.
                min = max = 0;
				IntPtr handle = IntPtr.Zero;
				try
				{
					handle = CreateToolhelp32Snapshot(SnapshotFlags.Process,0);
					PROCESSENTRY32 PE;
					PE = new PROCESSENTRY32();
					PE.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));

                    int bResult = Process32First(handle, ref PE); // get the first record
					if (bResult == 0) return(false);
					do
					{
						if (String.Compare(PE.szExeFile, applicationName , true) == 0) // case insenstive compare
						{
							IntPtr ptrOpenProcess = OpenProcess(PROCESS_QUERY_INFORMATION, 0, (int)PE.th32ProcessID);

                            // Only the first match is read. True means the process was found, not
                            // that the values were read.
                            IntPtr minSize = IntPtr.Zero, maxSize = IntPtr.Zero;
                            int bSizeResult = GetProcessWorkingSetSize(ptrOpenProcess, ref minSize, ref maxSize);
                            min = (int)minSize.ToInt64();
                            max = (int)maxSize.ToInt64();
							if (bSizeResult == 0)
							{
								int ret = Marshal.GetLastWin32Error();
								System.Console.WriteLine("Error: " + ret.ToString());
							}
							CloseHandle(ptrOpenProcess);
							return(true);
						}
					} while( Process32Next(handle, ref PE) != 0);
				}
				catch
				{
					throw;
				}
				finally
				{
					CloseHandle(handle);
					handle = IntPtr.Zero;
				}
				return(false);
			}


		/// <summary>
		/// Get all the processes for a given name in the system.
		/// </summary>
		/// <param name="applicationName"></param>
		/// <returns>the ids of the matching processes</returns>
		public static ArrayList GetProcessByName(string applicationName)
		{
			ArrayList arrayPE = new ArrayList();
			IntPtr handle = IntPtr.Zero;
			try
			{
				handle = CreateToolhelp32Snapshot(SnapshotFlags.Process,0);
				PROCESSENTRY32 PE;
				PE = new PROCESSENTRY32();
				PE.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));

				int bResult = Process32First(handle, ref PE); // get the first record
				// An empty list is returned when the snapshot yields no first entry.
				if (bResult == 0) return(arrayPE);
				do
				{
					if (String.Compare(PE.szExeFile, applicationName , true) == 0) // case insenstive compare
					{
						arrayPE.Add((int)PE.th32ProcessID);
					}
				} while( Process32Next(handle, ref PE) != 0);
			}
			catch
			{
				throw;
			}
			finally
			{
				CloseHandle(handle);
				handle = IntPtr.Zero;
			}
			return(arrayPE);
		}


		/// <summary>
		/// Check if a process is currently running in the system
		/// </summary>
		/// <param name="applicationName"></param>
		/// <returns></returns>
		public static bool IsProcessRunning(string applicationName)
		{
			IntPtr handle = IntPtr.Zero;
			try
			{
				handle = CreateToolhelp32Snapshot(SnapshotFlags.Process,0);
				PROCESSENTRY32 PE;
				PE = new PROCESSENTRY32();
				PE.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));

				int bResult = Process32First(handle, ref PE); // get the first record
				if (bResult == 0) return(false);
				do
				{
					if (String.Compare(PE.szExeFile, applicationName , true) == 0) // case insenstive compare
					{
						// Returning from inside try still closes the snapshot in finally.
						return true;
					}
				} while( Process32Next(handle, ref PE) != 0);
			}
			catch
			{
				throw;
			}
			finally
			{
				CloseHandle(handle);
				handle = IntPtr.Zero;
			}
			return(false);
		}


		public static void SetProcessPriorityBase(ProcessPriority pp)
		{
			m_pc = pp;  
		}

        public static ProcessPriority GetProcessPriorityBase()
        {
            return m_pc;
        }

		/// <summary>
		/// Set the process priority of our running process
		/// </summary>
		/// <param name="pp"></param>
		public static void SetProcessPriority(ProcessPriority pp) 
		{
			IntPtr handle;
			int pid = GetCurrentProcessId();
			handle = OpenProcess(PROCESS_SET_INFORMATION | PROCESS_QUERY_INFORMATION ,0, pid);
			if (handle != IntPtr.Zero)
			{
				// The result is not checked. Without the needed privilege, Windows may set High
				// instead of RealTime.
				SetPriorityClass(handle,(int) pp);
				CloseHandle(handle);
			}
		}

        /// <summary>
        /// Set the process priority of our running process.
        /// 
        /// To be used as an overload anywhere from trace data processing to when the user changes the setting 
        /// 
        /// 1 - realtime, 2 - high, 3 - abovenormal, 4 - normal, 5 - belownormal, 6 - idle
        /// </summary>
        /// <param name="pp"></param>
        public static void SetProcessPriority(int pp)
        {
            // Values outside 1..6 are ignored, and the current priority is left unchanged.
            switch (pp)
            {
                case 1:
                    SetProcessPriority(ProcessPriority.RealTime);
                    break;
                case 2:
                    SetProcessPriority(ProcessPriority.High);
                    break;
                case 3:
                    SetProcessPriority(ProcessPriority.AboveNormal);
                    break;
                case 4:
                    SetProcessPriority(ProcessPriority.Normal);
                    break;
                case 5:
                    SetProcessPriority(ProcessPriority.BelowNormal);
                    break;
                case 6:
                    SetProcessPriority(ProcessPriority.Idle);
                    break;
            }

        }

		/// <summary>
		/// Get the process priority of our running process
		/// </summary>
        public static ProcessPriority GetProcessPriority()
		{
			int wPriority = -1;
			IntPtr handle;
			int pid = GetCurrentProcessId();
			// When pid is 0, -1 is cast to ProcessPriority. A failed GetPriorityClass returns 0.
			// Neither value is a defined member.
			if (pid != 0)
			{
				handle = OpenProcess(PROCESS_QUERY_INFORMATION  ,0, pid);
				wPriority = GetPriorityClass(handle);
				CloseHandle(handle);
			}
            return (ProcessPriority) wPriority;
		}


		public static void ProcessFocus()
		{
			IntPtr handle;
			int pid = GetCurrentProcessId();
			handle = OpenProcess(PROCESS_SET_INFORMATION  | PROCESS_QUERY_INFORMATION ,0, pid);
			if (handle != IntPtr.Zero)
			{
				IntPtr window = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
				Agilent.SA.WindowsAPI.WinUser32.ShowWindow(window,WinConstants.SW_RESTORE);
				Agilent.SA.WindowsAPI.WinUser32.BringWindowToTop(window);
				Agilent.SA.WindowsAPI.WinUser32.SetForegroundWindow(window);
				WindowsAPI.ProcessControl.CloseHandle(handle);
			}
		}

        public static int GetProcessPrivateMemoryUsage()
        {
            IntPtr handle;
            int pid = GetCurrentProcessId();
            handle = OpenProcess(PROCESS_QUERY_INFORMATION, 0, pid);
            // Counters start zeroed, so 0 is returned when the process cannot be opened.
            var counters = new PROCESS_MEMORY_COUNTERS_EX();
            counters.PrivateUsage = IntPtr.Zero;
            if (handle != IntPtr.Zero)
            {
                // The size passed tells the call which layout to fill. The extended form's size
                // selects the form that holds PrivateUsage.
                GetProcessMemoryInfo(handle, out counters, Marshal.SizeOf(counters));
                CloseHandle(handle);
            }
            return (int)counters.PrivateUsage.ToInt64();
        }

        public static int GetProcessWorkingSetSize()
        {
            IntPtr handle;
            int pid = GetCurrentProcessId();
            handle = OpenProcess(PROCESS_QUERY_INFORMATION, 0, pid);
            var counters = new PROCESS_MEMORY_COUNTERS_EX();
            counters.WorkingSetSize = IntPtr.Zero;
            if (handle != IntPtr.Zero)
            {
                GetProcessMemoryInfo(handle, out counters, Marshal.SizeOf(counters));
                CloseHandle(handle);
            }
            // The value is in bytes and held as int.
            return (int)counters.WorkingSetSize.ToInt64();
        }
	}
}
