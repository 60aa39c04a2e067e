using System;
using System.IO;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Galdezo.JSON.DB;

namespace Galdezo.Agent
{
	/// <summary>The agent's own records on this device.</summary>
	internal static class Agent
	{
		/// <summary>How far a package got on this device, for one zone and user: the last action set, and the action to continue at.</summary>
		internal class AgentPackageStateEntry
		{
			public Guid packageId;
			public Guid version;
			public Guid zoneId;
			public string identity;
			public Guid? continueAt;
			public ActionSetType type;
		}

		/// <summary>The package state store, kept in a file under the data path.</summary>
		internal static JsonCollection<AgentPackageStateEntry> packageStates
		{
			get { return JsonCollection<AgentPackageStateEntry>.Open(Path.Combine(Configuration.DataPath, "PackageStates.json")); }
		}
	}
}
