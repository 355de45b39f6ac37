namespace Agilent.SA.InstInterfaces
{
    /// <summary>Category of a run-time diagnostic record.</summary>
    public enum DiagRuntimeCategory
    {
        Boot,
        Info,
        LowPriority,
        Licensing,
        FrameworkRemoting,
        StandardKit
    }
}
