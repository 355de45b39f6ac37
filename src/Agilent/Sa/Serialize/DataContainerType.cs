namespace Agilent.SA.Serialize
{
    /// <summary>Names a kind for the container's save and recall calls, which this program does not make.</summary>
    public enum DataContainerType
    {
    }
}
