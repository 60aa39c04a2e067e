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
        private HashSet<Galdezo.API.Server.EventType> events = new HashSet<Galdezo.API.Server.EventType>();
        private Boolean eventsRaised;

        internal AgentRefreshTask(al context, Progress progress = null) : base(context, progress)
        {
        }

        internal override void __naa52cd823b66ae2f51565341()
        {
            Galdezo.Logger.LogManager.Write((Galdezo.Logger.LogLevel)5, bl.sh("", 59392), new object[]
            {
                RefreshType
            });
            try
            {
                al context = uf;
                aj agent = context.ve;
                if (RefreshType == (ZoneRefreshType)100 || RefreshType == (ZoneRefreshType)101)
                {
                    Galdezo.Logger.LogManager.Write((Galdezo.Logger.LogLevel)5, bl.sh("", 62629));
                    context.vg.hr();
                    Galdezo.Logger.LogManager.Write((Galdezo.Logger.LogLevel)5, bl.sh("", 61123));
                }
                else
                {
                    Galdezo.API.Server.Agent.RefreshFlags refreshFlags = (Galdezo.API.Server.Agent.RefreshFlags)65735;
                    if (context.Session != null)
                    {
                        refreshFlags |= (Galdezo.API.Server.Agent.RefreshFlags)6912;
                    }
                    try
                    {
                        agent.nv(context, refreshFlags, null);
                    }
                    catch (FaultException ex)
                    {
                        if ((int)ex.Code == 3004)
                        {
                            if (agent.uu.Equals(Guid.Empty))
                            {
                                throw;
                            }
                            Galdezo.Logger.LogManager.Write((Galdezo.Logger.LogLevel)3, bl.sh("", 62560));
                            Galdezo.Logger.LogManager.Write((Galdezo.Logger.LogLevel)5, bl.sh("", 62629));
                            context.vg.hr();
                            Galdezo.Logger.LogManager.Write((Galdezo.Logger.LogLevel)5, bl.sh("", 61123));
                        }
                        else
                        {
                            throw;
                        }
                    }
                    Galdezo.Logger.LogManager.Write((Galdezo.Logger.LogLevel)5, bl.sh("", 62980));
                    lock (Events)
                    {
                        foreach (Galdezo.API.Server.EventType item in Events)
                        {
                            context.vf.io(item);
                        }
                        EventsRaised = true;
                    }
                    Galdezo.Logger.LogManager.Write((Galdezo.Logger.LogLevel)5, bl.sh("", 62925));
                }
                Galdezo.Logger.LogManager.Write((Galdezo.Logger.LogLevel)5, bl.sh("", 60111), new object[]
                {
                    RefreshType
                });
            }
            catch (Exception ex2)
            {
                Galdezo.Logger.LogManager.Write((Galdezo.Logger.LogLevel)2, bl.sh("", 61621), new object[]
                {
                    RefreshType,
                    ex2
                });
                throw;
            }
        }
    }
}
