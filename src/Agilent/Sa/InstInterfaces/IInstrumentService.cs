namespace Agilent.SA.InstInterfaces
{
    /// <summary>A named service of the instrument.</summary>
    public interface IInstrumentService
    {
        string Name { get; }
    }
}
