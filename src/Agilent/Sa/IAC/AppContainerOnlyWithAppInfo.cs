/*
 * Builds a minimal application container that answers only application-info and catalog queries,
 * both backed by one ApplicationFinder. Construction sets the default power-on mode for the
 * current product family. Initialize then creates the finder. It must run before
 * GetApplicationInfo or Catalog, because both read the finder it creates. ConfigureApplications
 * registers an instance of this class as the IApplicationContainer service and then initializes
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

using Xsa.InstConfiguration;
using Keysight.SA.InstConfInterfaces;

using System.Runtime.Remoting;
using Agilent.Sa.SystemBase;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseHandlerFactory;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.SystemApplication;
using Agilent.SA.SystemInternal;
using Agilent.SA.Serialize;
using Agilent.Common.MemoryManager;

namespace Agilent.SA.IAC
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets clients in another application domain reach this
    /// container through a remoting proxy rather than receiving a serialized copy.
    /// </summary>
    public class AppContainerOnlyWithAppInfo : MarshalByRefObject, IApplicationContainer
    {
        /// <summary>
        /// Stays null until Initialize runs, so reading Catalog or calling GetApplicationInfo
        /// before that throws a NullReferenceException.
        /// </summary>
        private ApplicationFinder _af;

        public AppContainerOnlyWithAppInfo()
        {
            // Runs at construction, before Initialize. It uses the product family reported by
            // SystemInfo at that moment, so the current process configuration must already be
            // chosen.
            RegHelper.InitializeDefaultPowerOnMode(SystemInfo.ProductFamily);
        }

        /// <summary>
        /// In CreateApplicationContainerWork this is called after the license handler is created
        /// and initialized, and after this container is added to the service provider. Exceptions
        /// from it are caught and logged there, and that method then returns false.
        /// </summary>
        public void Initialize()
        {
            _af = new ApplicationFinder();
            // The finder's own setup (called with its name as spelled) fills the installed and
            // licensed collections that GetApplicationInfo and Catalog read.
            _af.Initilaize(); 
        }

        #region Load/Get Application
        public IHostedApplication LoadApplication(string appName, Type fullyQualifiedType)
        {
            throw new NotImplementedException();
        }

        public void LoadApplication(string appName)
        {
            throw new NotImplementedException();
        }

        public void LoadApplication(string appName, string measName)
        {
            throw new NotImplementedException();
        }

        public IHostedApplication GetApplication(string appName)
        {
            throw new NotImplementedException();
        }

        public string GetApplicationName(string scpiName)
        {
            throw new NotImplementedException();
        }

        List<IHostedApplication> IApplicationContainer.GetExecutingApplications()
        {
            throw new NotImplementedException();
        }

        List<IHostedApplication> IApplicationContainer.GetPreloadedApplications()
        {
            throw new NotImplementedException();
        }

        Dictionary<string, string> IApplicationContainer.LegacyNameToName => throw new NotImplementedException();
        #endregion Load/Get Application

        public IApplicationInfo GetApplicationInfo(string appName)
        {
            // Indexes the finder's InstalledApplications by application name. This is a different
            // collection from the LicensedApplications table behind Catalog. What an unknown name
            // yields depends on that collection's indexer.
            return _af.InstalledApplications[appName];
        }

        #region Misc
        // AgConAppMes can call this in its ctors. I want no change in AgConAppMes so far. 
        public void CatalogBackDoorLicensedSWApp(string appName)
        {
            throw new NotImplementedException();
        }
        public void DecatalogBackDoorLicensedSWApp(string appName)
        {
            throw new NotImplementedException();
        }
        public bool IsPreloaded(string appName)
        {
            throw new NotImplementedException();
        }
        public bool HasEnoughMemoryToLoadApp(string newAppName)
        {
            throw new NotImplementedException();
        }
        public long GetCurrentEstimatedMemoryUsage()
        {
            throw new NotImplementedException();
        }
        public string GetScpiLongName(string appName)
        {
            throw new NotImplementedException();
        }
        #endregion Misc

        #region ArrayManager
        public ArrayManager<T> GetArrayManager<T>()
        {
            throw new NotImplementedException();
        }

        public void SetArrayManager(ArrayManager<float> newArrManFloat, ArrayManager<double> newArrManDouble)
        {
            throw new NotImplementedException();
        }
        #endregion ArrayManager

        #region IApplicationContainer
        public bool ApplicationChangeInProcess => throw new NotImplementedException();

        /// <summary>
        /// Returns the finder's LicensedApplications Hashtable object itself, not a copy, so
        /// callers read and share that same table.
        /// </summary>
        public Hashtable Catalog => _af.LicensedApplications;

        public SortedList<int, IApplicationInfo> SortedCatalog => throw new NotImplementedException();

        public object CurrentApplication => throw new NotImplementedException();

        public IApplicationInfo CurrentApplicationInfo => throw new NotImplementedException();

        public string PreviousApplication => throw new NotImplementedException();

        public string LoadingApplication => throw new NotImplementedException();

        public void Advise(IApplicationContainerEvents theSink, ContainerEventType theType)
        {
            throw new NotImplementedException();
        }

        public void UnAdvise(IApplicationContainerEvents theSink, ContainerEventType theType)
        {
            throw new NotImplementedException();
        }

        public void GPIBControllerChangedEventHandler(object sender, EventArgs e)
        {
            throw new NotImplementedException();
        }
        #endregion IApplicationContainer

        #region Serializer stuff

        public event RegisterSavedDelegate RegisterSaved;
        private void dummy()
        {
            if (RegisterSaved != null) RegisterSaved(0, string.Empty); 
            throw new NotImplementedException();
        }

        public bool SaveState(string path, FileType type)
        {
            throw new NotImplementedException();
        }
        public bool SaveState(string path)
        {
            throw new NotImplementedException();
        }
        public bool SaveState(int register, string suffix)
        {
            throw new NotImplementedException();
        }
        public bool SaveScreenImage(string path)
        {
            throw new NotImplementedException();
        }
        public void SaveUserPresetState()
        {
            throw new NotImplementedException();
        }
        public bool RecallState(string path)
        {
            throw new NotImplementedException();
        }
        public bool RecallState(int register, string suffix)
        {
            throw new NotImplementedException();
        }
        public bool ImportData(string path, DataContainerType src, int index)
        {
            throw new NotImplementedException();
        }
        public bool ExportData(string path, DataContainerType dst, int index)
        {
            throw new NotImplementedException();
        }
        public void Preset(PresetType type)
        {
            throw new NotImplementedException();
        }
        public void ExportSequence(string path, bool hasSource, bool hasAnalzyer)
        {
            throw new NotImplementedException();
        }
        public void ImportSequence(string path, bool hasSource, bool hasAnalzyer)
        {
            throw new NotImplementedException();
        }
        public IDataSerializer FindDataSerializer(DataContainerType type)
        {
            throw new NotImplementedException();
        }

        #endregion Serializer stuff

    }
}
