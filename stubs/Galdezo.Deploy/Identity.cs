// Stand-in for the maker's deployment library (Galdezo.Deploy): the identity of the user of a
// desktop session, as the session's clone service reports it.
using System;
using System.Collections.Generic;
using Galdezo.Agent;
using Galdezo.API.Server.V2.Common;

namespace Galdezo.Deploy
{
	public class Identity
	{
		public string ID { get; }
		public string Name { get; }
		public string DisplayName { get; }
		public IdentityType Type { get; }
		public DeployContext OwnerContext { get; }
		public VariableSet Variables { get; } = new VariableSet();

		public Identity(string id, string name, string displayName, IdentityType type, DeployContext ownerContext)
		{
			this.ID = id;
			this.Name = name;
			this.DisplayName = displayName;
			this.Type = type;
			this.OwnerContext = ownerContext;
		}

		/// <summary>Runs a package filter for this identity, with its variables.</summary>
		internal bool ExecuteFilter(ZoneContext context, Filter filter, object data, VariableSet variables)
		{
			return FilterHandlers.Get(filter).Match(context, filter, data, new VariableSet(variables, this.Variables));
		}
	}

	/// <summary>The identities of the users of the desktop sessions, by session.</summary>
	public static class CloneService
	{
		private static readonly Dictionary<Guid, Identity> identities = new Dictionary<Guid, Identity>();

		/// <summary>A desktop session tells the identity of its user.</summary>
		public static void Add(Guid sessionId, Identity identity)
		{
			lock (identities)
				identities[sessionId] = identity;
		}

		public static Identity Get(Guid sessionId)
		{
			lock (identities)
				return identities.TryGetValue(sessionId, out Identity identity) ? identity : null;
		}
	}
}
