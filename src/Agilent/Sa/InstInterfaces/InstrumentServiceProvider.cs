using System;
using System.Collections.Generic;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>
    /// Process-wide registry of the instrument's services, keyed by the type they are asked for,
    /// plus named values that parts of the program publish for others.
    /// </summary>
    public static class InstrumentServiceProvider
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
        private static readonly Dictionary<string, object> _keyValues = new Dictionary<string, object>();

        /// <summary>Registers the service under T, replacing an earlier one.</summary>
        public static void AddService<T>(T service)
        {
            AddService(typeof(T), service);
        }

        /// <summary>Registers the service under its own type and every interface it implements.</summary>
        public static void AddService(object service)
        {
            AddService(service.GetType(), service);
            foreach (Type iface in service.GetType().GetInterfaces())
                AddService(iface, service);
        }

        private static void AddService(Type type, object service)
        {
            lock (_lock)
                _services[type] = service;
        }

        /// <summary>Returns the service registered under T, or null.</summary>
        public static T GetService<T>() where T : class
        {
            lock (_lock)
            {
                object service;
                return _services.TryGetValue(typeof(T), out service) ? service as T : null;
            }
        }

        /// <summary>Returns the service registered under T; throws when there is none.</summary>
        public static T SafeGetService<T>() where T : class
        {
            T service = GetService<T>();
            if (service == null)
                throw new InvalidOperationException("Service " + typeof(T).Name + " is not available");
            return service;
        }

        public static void AddKeyValue(string key, object value)
        {
            lock (_lock)
                _keyValues[key] = value;
        }

        public static void RemoveKeyValue(string key)
        {
            lock (_lock)
                _keyValues.Remove(key);
        }
    }
}
