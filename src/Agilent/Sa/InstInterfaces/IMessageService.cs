namespace Agilent.SA.InstInterfaces
{
    /// <summary>Shows messages to the user of the host program.</summary>
    public interface IMessageService
    {
        void PostAdvisoryMsg(string message);
    }
}
