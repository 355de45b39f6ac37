namespace Agilent.SA.Serialize
{
    /// <summary>Saves and recalls one kind of data. This program has none.</summary>
    public interface IDataSerializer
    {
    }
}
