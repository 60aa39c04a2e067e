using System;
using System.IO;
using System.Linq;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.API.Common;
using Galdezo.API.Server.V2.Agent;
using Galdezo.Cache;
using Galdezo.Deploy;
using Galdezo.Logger;
using Newtonsoft.Json;

namespace Galdezo.Agent
{
	/// <summary>
	/// A context's view of its zone: what the agent knows of the zone, and the refresh that asks
	/// the zone for it. The zone's last answer is kept on this device for the local verify.
	/// </summary>
	internal class Zone
	{
		private readonly ZoneContext context;

		internal ZoneContext SystemContext { get { return this.context.AgentContext.Context; } }
		internal Guid ID { get { return this.context.AgentContext.ZoneID; } }
		internal Uri Uri { get { return this.context.AgentContext.Uri; } }
		internal DateTime ContactedAt { get { return this.context.AgentContext.ContactedAt; } }
		internal BLL.Deployments Deployments { get { return this.context.AgentContext.Deployments; } }
		internal PackageCache Packages { get { return this.context.AgentContext.Packages; } }
		internal Contents Contents { get { return this.context.AgentContext.Contents; } }
		internal bool AgentAuthenticated { get { return this.ContactedAt != DateTime.MinValue; } }
		internal BLL.Tasks Tasks { get { return new BLL.Tasks(this.context.AgentContext); } }
		internal BLL.Workspaces Workspaces { get { return new BLL.Workspaces(this.context.AgentContext); } }

		private string StatePath
		{
			get { return Path.Combine(Configuration.DataPath, "Zones", this.context.AgentContext.Key + ".json"); }
		}

		internal Zone(ZoneContext context)
		{
			this.context = context;
		}

		/// <summary>Asks the zone for what the flags name, keeps the answer and the time of contact.</summary>
		internal void Refresh(ZoneContext context, RefreshFlags flags, int timeout, bool allowFallback)
		{
			RefreshResponse answer = AgentAPI.Refresh(context, flags, timeout);
			Apply(context, answer);

			AgentContext agent = context.AgentContext;
			agent.ContactedAt = DateTime.UtcNow;
			if (agent.FirstUpdateCheck == DateTime.MinValue)
				agent.FirstUpdateCheck = agent.ContactedAt;

			Database.Contacted(this);

			Directory.CreateDirectory(Path.GetDirectoryName(this.StatePath));
			RefreshResponse kept = Kept() ?? new RefreshResponse();
			kept.zoneId = answer.zoneId;
			kept.contexts = answer.contexts ?? kept.contexts;
			kept.deployments = answer.deployments ?? kept.deployments;
			File.WriteAllText(this.StatePath, JsonConvert.SerializeObject(kept));
		}

		/// <summary>Refreshes the zone for the token; tells the zone of the trigger first. Waiting, a failed refresh throws.</summary>
		internal void Refresh(BLL.EnvironmentContextToken token, ZoneRefreshType type, TriggerEvent trigger, bool wait, bool force)
		{
			if (trigger != TriggerEvent.None)
				AgentAPI.Trigger(token, trigger.ToString());
			TaskHandler refresher = token.Refresh(type, EventType.Completed, wait, force);
			if (wait && refresher.Exception != null)
				throw new AgentException("Failed to refresh zone " + this.Uri, refresher.Exception);
		}

		/// <summary>Applies the zone's last answer kept on this device, without contacting the zone.</summary>
		internal void Verify(ZoneContext context, RefreshFlags flags)
		{
			RefreshResponse kept = Kept();
			if (kept == null)
			{
				LogManager.Write(LogLevel.Warning, "No local state of zone {0} to verify", this.Uri);
				return;
			}
			Apply(context, kept);
		}

		/// <summary>The zone's last answer kept on this device, if any.</summary>
		private RefreshResponse Kept()
		{
			return File.Exists(this.StatePath) ? JsonConvert.DeserializeObject<RefreshResponse>(File.ReadAllText(this.StatePath)) : null;
		}

		private static void Apply(ZoneContext context, RefreshResponse answer)
		{
			context.AgentContext.ZoneID = answer.zoneId;
			if (answer.contexts != null)
				context.BLLContext.Update(answer.contexts.Select(c => new BLL.Context(c.contextId, c.name, c.primary, c.contentLocation)));
			if (answer.deployments != null)
				context.AgentContext.Deployments.UpdateSnapshot(answer.deployments);
		}

		/// <summary>Deletes what this device keeps of the zone: its last answer and its content.</summary>
		internal void Remove()
		{
			if (File.Exists(this.StatePath))
				File.Delete(this.StatePath);
			if (Directory.Exists(this.context.AgentContext.CacheFolder))
				Directory.Delete(this.context.AgentContext.CacheFolder, true);
		}

		/// <summary>Sends an event of the agent to the zone.</summary>
		internal void Send(EventMessageType type, string message, Guid[] ids)
		{
			AgentAPI.Event(this.context, type, message, ids);
		}
	}
}
