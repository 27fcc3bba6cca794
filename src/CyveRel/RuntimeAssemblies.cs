/*
 * Caches loaded assemblies by name, so each name goes through Assembly.Load once per instance.
 * Lookups and loads share one lock, so concurrent callers see a single dictionary entry per name.
 */
using System.Reflection;
using ArasES_TaskManager;
using System.Collections.Generic;

namespace CyveRel
{
    public class RuntimeAssemblies
    {
        private Dictionary<string, Assembly> _dictAssemblies;
		private object _oLocker = new object();

        public RuntimeAssemblies()
        {
            _dictAssemblies = new Dictionary<string, Assembly>();
        }

        public Assembly GetAssembly(string sAssemblyName)
        {
            Assembly  assembly = null;

            // A null or empty name returns null without loading anything. Assembly.Load throws on
            // a name it cannot resolve, and nothing is cached in that case.
            if (!string.IsNullOrEmpty(sAssemblyName))
            {
                lock (this._oLocker)
                {
                    if (_dictAssemblies.ContainsKey(sAssemblyName))
                        assembly = _dictAssemblies[sAssemblyName];
                    else
                    {
                        assembly = Assembly.Load(sAssemblyName);
                        if (assembly != null && !_dictAssemblies.ContainsKey(sAssemblyName))
                            _dictAssemblies.Add(sAssemblyName, assembly);
                    }
                }
            }

            return assembly;
        }
    }
}
