/*
 * Tracks task handlers in one static list that every instance shares, with access guarded by
 * locking that list. An instance made with a zone's AgentContext sees only that zone's handlers;
 * one made without a scope sees all of them. Handlers stay listed until Clean removes the finished
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Agent.BLL
{
    /// <summary>The tasks the agent runs.</summary>
    public class Tasks : EntityCollection<Guid, Galdezo.Rest.Task>
    {
        private static readonly List<TaskHandler> handlers = new List<TaskHandler>();
        private readonly AgentContext scope;

        internal Tasks()
        {
        }

        /// <summary>The tasks of one zone.</summary>
        internal Tasks(AgentContext scope)
        {
            this.scope = scope;
        }

        private bool InScope(TaskHandler handler)
        {
            // With no scope set, every handler matches.
            return this.scope == null || handler.Context.AgentContext == this.scope;
        }

        /// <summary>Stops tracking the finished tasks.</summary>
        internal void Clean()
        {
            lock (handlers)
                handlers.RemoveAll(h => h.Done && InScope(h));
        }

        /// <summary>Waits for the running tasks; whether they finished within the time.</summary>
        internal static bool WaitAll(int timeout)
        {
            List<TaskHandler> running;
            lock (handlers)
                running = handlers.Where(h => !h.Done).ToList();
            // Only handlers running at the time of the snapshot are waited for. The wait runs on a
            // pool thread so that the timeout can bound it, and false means the timeout passed
            // first.
            return System.Threading.Tasks.Task.Run(() => TaskHandler.WaitAll(running)).Wait(timeout);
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
            // The list is built under the lock, so a concurrent Add can't change it during
            // enumeration.
            lock (handlers)
                return handlers.Where(InScope).Select(h => new Galdezo.Rest.Task(h)).ToList();
        }
    }
}
