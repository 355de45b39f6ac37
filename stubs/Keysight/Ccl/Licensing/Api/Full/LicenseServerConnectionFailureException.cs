// Stand-in for the installed-license store's library (see README): the store could not be reached.
using System;

namespace Keysight.Ccl.Licensing.Api.Full
{
    public class LicenseServerConnectionFailureException : Exception
    {
        public LicenseServerConnectionFailureException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
