namespace Agilent.SA.BaseInterfaces
{
    /// <summary>The remoting ports of the instrument and of its physics service.</summary>
    public interface ISaChannelInfo
    {
        int Port { get; }
        int PhysicsPort { get; }
    }
}
