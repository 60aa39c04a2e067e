/*
 * Sends a zone refresh or verification for the agent's context, then notifies every subscribed
 * event and marks the task completed. Handle chooses between zone.Verify and zone.Refresh from
 * RefreshType and AllowFallback, and a failed Refresh falls back to Verify only when fallback is
 * allowed. Notification runs in a finally block, so it happens whether the send succeeded or
 * threw.
 */
namespace Galdezo.Agent.TaskHandlers
{
	using Galdezo.API.Server.V2.Agent;
	using Galdezo.Deploy;
	using Galdezo.Logger;
	using System;
	using System.Collections.Generic;

	public class AgentRefresh : TaskHandler
	{
		private ZoneRefreshType refreshType;
		private int sequence;
		private HashSet<EventType> events = new HashSet<EventType>();
		private bool force;
		private bool completed;
		private bool allowFallback;

		internal ZoneRefreshType    RefreshType     { get => refreshType; private set => refreshType = value; }
		internal int                Sequence        { get => sequence; private set => sequence = value; }
		internal HashSet<EventType> Events          { get => events; private set => events = value; }
		internal bool               Force           { get => force; set => force = value; }
		internal bool               Completed       { get => completed; private set => completed = value; }
		internal bool               AllowFallback   { get => allowFallback; private set => allowFallback = value; }

		internal AgentRefresh(ZoneContext context, ZoneRefreshType refreshType, int sequence, bool allowFallback) : base(context, null)
		{
			RefreshType = refreshType;
			Sequence = sequence;
			AllowFallback = allowFallback;
		}

		internal override void Handle()
		{
			var client = Context;
			var zone = client.Zone;

			try
			{
				// Undefined sends nothing, yet the session is still flagged as refreshed and
				// subscribers are still notified.
				if (RefreshType != ZoneRefreshType.Undefined)
				{
					LogManager.Write(LogLevel.Debug, "Sending refresh[{0}] to zone manager", RefreshType);

					// Example: PongAndIntroduce with AllowFallback false goes straight to Verify,
					// while the same type with AllowFallback true takes the Refresh path below.
					if (!AllowFallback && (RefreshType == ZoneRefreshType.PongAndStatusRefresh || RefreshType == ZoneRefreshType.PongAndIntroduce))
					{
						zone.Verify(client, RefreshFlags.Verify);
					}
					else
					{
						// AllNew is always sent, and All is added only when a session exists.
						RefreshFlags flags = RefreshFlags.AllNew;
						if (client.Session != null)
						{
							flags |= RefreshFlags.All;
						}
						try
						{
							zone.Refresh(client, flags, Sequence, AllowFallback);
						}
						catch (Exception ex)
						{
							if (AllowFallback == true)
							{
								LogManager.Write(LogLevel.Debug, "Failed to send refresh to zone manager, possible no internet, trying local", ex);
								zone.Verify(client, RefreshFlags.Verify);
							}
							else
							{
								throw;
							}
						}
					}

					LogManager.Write(LogLevel.Debug, "Sent refresh[{0}] to zone manager", RefreshType);
				}

				// Reached only when no exception escaped the send, so a failed refresh leaves
				// HasRefreshed unchanged.
				if (client.Session != null)
				{
					client.Session.HasRefreshed = true;
				}
			}
			catch (Exception ex)
			{
				LogManager.Write(LogLevel.Error, "Failed to send refresh[{0}] because {1}", RefreshType, ex);
				throw;
			}
			finally
			{
				LogManager.Write(LogLevel.Debug, "Notifying subscribers of completion");
				// Notifying and setting Completed under the Events lock makes them one step for
				// any code that also locks Events.
				lock (Events)
				{
					foreach (var i in Events)
					{
						client.Rest.Notify(i, Force, true);
					}
					Completed = true;
				}
				LogManager.Write(LogLevel.Debug, "Notified subscribers of completion");
			}
		}
	}
}
