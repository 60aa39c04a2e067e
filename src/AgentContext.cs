using System;
using Galdezo.Agent.Config;

namespace Galdezo.Agent
{
	/// <summary>
	/// The agent's connection to one zone, shared by every context of that zone: what the zone
	/// last told the agent, and the system context that owns the connection.
	/// </summary>
	internal class AgentContext
	{
		internal object Config { get; }
		internal bool Owner { get; }
		internal ZoneContext Context { get; }
		internal DateTime FirstUpdateCheck { get; set; } = DateTime.MinValue;
		internal bool Active { get; set; }

		internal Uri Uri { get; }
		internal Guid ZoneID { get; set; }
		internal DateTime ContactedAt { get; set; } = DateTime.MinValue;

		internal AgentContext(Uri uri, bool owner)
		{
			this.Uri = uri;
			this.Owner = owner;
			this.Config = Configuration.Zone;
			this.Active = true;
			this.Context = new BLL.EnvironmentContextToken(this);
		}
	}
}
