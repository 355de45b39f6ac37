/*
 * Holds the application's configuration singleton and the reporter that sends configuration
 * diagnostics to Trace and to the "SA" event log. xSAConfiguration builds on XsaConfigInstanceBase
 * and hands out its public and maintenance interfaces. ConfigAppsRacHelper is the IRacHelper
 * passed to the base class when the singleton is built.
 */
using System;
using System.Diagnostics;
using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;
using Xsa.InstConfiguration;
using IxSAConfiguration = Keysight.SA.InstConfInterfaces.IxSAConfiguration;

namespace Agilent.Sa.SystemBase
{
	internal class xSAConfiguration : XsaConfigInstanceBase
	{
		static xSAConfiguration()
		{
			// Registering Reset lets the static reset handler clear the singleton.
			StaticResetHandler.Register(typeof(xSAConfiguration), Reset);
		}

		private xSAConfiguration(string currentConfig, string configFile, 
			                     IRacHelper statusReporter)
			: base(currentConfig, configFile, statusReporter)
		{}
		
		internal static xSAConfiguration CreateInstance(string currentConfig, string configFile = null, bool addService = true)
		{
			// When an instance already exists it is reused, and currentConfig and configFile are
			// ignored.
			xSAConfiguration instance = TheInstance as xSAConfiguration;
			if (instance == null)
			{
				instance = new xSAConfiguration(currentConfig, configFile, new ConfigAppsRacHelper());
			}
			if (addService)
			{
				// The service is added again on every call with addService true, including calls
				// that reuse the instance.
				InstrumentServiceProvider.AddService<IxSAConfiguration>(instance.PublicInterface);
			}
			return instance;
		}
		
		internal new static IxSAConfiguration Instance {
			get {return TheInstance.PublicInterface;}
		}

		internal static IxSAConfigMaintenance MaintenanceInstance
		{
			get {return TheInstance.MaintenanceInterface;}
		}

		internal static bool IsLoaded {
			get {return ConfigIsLoaded;}
		}

		internal new static void Reset()
		{
			ResetStatics();
		}
	}

	internal class ConfigAppsRacHelper : IRacHelper
	{
		#region Public properties
		
		private const string _eventSource = "SA";

		public TraceSwitch DebugSwitch
		{
			get { return m_debug; }
		}

		#endregion // Public properties

		#region Helpers

		public ConfigAppsRacHelper()
		{}

		public void OnProductNameValueAccessError(string unknownMsg)
		{}

		#endregion // Helpers

		#region Diagnostics

		public void PostDebugWarning(string codeSegment, string msg,
									RegAndConfigHelper.PostInstErrorEnum postInstError)
		{
			// Suppress turns off both the trace line and the event log entry.
			if (postInstError != RegAndConfigHelper.PostInstErrorEnum.Suppress )
			{
		  		string completeMsg = String.Format( "[{0}] {1}: {2}",
		  							 postInstError, codeSegment, msg );
		  		Trace.WriteLine( completeMsg );

			  	try
				{
		  			// Writing to the event log can fail, for example when the source cannot be
		  			// used. That failure is swallowed so reporting never throws.
		  			EventLog.WriteEntry(_eventSource, completeMsg,
						        EventLogEntryType.Warning);
				}
				catch {} // ignore event log issues
			}
		}

		public void PostDebugError(string codeSegment, string msg, 
									RegAndConfigHelper.PostInstErrorEnum postInstError)
		{
			// Errors go through the same path as exceptions, with no exception details and no
			// assert.
			PostDebugException(codeSegment, msg, null, false, postInstError);
		}

		public void PostDebugException(string codeSegment, string msg, Exception ex, 
										bool assert, RegAndConfigHelper.PostInstErrorEnum postInstError)
		{
			var log = new System.Text.StringBuilder();
			log.Append(codeSegment + ": " + msg);
			if ( ex != null )
			{
				log.AppendLine();
				log.Append( ex.GetType().Name + ": " + ex.Message );
				log.AppendLine();
				log.Append( ex.StackTrace );
			}

			if ( assert )
			{
			}

		  	if (postInstError != RegAndConfigHelper.PostInstErrorEnum.Suppress)
			{
				try
				{
					EventLog.WriteEntry( _eventSource, log.ToString(), EventLogEntryType.Error );
				}
				catch {} // ignore event log issues

				// The error level in brackets is used as the Trace category.
				Trace.WriteLine(log.ToString(), "[" + postInstError.ToString() + "]" );
			}

		}

		public void ReportDebugStatus(string codeSegment, string msg)
		{
			Trace.WriteLine( msg, codeSegment );
		}
		
		private static TraceSwitch m_debug =
			 new TraceSwitch("RegAndConfigHelper", "Control debug output from RegHelper and ReadWriteConfig utilities");

		#endregion // Diagnostics
	}
}
