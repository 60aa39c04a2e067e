// Stand-in for the API client of the zone, the management server (Galdezo.API.Server.V2.Agent).
// The zone commands other machines and is not rebuilt: it is a folder that the zone's URI in the
// agent's settings points at:
//   zone.json                        the zone's answer to a refresh: { "zoneId": "<guid>",
//                                    "contexts": [ { "contextId", "name", "primary", "contentLocation" } ],
//                                    "deployments": [ { "packageId", "name", "stage", "description" } ] }
//   packages/<packageId>.json        a package: filters, action sets and their contents
//   content/<contentId>/<filename>   a content file (actions/<contentId>/... for action content)
//   events.log                       written: one JSON line for each event and trigger the agent sends
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Galdezo.Agent;
using Galdezo.API.Common;
using Newtonsoft.Json;

namespace Galdezo.API.Server.V2.Agent
{
	[Flags]
	public enum RefreshFlags
	{
		Verify = 1,
		Deployments = 2,
		Contexts = 4,
		Forced = 8,
		AllNew = Deployments | Contexts,
		All = AllNew | Forced
	}

	public class RefreshContextResponse
	{
		public Guid contextId;
		public string name;
		public bool primary;
		public string contentLocation;
	}

	public class RefreshResponse
	{
		public Guid zoneId;
		public List<RefreshContextResponse> contexts;
		public List<RefreshDeploymentResponse> deployments;
	}

	internal static class AgentAPI
	{
		/// <summary>The zone's folder.</summary>
		internal static string Folder(ZoneContext context)
		{
			return context.Zone.Uri.LocalPath;
		}

		/// <summary>The zone's answer to a refresh: the parts the flags ask for, within the timeout.</summary>
		internal static RefreshResponse Refresh(ZoneContext context, RefreshFlags flags, int timeout)
		{
			string path = Path.Combine(Folder(context), "zone.json");
			RefreshResponse answer = Call(() => JsonConvert.DeserializeObject<RefreshResponse>(File.ReadAllText(path)), timeout);
			if ((flags & RefreshFlags.Contexts) == 0)
				answer.contexts = null;
			if ((flags & RefreshFlags.Deployments) == 0)
				answer.deployments = null;
			return answer;
		}

		internal static Galdezo.API.Server.Common.Package Package(ZoneContext context, Guid packageId)
		{
			string path = Path.Combine(Folder(context), "packages", packageId + ".json");
			return JsonConvert.DeserializeObject<Galdezo.API.Server.Common.Package>(File.ReadAllText(path));
		}

		/// <summary>Sends an event of the agent to the zone.</summary>
		internal static void Event(ZoneContext context, EventMessageType type, string message, Guid[] ids)
		{
			Send(context, new { time = DateTime.UtcNow, type = type.ToString(), message, ids });
		}

		/// <summary>Tells the zone of an event that triggers the agent.</summary>
		internal static void Trigger(ZoneContext context, string trigger)
		{
			Send(context, new { time = DateTime.UtcNow, type = "Trigger", trigger });
		}

		private static void Send(ZoneContext context, object message)
		{
			lock (typeof(AgentAPI))
				File.AppendAllText(Path.Combine(Folder(context), "events.log"), JsonConvert.SerializeObject(message) + Environment.NewLine);
		}

		private static T Call<T>(Func<T> call, int timeout)
		{
			Task<T> task = Task.Run(call);
			if (timeout > 0 && Task.WhenAny(task, Task.Delay(timeout)).Result != task)
				throw new TimeoutException("The zone did not answer within " + timeout + " ms");
			return task.GetAwaiter().GetResult();
		}
	}
}
