/*
 * Hands out one lazily created license handler through a remotable factory, so callers in other
 * application domains reach that handler.
 */
using System;
using System.Runtime.Remoting.Lifetime;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.LicenseHandler;

namespace Agilent.SA.LicenseHandlerFactory
{
	//====================================================================================
	/// <summary>
	/// For singleton
	/// </summary>
	public class LicenseHandlerFactory : MarshalByRefObject, ILicenseHandlerFactory
	{
	    private LicenseHandler.LicenseHandler m_handler;

        public ILicenseHandler GetInstance()
        {
            // The handler is built on the first call, and later calls return that same object.
            if (m_handler == null)
            {
                m_handler = new LicenseHandler.LicenseHandler();
            }
            return m_handler;
        }

	    public override Object InitializeLifetimeService()
		{
			// A null lease means remoting never expires this factory, so its cached handler stays
			// reachable.
			return null;
		}
	}
}
