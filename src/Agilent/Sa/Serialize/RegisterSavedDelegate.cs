namespace Agilent.SA.Serialize
{
    /// <summary>Told when the state is saved to a register.</summary>
    public delegate void RegisterSavedDelegate(int register, string suffix);
}
