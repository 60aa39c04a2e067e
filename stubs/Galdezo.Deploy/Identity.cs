// Stand-in for the maker's deployment library (Galdezo.Deploy): the identity of the user of a
// desktop session, as the session's clone service reports it.
using System;
using System.Collections.Generic;

namespace Galdezo.Deploy
{
	public class Identity
	{
		public DeployContext OwnerContext { get; }
		public VariableSet Variables { get; } = new VariableSet();

		public Identity(DeployContext ownerContext)
		{
			this.OwnerContext = ownerContext;
		}
	}

	/// <summary>The identities of the users of the desktop sessions, by session.</summary>
	public static class CloneService
	{
		private static readonly Dictionary<Guid, Identity> identities = new Dictionary<Guid, Identity>();

		public static Identity Get(Guid sessionId)
		{
			lock (identities)
				return identities.TryGetValue(sessionId, out Identity identity) ? identity : null;
		}
	}
}
