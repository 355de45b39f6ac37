namespace Agilent.SA.InstInterfaces
{
    /// <summary>Gives the texts of one message catalog by key.</summary>
    public interface ISAResourceManager
    {
        string GetMessage(string key);
    }
}
