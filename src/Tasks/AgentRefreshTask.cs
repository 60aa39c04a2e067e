/*
 * Refreshes the agent's state through the context's zone and then sends each queued event, or, for
 * the two pong refresh types, only calls the workspace manager's hr. RefreshType chooses between
 * those paths, and Events is a set that callers fill before Handle runs. EventsRaised records that
 * the whole set was passed to Notify. Any exception on either path is logged once with the refresh
 * type and rethrown.
 */
using Galdezo.API.Common;
using Galdezo.API.Server;
using Galdezo.Deploy;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.Tasks
{
    public class AgentRefreshTask : TaskHandler
    {
        internal ZoneRefreshType RefreshType { get => refreshType; set => refreshType = value; }
        internal HashSet<Galdezo.API.Server.EventType> Events { get => events; private set => events = value; }
        internal bool EventsRaised { get => eventsRaised; private set => eventsRaised = value; }
        private ZoneRefreshType refreshType = (ZoneRefreshType)200;
        /// <summary>
        /// A HashSet, so each event type appears at most once; Handle reads it under lock(Events).
        /// </summary>
        private HashSet<Galdezo.API.Server.EventType> events = new HashSet<Galdezo.API.Server.EventType>();
        /// <summary>
        /// This becomes true only after every event in the set has been passed to Notify. It stays
        /// false on the pong path and whenever Refresh or Notify throws.
        /// </summary>
        private Boolean eventsRaised;

        internal AgentRefreshTask(ZoneContext context, Progress progress = null) : base(context, progress)
        {
        }

        internal override void Handle()
        {
            Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Notice, StringTable.Get("", 59392), RefreshType);
            try
            {
                ZoneContext context = Context;
                Zone zone = context.Zone;
                // Both pong types skip the zone refresh and the event notifications, so
                // EventsRaised is never set on this branch.
                if (RefreshType == ZoneRefreshType.PongAndStatusRefresh || RefreshType == ZoneRefreshType.PongAndIntroduce)
                {
                    Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Notice, StringTable.Get("", 62629));
                    context.WorkspaceManager.hr();
                    Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Notice, StringTable.Get("", 61123));
                }
                else
                {
                    // These are the base flags; more bits are OR-ed in only when the context has a
                    // session.
                    Galdezo.API.Server.Agent.RefreshFlags refreshFlags = (Galdezo.API.Server.Agent.RefreshFlags)65735;
                    if (context.Session != null)
                    {
                        refreshFlags |= (Galdezo.API.Server.Agent.RefreshFlags)6912;
                    }
                    try
                    {
                        zone.Refresh(context, refreshFlags, null);
                    }
                    catch (FaultException ex)
                    {
                        // Fault code 3004 is tolerated only when zone.uu is not Guid.Empty. In
                        // that case a warning is logged, the same hr call as the pong branch runs
                        // in place of the refresh, and execution goes on to the notifications. If
                        // uu is empty, or the fault has any other code, it is rethrown.
                        if ((int)ex.Code == 3004)
                        {
                            if (zone.uu.Equals(Guid.Empty))
                            {
                                throw;
                            }
                            Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Warning, StringTable.Get("", 62560));
                            Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Notice, StringTable.Get("", 62629));
                            context.WorkspaceManager.hr();
                            Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Notice, StringTable.Get("", 61123));
                        }
                        else
                        {
                            throw;
                        }
                    }
                    Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Notice, StringTable.Get("", 62980));
                    // Locking on the set itself keeps any other code that also locks Events from
                    // changing it while it is enumerated.
                    lock (Events)
                    {
                        foreach (Galdezo.API.Server.EventType item in Events)
                        {
                            context.Rest.Notify(item);
                        }
                        // This is set inside the lock, so a thread that reads it under the same
                        // lock sees it only after all notifications were sent.
                        EventsRaised = true;
                    }
                    Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Notice, StringTable.Get("", 62925));
                }
                Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Notice, StringTable.Get("", 60111), RefreshType);
            }
            catch (Exception ex)
            {
                // Faults rethrown above also land here, so each failure is logged exactly once and
                // then rethrown unchanged.
                Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Error, StringTable.Get("", 61621), RefreshType, ex);
                throw;
            }
        }
    }
}
