/*
 * Checks at startup that the configured Windows services and the common-services process are up,
 * and stops start-up if they are not. WaitUntilReady reads the service names from the
 * "xSA.Services" config section and polls each one with ServiceController. It retries a configured
 * number of times at a configured interval and remembers which services have been seen running.
 * EnsureInstCommonServicesRunning waits on the common-services executable if it is already
 * running, and otherwise starts it from disk and then waits. Both methods show a message box and
 * throw RequiredServicesMissingException on failure, so callers must be able to show UI and handle
 * that exception.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemApplication;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;

namespace Agilent.Sa.SystemBase
{

	/// <summary>
	/// Thrown after the user has been shown a failure dialog, with the message naming what failed.
	/// </summary>
	[Serializable()]
	public class RequiredServicesMissingException: Exception 
	{
		public RequiredServicesMissingException(): base() {}
		public RequiredServicesMissingException(string message): base(message) {}
		public RequiredServicesMissingException(string message, Exception inner) : base(message, inner) {}
		/// <summary>
		/// Serialization constructor, needed for the exception to cross remoting or serialization
		/// boundaries.
		/// </summary>
		protected RequiredServicesMissingException(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
	}



	///<summary>
		/// Use this class to wait for the required services to be ready before initiallizing inst configuration.
		///</summary>
		public static class RequiredServicesChecker
		{
			///<summary>
			/// required service is the list of all services exception the InstrumentCommonServices, which is registed in InstMode.
			///</summary>
			public static void WaitUntilReady()
			{
				if (m_debug.TraceVerbose)
				{
				}

				// Only the section's values are used as service names; its keys are ignored.
				IDictionary required = xSAConfiguration.Instance.Settings.GetSection("xSA.Services");
				if (required == null)
				{
					AssertUtil.DebugAssert("RequiredServicesChecker.WaitUntilReady()", false, "Cannot find \"xSA.Services\" section in .config file, or .config file itself is missing.", "", null);
					return;
				}

				IEnumerator enumerator = required.Values.GetEnumerator();
				Hashtable  requiredServicesIsReady = new Hashtable();
				while(enumerator.MoveNext())
				{
					// Hashtable.Add throws ArgumentException if two entries in the section give
					// the same service name.
					requiredServicesIsReady.Add(enumerator.Current, false);
				}
				// int.Parse throws if either setting is not an integer, before any service is
				// checked.
				int numberOfTrying = int.Parse(XsaConfigUtil.AppSettings["ServiceWatch.NumerOfTimes"]);
				int periodOfChecking = int.Parse(XsaConfigUtil.AppSettings["ServiceWatch.Interval"]);
				int i;
				// If numberOfTrying is 0 the loop never runs, i stays equal to it, and every
				// service is reported as not running.
				for(i = 0; i < numberOfTrying; i++)
				{
					bool allRequiredServicesAreReady = true;
					enumerator = required.Values.GetEnumerator();
					while(enumerator.MoveNext())
					{
						string serviceName = enumerator.Current as string;

						// When secure storage is not initialized, the license service is counted
						// as ready without being checked.
						if ("Agilent License Service" == serviceName && !SystemInfo.IsSecureStorageInitialized)
						{
							requiredServicesIsReady[serviceName] = true;
							continue;
						}
						
						bool serviceIsReady = (bool)requiredServicesIsReady[serviceName];
						if (serviceIsReady)
						{
							continue;
						}
						else
						{
							// A service seen running once is not checked again in later rounds, so
							// only services not yet running are polled.
							using(ServiceController sc = new ServiceController(serviceName))
							{
								// A service whose status cannot be read (not installed, or no service manager as under Mono) is not running.
								bool running;
								try { running = sc.Status == ServiceControllerStatus.Running; }
								catch (Exception e) when (e is InvalidOperationException || e is NotImplementedException) { running = false; }
								if (running)
								{
									requiredServicesIsReady[serviceName] = true;
								}
								else
								{
									allRequiredServicesAreReady = false;
									continue;
								}
							}
						}
					}
					if (allRequiredServicesAreReady)
						break;
					if (m_debug.TraceVerbose)
					{					
					}
					// The interval is in milliseconds. For example, 10 tries at 500 ms gives
					// roughly 5 s of waiting before failure.
					Thread.Sleep(periodOfChecking);
				}
				if (i == numberOfTrying)
				{
					StringBuilder nonReadyServices = new StringBuilder();
					IDictionaryEnumerator dicEnum = requiredServicesIsReady.GetEnumerator();
					while(dicEnum.MoveNext())
					{
						bool ready = (bool)dicEnum.Value;
						if (!ready)
						{
							string name = dicEnum.Key as string;
							// The first name gets no leading separator. For example, A and B not
							// ready gives "A", "B" is(are) not running!! (each name in double
							// quotes).
							if ("".Equals(nonReadyServices.ToString()))
							{
								nonReadyServices.Append("\"");
								nonReadyServices.Append(name);
								nonReadyServices.Append("\"");
							}
							else
							{
								nonReadyServices.Append(", ");
								nonReadyServices.Append("\"");
								nonReadyServices.Append(name);
								nonReadyServices.Append("\"");
							}
						}
					}
					nonReadyServices.Append(" is(are) not running!!");
				
					// The dialog blocks until the user dismisses it, and only then is the
					// exception thrown.
					MessageBox.Show("Power up failure."+Environment.NewLine+nonReadyServices.ToString(),"Check Services", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					throw new RequiredServicesMissingException(nonReadyServices.ToString());					
				}
				if (m_debug.TraceInfo)
				{	
				}
			}

			private const string _instCommonServicesProcessName = "Agilent.SA.InstCommonServices";
			private const string _instCommonServicesExeName = "Agilent.SA.InstCommonServices.exe";

			/// <summary>
			/// Returns the readiness result from WaitForReady. path, when not empty, replaces the
			/// application folder as the place to find the executable.
			/// </summary>
			public static bool EnsureInstCommonServicesRunning(int timeoutInSec = 30, EventLogEntryType errorReportLevel = EventLogEntryType.Error, string path="")
			{
				bool success = false;
				InstCommonServiceHelper.LogEvent += new InstCommonServiceHelper.LogEventDelegate(MessageLogger.Instance.PublishData);
				try
				{
					// If the process is already running, it is only waited on, and a false result
					// is returned rather than thrown.
					if (SingleApplication.IsAlreadyRunning(_instCommonServicesExeName, null, logResult:false, logSession0Instance: true))
					{
						success = InstCommonServiceHelper.WaitForReady(timeoutInSec, errorReportLevel);
						if (m_debug.TraceInfo)
						{
							
						}
						return success;
					}
					string baseFolder = Application.StartupPath;
					if (!string.IsNullOrEmpty(path)) baseFolder = path;
					string instCommonServicesPath = Path.Combine(baseFolder, _instCommonServicesExeName);
					if (!File.Exists(instCommonServicesPath))
					{
						string errorInstCommonServiceNotFound = "Failed to launch Agilent.SA.InstCommonServices.exe."+Environment.NewLine+"File does not exist: "+instCommonServicesPath;
						MessageBox.Show(errorInstCommonServiceNotFound,"Check Services", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						throw new RequiredServicesMissingException(errorInstCommonServiceNotFound);					
					}

					try
					{
						ProcessStartInfo procInfo = new ProcessStartInfo(instCommonServicesPath);
						// Disposing the Process object releases its handle but leaves the started
						// process running.
						using (Process process = new Process())
						{
							process.StartInfo = procInfo;
							process.Start();
						}
					}
					catch (Exception e)
					{
						// A launch failure is only shown to the user. The wait below still decides
						// whether the call succeeds.
						string errorMsg = string.Format("{0}: EnsureInstCommonServicesRunning() {1} while launching service: {2}",
							DateTime.Now.ToString("HH:mm:ss.fff"), e.GetType().Name, e.Message);
						MessageBox.Show(errorMsg, "Check Services", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
					
					success = InstCommonServiceHelper.WaitForReady(timeoutInSec, errorReportLevel);
					if (m_debug.TraceInfo)
					{
					}
					if (!success)
					{
						string errorInstCommonServiceCouldNotStart = "Failed to launch Agilent.SA.InstCommonServices.exe."+Environment.NewLine+ "in EnsureInstCommonServicesRunning()";
						throw new RequiredServicesMissingException(errorInstCommonServiceCouldNotStart);
					}
				}
				finally
				{
					InstCommonServiceHelper.LogEvent -= new InstCommonServiceHelper.LogEventDelegate(MessageLogger.Instance.PublishData);
				}
				return success;
		}
		///<summary>
		/// This value will determine which debug output messages are 
		/// output by the RequiredServicesChecker component.
		///	Off - no debug output
		///	Error - display error messages only
		///	Warining - display warning and error messages only
		///	Info - display information, warning and error messages
		///	Verbose - display all messages
		/// Set in .config file 
		///	<add name="RequiredServicesChecker" value="3" />
		/// </summary>
		private static TraceSwitch m_debug =
			new TraceSwitch("RequiredServicesChecker", "Control debug output for the RequiredServicesChecker class", "4");
	}

}
