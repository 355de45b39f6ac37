namespace Agilent.SA.InstInterfaces
{
    /// <summary>The instrument's main window; it is registered once the window is up.</summary>
    public interface IContainerForm
    {
    }
}
