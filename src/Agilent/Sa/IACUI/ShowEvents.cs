/*
 * Relays UI requests through static events: views subscribe, and any code raises a request through
 * a Raise method with a null sender and EventArgs.Empty, without holding a reference to the view.
 * Each Raise method does nothing when there are no subscribers. The internal events carry
 * list-editing and restart requests that only this assembly can subscribe to or raise, except
 * ApplyChanges, whose raiser is public.
 */
using System;

namespace Agilent.SA.IACUI
{
    public class ShowEvents
    {

        /// <summary>
        /// Static events hold strong references to their handlers, so a subscribed view stays
        /// reachable until it unsubscribes.
        /// </summary>
        static public event EventHandler ShowErrors;
        static public event EventHandler ShowSystem;
        static public event EventHandler ShowSoftware;
        static public event EventHandler ShowHardware;
        static public event EventHandler ShowCopyright;
        static public event EventHandler ShowSourceSelfTest;
        static public event EventHandler ShowRFIOSelfTest;
        static public event EventHandler ShowFECSelfTest;
        static public event EventHandler ShowHwStatistics;
        static public event EventHandler ShowMeasurementBar;
        static public event EventHandler HideMeasurementBar;
        static public event EventHandler ShowLxiView;
        static public event EventHandler ShowLxiEventLogView;
        static public event EventHandler ShowConfigModesView;
        static public event EventHandler ShowFpgaConfigView;
        static public event EventHandler ShowSoftwareSupport;
        static public event EventHandler ShowRemoteConfig;

        /// <summary>
        /// Internal, so only code in this assembly can subscribe to or raise these list-editing
        /// requests.
        /// </summary>
        static internal event EventHandler SelectAll;
        static internal event EventHandler DeselectAll;
        static internal event EventHandler MoveUp;
        static internal event EventHandler MoveDown;
        static internal event EventHandler SelectDeslect;
        static internal event EventHandler ApplyChanges;

        static internal event EventHandler RestartXSA;

		/// <summary>
		/// Passes null as the sender because the events are static; handlers must not rely on the
		/// sender to identify the source.
		/// </summary>
		static public void RaiseShowRemoteConfig()
		{
			if (ShowRemoteConfig != null)
				ShowRemoteConfig(null, EventArgs.Empty);
		}

        
        static public void RaiseShowErrors()
        {
            if (ShowErrors != null)
            {
                ShowErrors(null , EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises the same ShowErrors event with the same arguments as RaiseShowErrors, so
        /// subscribers see no difference between the two calls.
        /// </summary>
        static public void RaiseShowErrorsNoStateChange()
        {
            if (ShowErrors != null)
                ShowErrors(null, EventArgs.Empty);
        }

        static public void RaiseShowSystem()
        {
            if (ShowSystem != null)
            {
                ShowSystem(null , EventArgs.Empty);
            }
        }

        static public void RaiseShowSoftware()
        {
            if (ShowSoftware != null)
            {
                ShowSoftware(null , EventArgs.Empty);
            }
        }


        static public void RaiseShowHardware()
        {
            if (ShowHardware != null)
            {
                ShowHardware(null , EventArgs.Empty);
            }
        }

        static public void RaiseShowCopyright()
        {
            if (ShowCopyright != null)
                ShowCopyright(null, EventArgs.Empty);
        }

        static public void RaiseShowHwStatistics()
        {
            if (ShowHwStatistics != null)
            {
                ShowHwStatistics(null, EventArgs.Empty);
            }
        }

        static public void RaiseShowSourceSelfTest()
        {
            if (ShowSourceSelfTest != null)
            {
                ShowSourceSelfTest(null, EventArgs.Empty);
            }
        }

        static public void RaiseShowRFIOSelfTest()
        {
            if (ShowRFIOSelfTest != null)
            {
                ShowRFIOSelfTest(null, EventArgs.Empty);
            }
        }

        static public void RaiseShowFECSelfTest()
        {
            if (ShowFECSelfTest != null)
            {
                ShowFECSelfTest(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Measurement bar show and hide are separate events rather than one toggle, so each
        /// subscriber handles both directions itself.
        /// </summary>
        static public void RaiseShowMeasurementBar()
        {
            if (ShowMeasurementBar != null)
                ShowMeasurementBar(null, EventArgs.Empty);
        }

        static public void RaiseHideMeasurementBar()
        {
            if (HideMeasurementBar != null)
                HideMeasurementBar(null, EventArgs.Empty);
        }

        static public void RaiseLxi()
        {
            if (ShowLxiView != null)
            {
                ShowLxiView(null, EventArgs.Empty);
            }
        }

        static public void RaiseLxiEventLog()
        {
            if (ShowLxiEventLogView != null)
            {
                ShowLxiEventLogView(null, EventArgs.Empty);
            }
        }

        static public void RaiseConfigModesView()
        {
            if (ShowConfigModesView != null)
            {
                ShowConfigModesView(null, EventArgs.Empty);
            }
        }

        static public void RaiseFpgaConfigView()
        {
            if (ShowFpgaConfigView != null)
            {
                ShowFpgaConfigView(null, EventArgs.Empty);
            }
        }

        static public void RaiseShowSoftwareSupport()
        {
            if (ShowSoftwareSupport != null)
            {
                ShowSoftwareSupport(null, EventArgs.Empty);
            }
        }



        internal static void RaiseSelectAll()
        {
            if (SelectAll != null)
            {
                SelectAll(null, EventArgs.Empty);
            }
        }

        internal static void RaiseDeselectAll()
        {
            if (DeselectAll != null)
            {
                DeselectAll(null, EventArgs.Empty);
            }
        }

        internal static void RaiseMoveUp()
        {
            if (MoveUp != null)
            {
                MoveUp(null, EventArgs.Empty);
            }
        }

        internal static void RaiseMoveDown()
        {
            if (MoveDown != null)
            {
                MoveDown(null, EventArgs.Empty);
            }
        }

        internal static void RaiseSelectDeselect()
        {
            if (SelectDeslect != null)
            {
                SelectDeslect(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Public although ApplyChanges is internal: outside code can trigger an apply but cannot
        /// subscribe to it.
        /// </summary>
        public static void RaiseApplyChanges()
        {
            if (ApplyChanges != null)
            {
                ApplyChanges(null,EventArgs.Empty);
            }
        }

        /// <summary>
        /// Internal, so only code in this assembly can request the restart; nothing happens unless
        /// a handler is attached.
        /// </summary>
        internal static void RaiseRestartXSA()
        {
            if (RestartXSA != null)
                RestartXSA(null, EventArgs.Empty);
        }
    }
}
