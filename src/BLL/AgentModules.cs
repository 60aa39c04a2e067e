/*
 * Builds the module list anew on each call: the agent's own assembly first, then each loaded
 * plugin, as name and version text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Galdezo.Agent.BLL
{
    /// <summary>The agent's modules: its own assembly and its plugins, with their versions.</summary>
    public class AgentModules : EntityCollection<string, AgentModule>
    {
        internal AgentModules()
        {
        }

        /// <summary>
        /// Searches by assembly name; it gives null when none matches and the first match when
        /// names repeat.
        /// </summary>
        public override AgentModule Get(ZoneContext context, string id)
        {
            return List(context).FirstOrDefault(m => m.ID == id);
        }

        public override IEnumerable<AgentModule> List(ZoneContext context)
        {
            foreach (Assembly assembly in new[] { typeof(AgentModules).Assembly }.Concat(PluginSystem.Assemblies))
                yield return new AgentModule(assembly.GetName().Name, assembly.GetName().Version.ToString());
        }
    }
}
