using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Galdezo.Agent.Config;
using Galdezo.Logger;

namespace Galdezo.Agent.BLL
{
    /// <summary>The agent's plugins: the assemblies in the Plugins folder under the agent's base path.</summary>
    public static class PluginSystem
    {
        private static List<Assembly> assemblies = new List<Assembly>();

        internal static IEnumerable<Assembly> Assemblies { get { return assemblies; } }

        /// <summary>Loads the plugin assemblies, each beside the agent's own.</summary>
        internal static void Initialize()
        {
            List<Assembly> loaded = new List<Assembly>();
            string folder = Path.Combine(Configuration.BasePath, "Plugins");
            if (Directory.Exists(folder))
            {
                AssemblyLoadContext plugins = new AssemblyLoadContext("Plugins");
                foreach (string file in Directory.GetFiles(folder, "*.dll"))
                {
                    try { loaded.Add(plugins.LoadFromAssemblyPath(file)); }
                    catch (Exception ex) { LogManager.Write(LogLevel.Error, "Failed to load plugin {0}", file, ex); }
                }
            }
            assemblies = loaded;
        }

        /// <summary>The classes of the plugins that derive from the type.</summary>
        internal static IEnumerable<Type> GetClasses(Type type)
        {
            return assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && type.IsAssignableFrom(t));
        }
    }
}
