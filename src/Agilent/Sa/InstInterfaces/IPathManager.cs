namespace Agilent.SA.InstInterfaces
{
    /// <summary>The instrument's folders.</summary>
    public interface IPathManager
    {
        /// <summary>The folder the instrument's programs run from.</summary>
        string AppRoot { get; }
    }
}
