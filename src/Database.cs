using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.JSON.DB;
using Galdezo.Logger;
using Newtonsoft.Json;

namespace Galdezo.Agent
{
	/// <summary>
	/// The agent's database: the zones it knows, with the time each last answered. Each contact is
	/// appended to the journal; TruncateJournal folds the journal into the zones' records.
	/// </summary>
	internal static class Database
	{
		internal class ZoneEntry
		{
			public string uri;
			public DateTime contactedAt;
		}

		private static readonly object journal = new object();

		internal static Zones Zones { get; } = new Zones();

		private static JsonCollection<ZoneEntry> Entries
		{
			get { return JsonCollection<ZoneEntry>.Open(Path.Combine(Configuration.Agent.Database.Path, "Zones.json")); }
		}

		private static string JournalPath
		{
			get { return Path.Combine(Configuration.Agent.Database.Path, "Journal.log"); }
		}

		/// <summary>Opens the database: the zones it knows, and the zone that the settings name as the primary zone.</summary>
		internal static void Initialize()
		{
			TruncateJournal();
			Zones.Open(Configuration.Zone.Uri, Entries.List().Select(e => e.uri));
		}

		/// <summary>Notes in the journal that the zone answered.</summary>
		internal static void Contacted(Zone zone)
		{
			string line = JsonConvert.SerializeObject(new ZoneEntry() { uri = zone.Uri.AbsoluteUri, contactedAt = DateTime.UtcNow });
			lock (journal)
			{
				Directory.CreateDirectory(Configuration.Agent.Database.Path);
				File.AppendAllText(JournalPath, line + Environment.NewLine);
			}
		}

		/// <summary>Folds the journal into the zones' records, and empties it.</summary>
		internal static void TruncateJournal()
		{
			lock (journal)
			{
				if (!File.Exists(JournalPath))
					return;
				foreach (string line in File.ReadAllLines(JournalPath).Where(l => l.Length > 0))
				{
					ZoneEntry entry = JsonConvert.DeserializeObject<ZoneEntry>(line);
					Entries.Upsert(entry, JsonQuery.Equal("[{}].uri", entry.uri));
				}
				File.WriteAllText(JournalPath, "");
			}
		}

		/// <summary>When the zone last answered, as far as the records go.</summary>
		internal static DateTime ContactedAt(Zone zone)
		{
			return Entries.FirstOrDefault(JsonQuery.Equal("[{}].uri", zone.Uri.AbsoluteUri))?.contactedAt ?? DateTime.MinValue;
		}

		internal static void Remove(Zone zone)
		{
			Entries.Remove(JsonQuery.Equal("[{}].uri", zone.Uri.AbsoluteUri));
		}
	}

	/// <summary>The zones the agent knows, and the primary one, which the settings name.</summary>
	internal class Zones
	{
		private List<Zone> zones = new List<Zone>();

		internal static Zone Primary { get; private set; }

		internal void Open(string primary, IEnumerable<string> known)
		{
			List<Zone> opened = new List<Zone>();
			Primary = null;
			if (primary != null)
			{
				Uri uri = Uri.TryCreate(primary, UriKind.Absolute, out Uri absolute) ? absolute : new Uri(Path.GetFullPath(Path.Combine(Configuration.BasePath, primary)));
				opened.Add(Primary = new AgentContext(uri, true).Context.Zone);
			}
			foreach (string uri in known)
				if (Primary == null || uri != Primary.Uri.AbsoluteUri)
					opened.Add(new AgentContext(new Uri(uri), false).Context.Zone);
			lock (this)
				this.zones = opened;
		}

		internal IEnumerable<Zone> List()
		{
			lock (this)
				return this.zones.ToArray();
		}

		/// <summary>The zones whose maintenance the token runs: every zone, as the service runs it.</summary>
		internal IEnumerable<Zone> List(EnvironmentContextToken token)
		{
			return List();
		}

		/// <summary>Forgets the zones, but the primary one, that have not answered for the given time, with their files.</summary>
		internal void Clean(EnvironmentContextToken token, TimeSpan unused)
		{
			DateTime before = DateTime.UtcNow - unused;
			foreach (Zone zone in List().Where(z => z != Primary && Database.ContactedAt(z) < before))
			{
				LogManager.Write(LogLevel.Info, "Removing zone {0}, unused since {1}", zone.Uri, Database.ContactedAt(zone));
				Database.Remove(zone);
				zone.Remove();
				lock (this)
					this.zones.Remove(zone);
			}
		}

		/// <summary>Ends the agent's connections to its zones.</summary>
		internal static void Logout()
		{
			foreach (Zone zone in Database.Zones.List())
				zone.SystemContext.AgentContext.Active = false;
		}
	}
}
