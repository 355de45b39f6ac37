using System;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>A change of a physical license: what happened and the state it is in now.</summary>
    [Serializable]
    public class PhysicalLicenseChangedEventArgs : EventArgs
    {
        public PhysicalLicenseChangedEventArgs(PhysicalLicenseEventType eventType, PhysicalLicenseState state)
        {
            EventType = eventType;
            State = state;
        }

        public PhysicalLicenseEventType EventType { get; private set; }

        public PhysicalLicenseState State { get; private set; }
    }
}
