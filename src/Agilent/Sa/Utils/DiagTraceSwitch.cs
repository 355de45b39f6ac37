using System.Diagnostics;

namespace Agilent.SA.Utils
{
    /// <summary>A TraceSwitch whose level comes from the application configuration, as any TraceSwitch.</summary>
    public class DiagTraceSwitch : TraceSwitch
    {
        public DiagTraceSwitch(string displayName, string description)
            : base(displayName, description)
        {
        }

        public DiagTraceSwitch(string displayName, string description, string defaultSwitchValue)
            : base(displayName, description, defaultSwitchValue)
        {
        }
    }
}
