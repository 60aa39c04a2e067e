using System.Collections.Generic;

namespace Galdezo.Agent.BLL
{
	/// <summary>The tasks the agent runs.</summary>
	public class Tasks
	{
		private static readonly List<TaskHandler> handlers = new List<TaskHandler>();

		internal static void Add(TaskHandler handler)
		{
			lock (handlers)
				handlers.Add(handler);
		}
	}
}
