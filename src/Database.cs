using System;
using System.IO;
using Galdezo.Agent.Config;

namespace Galdezo.Agent
{
	/// <summary>The agent's database: the zones it knows.</summary>
	internal static class Database
	{
		internal static Zones Zones { get; } = new Zones();

		/// <summary>Opens the database, with the zone that the settings name as the primary zone.</summary>
		internal static void Initialize()
		{
			Zones.Open(Configuration.Zone.Uri);
		}
	}

	/// <summary>The zones the agent knows, and the primary one, which the settings name.</summary>
	internal class Zones
	{
		internal static Zone Primary { get; private set; }

		internal void Open(string primary)
		{
			if (primary == null)
			{
				Primary = null;
				return;
			}
			Uri uri = Uri.TryCreate(primary, UriKind.Absolute, out Uri absolute) ? absolute : new Uri(Path.GetFullPath(Path.Combine(Configuration.BasePath, primary)));
			Primary = new AgentContext(uri, true).Context.Zone;
		}
	}
}
