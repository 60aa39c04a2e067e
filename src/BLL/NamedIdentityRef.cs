/*
 * Exposes an identity as a read-only REST resource with its ID, type, name and display name, built
 * either from an Identity object or from separately supplied values.
 */
using System;
using Galdezo.Rest;
using Galdezo.Deploy;

namespace Galdezo.Agent.BLL {
	[RestResource]
	public class NamedIdentityRef {
		[RestProperty]
		public string ID { get; }
		[RestProperty]
		public IdentityType Type { get; }
		[RestProperty]
		public string Name { get; }
		[RestProperty]
		public string DisplayName { get; }

		internal NamedIdentityRef(Identity identity) {
			ID = identity.ID;
			// Any server identity type other than User is mapped to Group.
			Type = (identity.Type == API.Server.V2.Common.IdentityType.User) ? IdentityType.User : IdentityType.Group;
			Name = identity.Name;
			DisplayName = identity.DisplayName;
		}
		internal NamedIdentityRef(String id, IdentityType type, String name, String displayName) {
			ID = id;
			Type = type;
			Name = name;
			DisplayName = displayName;
		}
	}
}
