/*
 * Records the event types passed to Notify in a list guarded by a lock on that list. Events
 * returns a copy, so callers can enumerate it while notifications go on, and Refresh empties it.
 */
using System.Collections.Generic;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent
{
	/// <summary>The REST clients of a context: the events they have been notified of.</summary>
	internal class Rest
	{
		private readonly List<EventType> events = new List<EventType>();

		internal IList<EventType> Events
		{
			get { lock (this.events) return this.events.ToArray(); }
		}

		internal Rest(ZoneContext context)
		{
		}

		internal void Refresh()
		{
			lock (this.events)
				this.events.Clear();
		}

		internal void Notify(EventType type, bool force, bool completed)
		{
			LogManager.Write(LogLevel.Notice, "Notifying REST clients of {0} [Force: {1}, Completed: {2}]", type, force, completed);
			lock (this.events)
				this.events.Add(type);
		}
	}
}
