namespace Agilent.SA.InstInterfaces
{
    /// <summary>Kinds of container events. This program's container raises none.</summary>
    public enum ContainerEventType
    {
    }
}
