using System.Diagnostics;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>Collects run-time diagnostic records: code markers and elapsed times.</summary>
    public interface IDiagRuntimeData
    {
        void AddCodeMarker(DiagRuntimeCategory category, string codeContext, string info);
        void AddCodeMarkerIf(TraceLevel level, DiagRuntimeCategory category, string codeContext, string info);
        void AddElapsedMsIf(TraceLevel level, DiagRuntimeCategory category, string codeContext, string info, double elapsedMs);
    }
}
