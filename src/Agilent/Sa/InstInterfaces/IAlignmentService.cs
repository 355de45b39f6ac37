namespace Agilent.SA.InstInterfaces
{
    /// <summary>The instrument's hardware alignment.</summary>
    public interface IAlignmentService
    {
        bool InitializationComplete { get; }
    }
}
