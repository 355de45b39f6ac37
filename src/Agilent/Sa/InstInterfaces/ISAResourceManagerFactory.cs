namespace Agilent.SA.InstInterfaces
{
    /// <summary>Loads message catalogs and hands them out by name.</summary>
    public interface ISAResourceManagerFactory
    {
        ISAResourceManager CreateResourceManager(string name, string catalogPath);
        ISAResourceManager GetResourceManager(string name);
    }
}
