using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using Agilent.SA.InstInterfaces;

namespace Agilent.SA.Utils
{
    /// <summary>
    /// Loads message catalogs: assemblies whose embedded .resources hold the texts by key. Each
    /// catalog is registered under a name (e.g. "BaseInstrument") and handed out by that name.
    /// </summary>
    public class SAResourceManagerFactory : ISAResourceManagerFactory
    {
        private readonly Dictionary<string, ISAResourceManager> _managers = new Dictionary<string, ISAResourceManager>();

        public ISAResourceManager CreateResourceManager(string name, string catalogPath)
        {
            Assembly catalog = Assembly.LoadFrom(catalogPath);
            List<ResourceManager> resources = new List<ResourceManager>();
            foreach (string resourceName in catalog.GetManifestResourceNames())
            {
                if (resourceName.EndsWith(".resources"))
                    resources.Add(new ResourceManager(resourceName.Substring(0, resourceName.Length - ".resources".Length), catalog));
            }
            ISAResourceManager manager = new CatalogResourceManager(resources);
            lock (_managers)
                _managers[name] = manager;
            return manager;
        }

        public ISAResourceManager GetResourceManager(string name)
        {
            lock (_managers)
            {
                ISAResourceManager manager;
                return _managers.TryGetValue(name, out manager) ? manager : null;
            }
        }

        private class CatalogResourceManager : ISAResourceManager
        {
            private readonly List<ResourceManager> _resources;

            public CatalogResourceManager(List<ResourceManager> resources)
            {
                _resources = resources;
            }

            /// <summary>The text of the key in the first resource that has it, or null.</summary>
            public string GetMessage(string key)
            {
                foreach (ResourceManager resource in _resources)
                {
                    string text = resource.GetString(key);
                    if (text != null)
                        return text;
                }
                return null;
            }
        }
    }
}
