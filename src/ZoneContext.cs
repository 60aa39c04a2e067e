/*
 * Deployment context for a zone, built either as the agent's root context or for a user and
 * optional session. The constructor creates the helper components, each given this context, and
 * ResetVariables refreshes them in a fixed order. Refresh coordinates AgentRefresh tasks under a
 * lock, so concurrent callers share a running or just-finished refresh and attach notifications to
 * it.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.BLL;
using Galdezo.Agent.TaskHandlers;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent
{
	public class ZoneContext : DeployContext
	{
		internal bool IsOwner
		{
			get
			{
				// Requires an owning agent. The root context always owns, a context without a
				// session never does, and a session with an empty ID does. Any other session owns
				// only when it matches the session of the identity's owner context.
				if (!this.AgentContext.Owner)
					return false;

				if (this.AgentContext.Context == this)
					return true;

				if (this.Session == null)
					return false;

				if (this.Session.ID == Guid.Empty)
					return true;

				Guid? ownerSession = this.Identity?.OwnerContext?.Session?.ID;
				return ownerSession.HasValue && this.Session.ID == ownerSession.Value;
			}
		}
		internal AgentContext AgentContext { get { return this.acontext; } }
		internal Rest Rest { get { return this.rest; } }
		internal Activity Activity { get { return this.activity; } }
		internal Zone Zone { get { return this.zone; } }
		internal WorkspaceItems Packages { get { return this.packages; } }
		internal BLL.Contexts BLLContext { get { return this.context; } }
        internal Settings Settings { get { return this.settings; } }
        internal WorkspaceTeams Teams { get { return this.teams; } }

		internal Identity Identity { get { return this.User == null ? null : CloneService.Get(this.User.SessionID); } }
		internal AgentServiceBase.IMSMethods SessionMethods { get { return this.Session == null ? null : AgentServiceBase.Get(this.Session.ID); } }

		internal BLL.Variables Vars { get { return variables; } set { variables = value; } }
		internal VariableSet Variables
		{
			get
			{
				VariableSet own = this.Vars.Current;

				// The root context joins the global set with its own. Other contexts start from
				// the root's variables, plus the identity's when there is one, then add their own.
				// A context with no variables of its own gets the underlying set unwrapped.
				if (this.AgentContext.Context == this)
					return own.Count > 0 ? new VariableSet(new VariableSet[] { GlobalVariables.Set, own }) : GlobalVariables.Set;

				VariableSet result = this.Identity != null ? new VariableSet(new VariableSet[] { this.AgentContext.Context.Variables, this.Identity.Variables }) : this.AgentContext.Context.Variables;

				return own.Count > 0 ? new VariableSet(new VariableSet[] { result, own }) : result;
			}
		}

		private readonly AgentContext acontext;
		private readonly Rest rest;
		private readonly Activity activity;
		private readonly Zone zone;
		private readonly WorkspaceItems packages;
        private readonly BLL.Contexts context;
		private readonly Settings settings;
		private readonly WorkspaceTeams teams;
		private BLL.Variables variables;

		private DateTime last_refresh = DateTime.MinValue;
		private readonly List<AgentRefresh> taskHandlers = new List<AgentRefresh>();

		/// <summary>
		/// Each component receives this context while this constructor is still running, so one
		/// that reads another during construction sees only those created before it.
		/// </summary>
		private ZoneContext(AgentContext agentContext, UserContext userContext, SessionContext sessionContext) : base(agentContext.Config, userContext, sessionContext)
		{
			this.acontext = agentContext;

			this.rest = new Rest(this);
			this.packages = new WorkspaceItems(this);
            this.context = new BLL.Contexts();
            this.activity = new Activity(this);
			this.zone = new Zone(this);
			this.Vars = new BLL.Variables(this);
			this.settings = new Settings(this);
			this.teams = new WorkspaceTeams(this);
        }

        internal ZoneContext(AgentContext agentContext) : this(agentContext, null, null) {
		}
		internal ZoneContext(ZoneContext zoneContext, UserContext userContext) : this(zoneContext.AgentContext, userContext, null) {
		}
		internal ZoneContext(AgentContext agentContext, Guid sessionId, UserContext userContext) : this(agentContext, userContext, new SessionContext(sessionId)) {
		}

		internal void ResetVariables()
		{
			this.Settings.Reset();
			this.Teams.Update();
			this.Packages.RefreshProperties();
			this.Activity.Refresh();
			this.Vars.All();
			this.Rest.Refresh();
		}

		internal TaskHandler Refresh(Deploy.ZoneRefreshType refreshType, EventType notify = EventType.Completed, bool wait = true, bool force = false)
		{
			AgentRefresh refresher = null;

			lock (this.taskHandlers)
			{
				foreach (AgentRefresh refresh in this.taskHandlers)
				{
					// Takes the first tracked refresher whose type compares at or above the
					// requested type, before the adjustment below changes it.
					if (refresh.RefreshType >= refreshType)
					{
						refresher = refresh;
						break;
					}
				}

				bool skipWait = false;
				int waitTime = 5000;

				// Before the first tracked refresh or the agent's first update check, a Zero
				// request becomes Normal. On an active agent, Normal and Insonsequential requests
				// get the same treatment: a 2000 ms wait instead of 5000, with skipWait set.
				if (this.last_refresh == DateTime.MinValue || this.AgentContext.FirstUpdateCheck == DateTime.MinValue)
				{
					if(refreshType == ZoneRefreshType.Zero)
					{
						waitTime = 2000;
						refreshType = ZoneRefreshType.Normal;
						skipWait = true;
					}
					else if (this.AgentContext.Active)
					{
						if (refreshType == ZoneRefreshType.Normal || refreshType == ZoneRefreshType.Insonsequential)
						{
							waitTime = 2000;
							skipWait = true;
						}
					}
				}

				// Reuse while the refresher is still running, or when it finished without error
				// under 2 seconds ago and the request is neither Insonsequential nor Notification.
				// For example, a Normal request 1.5 seconds after an error-free refresh returns
				// that refresher.
				bool reuse = refresher != null && (!refresher.Done || (refreshType != ZoneRefreshType.Insonsequential && refreshType != ZoneRefreshType.Notification && refresher.Exception == null && (DateTime.UtcNow - refresher.Finish).TotalSeconds < 2));

				if (!reuse)
				{
					LogManager.Write(LogLevel.Notice, "Initializing new refresher. [{0}]", refreshType);

					if(refresher != null)
						this.taskHandlers.Remove(refresher);

					refresher = new AgentRefresh(this, refreshType, waitTime, skipWait) { Force = force };

					// Add notification event listeners
					if (notify != EventType.None)
						refresher.Events.Add(notify);

					// Add to handler list if we intend a later update.
					if (refreshType != ZoneRefreshType.Zero)
					{
						// Zero refreshers stay untracked, so they are never reused and leave
						// last_refresh unchanged.
						this.taskHandlers.Add(refresher);
						this.last_refresh = DateTime.UtcNow;
					}

					// Begin refreshing!
					refresher.Enqueue(false, false);
				}
				else if (notify != EventType.None)
				{
					LogManager.Write(LogLevel.Notice, "Refresher already active, adding notification.");

					// A pending refresher takes the notification and any force flag. For a
					// completed one, forcing starts an untracked Zero refresh; otherwise the
					// notification is sent directly.
					lock (refresher.Events)
					{
						if (!refresher.Completed)
						{
							LogManager.Write(LogLevel.Notice, "Adding notification to pending refresher.");

							if (force)
								refresher.Force = true;

							refresher.Events.Add(notify);

							LogManager.Write(LogLevel.Notice, "Notification added to pending refresher.");
						}
						else if (force)
						{
							refresher = new AgentRefresh(this, ZoneRefreshType.Zero, waitTime, false) { Force = true };
							refresher.Events.Add(notify);
							refresher.Enqueue(false, false);
						}
						else
						{
							LogManager.Write(LogLevel.Notice, "Refresher already notified, sending notification directly.");
							this.Rest.Notify(notify, false, true);
						}
					}
				}
			}

			// Waiting happens outside the lock, so other callers can join or replace refreshers
			// meanwhile.
			if (refresher != null && wait)
				refresher.Wait();

			return refresher;
		}
	}
}
