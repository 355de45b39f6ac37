/*
 * Times a section of code. The stopwatch starts in the field initializer, so timing begins at
 * construction. Each Stop overload falls back to the level and parameter text given to the
 * constructor. The private Stop sends the elapsed milliseconds to the diagnostics service, looked
 * up at stop time, or formats them to the trace.
 */
using System.Diagnostics;
using Agilent.SA.InstInterfaces;

namespace Agilent.SA.Utils
{
    /// <summary>
    /// Measures the time from construction to Stop and records it with the IDiagRuntimeData
    /// service, or writes it to the trace when that service is not there.
    /// </summary>
    public class DiagRuntimeIntervalTimer
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly string _codeContext;
        private readonly DiagRuntimeCategory _category;
        private readonly TraceLevel _level;
        private readonly string _paramInfo;

        public DiagRuntimeIntervalTimer(string codeContext, DiagRuntimeCategory category,
                                        TraceLevel level = TraceLevel.Info, string paramInfo = "")
        {
            _codeContext = codeContext;
            _category = category;
            _level = level;
            _paramInfo = paramInfo;
        }

        public void Stop()
        {
            Stop(_level, _paramInfo);
        }

        public void Stop(string paramInfo)
        {
            Stop(_level, paramInfo);
        }

        public void Stop(TraceLevel level)
        {
            Stop(level, _paramInfo);
        }

        private void Stop(TraceLevel level, string paramInfo)
        {
            // Nothing stops Stop from being called twice; a second call reports the same elapsed
            // time again.
            _watch.Stop();
            double elapsedMs = _watch.Elapsed.TotalMilliseconds;
            IDiagRuntimeData data = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
            // The level only reaches the service, which decides by it; the trace fallback always
            // writes, as in "Load [Category] x: 12.3 ms".
            if (data != null)
                data.AddElapsedMsIf(level, _category, _codeContext, paramInfo, elapsedMs);
            else
                Trace.WriteLine(string.Format("{0} [{1}] {2}: {3:F1} ms", _codeContext, _category, paramInfo, elapsedMs));
        }
    }
}
