namespace Agilent.SA.InstInterfaces
{
    /// <summary>The user interface the instrument presents.</summary>
    public enum UiType
    {
        WinForms,
        WPF,
        Simple
    }
}
