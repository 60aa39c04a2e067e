// Stand-in for the API client of the zone, the management server (Galdezo.API.Server.V2.Agent).
// The zone commands other machines and is not rebuilt: it is a folder that the zone's URI in the
// agent's settings points at. Its zone.json is the zone's answer to a refresh:
//   { "zoneId": "<guid>", "contexts": [ { "contextId": "<guid>", "name": "...", "primary": true } ] }
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Galdezo.Agent;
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
	}

	public class RefreshResponse
	{
		public Guid zoneId;
		public List<RefreshContextResponse> contexts;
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
			return answer;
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
