namespace Agilent.SA.InstInterfaces
{
    /// <summary>A sink for the container's events. This program's container raises none.</summary>
    public interface IApplicationContainerEvents
    {
    }
}
