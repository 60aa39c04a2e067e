using System.Collections.Generic;

namespace Galdezo.Agent
{
	/// <summary>The context's settings, which ZoneContext.ResetVariables drops.</summary>
	internal class Settings
	{
		private readonly Dictionary<string, string> values = new Dictionary<string, string>();

		internal Settings(ZoneContext context)
		{
		}

		internal void Reset()
		{
			lock (this.values)
				this.values.Clear();
		}
	}

	/// <summary>The teams of the context's user, which ZoneContext.ResetVariables updates.</summary>
	internal class WorkspaceTeams
	{
		private readonly List<string> teams = new List<string>();

		internal WorkspaceTeams(ZoneContext context)
		{
		}

		internal void Update()
		{
			lock (this.teams)
				this.teams.Clear();
		}
	}

	/// <summary>The properties of the context's workspace items, which ZoneContext.ResetVariables refreshes.</summary>
	internal class WorkspaceItems
	{
		private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

		internal WorkspaceItems(ZoneContext context)
		{
		}

		internal void RefreshProperties()
		{
			lock (this.properties)
				this.properties.Clear();
		}
	}

	/// <summary>The context's recent activity, which ZoneContext.ResetVariables refreshes.</summary>
	internal class Activity
	{
		private readonly List<string> entries = new List<string>();

		internal Activity(ZoneContext context)
		{
		}

		internal void Refresh()
		{
			lock (this.entries)
				this.entries.Clear();
		}
	}
}
