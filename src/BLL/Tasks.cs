using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Agent.BLL
{
	/// <summary>The tasks the agent runs.</summary>
	public class Tasks : EntityCollection<Guid, Galdezo.Rest.Task>
	{
		private static readonly List<TaskHandler> handlers = new List<TaskHandler>();

		internal Tasks()
		{
		}

		internal static void Add(TaskHandler handler)
		{
			lock (handlers)
				handlers.Add(handler);
		}

		public override Galdezo.Rest.Task Get(ZoneContext context, Guid id)
		{
			return List(context).FirstOrDefault(t => t.ID == id);
		}

		public override IEnumerable<Galdezo.Rest.Task> List(ZoneContext context)
		{
			lock (handlers)
				return handlers.Select(h => new Galdezo.Rest.Task(h)).ToList();
		}
	}
}
