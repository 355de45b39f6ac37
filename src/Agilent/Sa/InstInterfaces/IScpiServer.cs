using System.Threading;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>The instrument's remote-command server.</summary>
    public interface IScpiServer
    {
        /// <summary>Set once the applications are loaded and answer remote commands.</summary>
        WaitHandle ApplicationsReady { get; }
    }
}
