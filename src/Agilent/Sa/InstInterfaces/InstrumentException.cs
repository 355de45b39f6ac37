using System;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>An error of an instrument command, with the error number that a remote caller reads.</summary>
    public class InstrumentException : Exception
    {
        public InstrumentException(ScpiStatusNumber statusNumber, Exception inner)
            : base(inner.Message, inner)
        {
            StatusNumber = statusNumber;
        }

        public ScpiStatusNumber StatusNumber { get; private set; }
    }
}
