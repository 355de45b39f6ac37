using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.SA.SystemInternal
{
    /// <summary>
    /// Classes that cache state in statics register how to clear it, so that the cached values
    /// are read again after the configuration they came from changes.
    /// </summary>
    public static class StaticResetHandler
    {
        private static readonly Dictionary<Type, Action> _resets = new Dictionary<Type, Action>();

        public static void Register(Type owner, Action reset)
        {
            lock (_resets)
                _resets[owner] = reset;
        }

        /// <summary>Runs the reset of every registered class that <paramref name="which"/> accepts.</summary>
        public static void Reset(Func<Type, bool> which)
        {
            KeyValuePair<Type, Action>[] resets;
            lock (_resets)
                resets = _resets.ToArray();
            foreach (KeyValuePair<Type, Action> reset in resets)
                if (which(reset.Key))
                    reset.Value();
        }
    }
}
