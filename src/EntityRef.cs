using System;
using Galdezo.Rest;

namespace Galdezo.Agent
{
	public enum EntityType
	{
		Package,
		Deployment,
		Content
	}

	/// <summary>A reference to an entity of the zone, by its ID and type.</summary>
	[RestResource]
	public class EntityRef
	{
		private readonly Guid id;
		private readonly EntityType type;

		[RestProperty]
		public Guid ID { get { return this.id; } }

		[RestProperty]
		public EntityType Type { get { return this.type; } }

		internal EntityRef(Guid id, EntityType type)
		{
			this.id = id;
			this.type = type;
		}
	}
}
