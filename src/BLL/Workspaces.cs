using System;

namespace Galdezo.Agent.BLL
{
    /// <summary>The workspaces of a zone: the contexts of the desktop sessions that used it.</summary>
    internal class Workspaces
    {
        private readonly AgentContext agent;

        internal Workspaces(AgentContext agent)
        {
            this.agent = agent;
        }

        /// <summary>Drops the workspaces unused for the given time; gives how many.</summary>
        internal int Clean(EnvironmentContextToken token, TimeSpan unused)
        {
            return EnvironmentContextToken.Clean(this.agent, DateTime.UtcNow - unused);
        }
    }
}
