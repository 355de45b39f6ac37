namespace Agilent.SA.InstInterfaces
{
    /// <summary>The standard error numbers of a remote command.</summary>
    public enum ScpiStatusNumber
    {
        CommandError = -100
    }
}
