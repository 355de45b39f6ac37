namespace Agilent.SA.InstInterfaces
{
    /// <summary>Lets a view ask the host program to exit or restart.</summary>
    public interface IHostLifeCycle
    {
        bool XSARestart { set; }
        bool IsConfirmationMessageNeeded { set; }
        void Exit();
    }
}
