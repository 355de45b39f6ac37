namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>What provides the measurement physics: nothing, or the measurement application itself.</summary>
    public enum PhysicsImplementationEnum
    {
        None,
        MeasApp
    }
}
