using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Galdezo.Agent.Config;
using Galdezo.Cache;

namespace Galdezo.Agent
{
	/// <summary>
	/// The agent's connection to one zone, shared by every context of that zone: what the zone
	/// last told the agent, and the system context that owns the connection.
	/// </summary>
	internal class AgentContext
	{
		internal object Config { get; }
		internal bool Owner { get; }
		internal ZoneContext Context { get; }
		internal DateTime FirstUpdateCheck { get; set; } = DateTime.MinValue;
		internal bool Active { get; set; }

		internal Uri Uri { get; }
		internal Guid ZoneID { get; set; }
		internal DateTime ContactedAt { get; set; } = DateTime.MinValue;

		/// <summary>The name the zone's files on this device go by.</summary>
		internal Guid Key { get; }
		internal BLL.Deployments Deployments { get; } = new BLL.Deployments();
		internal PackageCache Packages { get; } = new PackageCache();
		internal Contents Contents { get; }
		internal string CacheFolder { get; }

		internal AgentContext(Uri uri, bool owner)
		{
			this.Uri = uri;
			this.Owner = owner;
			this.Key = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)));
			this.CacheFolder = Path.Combine(Configuration.CachePath, this.Key.ToString());
			this.Contents = new Contents(this.CacheFolder);
			this.Config = Configuration.Zone;
			this.Active = true;
			this.Context = new BLL.EnvironmentContextToken(this);
		}
	}
}
