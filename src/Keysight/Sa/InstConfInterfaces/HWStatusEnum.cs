namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>Whether the hardware of a process configuration is in the instrument.</summary>
    public enum HWStatusEnum
    {
        Installed,
        NotInstalled
    }
}
