// Stand-in for the zone's API client (Galdezo.API.Server): the content files of the zone, read
// from the zone folder (see AgentAPI.cs), or from the folder that a registered locator finds.
using System;
using System.IO;
using Galdezo.Agent;
using Galdezo.API.Server.V2.Agent;

namespace Galdezo.API.Server
{
	internal static class Content
	{
		/// <summary>Finds the folder of a content file nearer than the zone, if any.</summary>
		internal static Func<ZoneContext, long, string> Locate;

		/// <summary>Opens a content file of the zone; gives its name and length.</summary>
		internal static Stream Get(ZoneContext context, long contentId, ref string name, ref long length)
		{
			string folder = Locate?.Invoke(context, contentId) ?? Path.Combine(AgentAPI.Folder(context), "content", contentId.ToString());
			return Open(folder, ref name, ref length);
		}

		/// <summary>Opens the content of an action of the zone; gives its name and length.</summary>
		internal static Stream Action(ZoneContext context, long contentId, ref string name, ref long length)
		{
			return Open(Path.Combine(AgentAPI.Folder(context), "actions", contentId.ToString()), ref name, ref length);
		}

		private static Stream Open(string folder, ref string name, ref long length)
		{
			FileInfo file = new DirectoryInfo(folder).GetFiles()[0];
			name = file.Name;
			length = file.Length;
			return file.OpenRead();
		}
	}
}
