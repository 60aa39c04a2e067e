/*
 * Keeps the agent's settings in a tree of classes under one private Settings object, which Load
 * replaces and Save writes back to AgentConfigPath. The path properties resolve against BasePath
 * on every read, so a change to BasePath affects them at once. The log and database paths, by
 * contrast, are made absolute a single time inside Load.
 */
using System;
using System.IO;
using Galdezo.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Galdezo.Agent.Config
{
	public enum ConfigurationType
	{
		Agent = 1
	}

	public enum RegistrationType
	{
		None,
		Automatic
	}

	/// <summary>
	/// The agent's settings, loaded from and saved to one file at AgentConfigPath. Paths in the
	/// file are relative to BasePath; what the file leaves out keeps its default.
	/// </summary>
	public static class Configuration
	{
		public enum DeploymentContext
		{
			Agent,
			User
		}

		public class ConfigAutoStart
		{
			public bool Enabled;
			public string Deployment;
			public int Timer;
		}

		public class ConfigDeploymentZone
		{
			public ConfigAutoStart AutoStart = new ConfigAutoStart();
		}

		public class ConfigDeployment : ConfigDeploymentZone
		{
			public bool Enabled;
			public DeploymentContext Context = DeploymentContext.Agent;
			public Guid? Resume;
			public bool Start = true;
		}

		public class ConfigLog
		{
			public LogLevel Level = LogLevel.Info;
			public string AgentPath = "Logs/GaldezoAgent.log";
			public int RotateCount = 5;
			/// <summary>
			/// 10 * 1024 * 1024 comes to 10,485,760 bytes.
			/// </summary>
			public long RotateSize = 10 * 1024 * 1024;
		}

		public class ConfigDatabase
		{
			public string Path = "Data/Database";
			public int ExpireZones = 90;
			public int ExpireWorkspaces = 30;
		}

		public class ConfigRegistration
		{
			public RegistrationType Type = RegistrationType.None;
		}

		public class ConfigAgent
		{
			public ConfigLog Log = new ConfigLog();
			public ConfigDatabase Database = new ConfigDatabase();
			public ConfigRegistration Registration = new ConfigRegistration();
			public ConfigDeployment Deployment = new ConfigDeployment();
		}

		public class ConfigRefresh
		{
			public int Interval = 3600;
		}

		public class ConfigCache
		{
			public int ExpireContent = 30;
			public bool AutoClean = true;
		}

		public class ConfigTriggers
		{
			public bool Enabled;
		}

		public class ConfigZone
		{
			public string Uri;
			public ConfigRefresh Refresh = new ConfigRefresh();
			public ConfigCache Cache = new ConfigCache();
			public ConfigTriggers Triggers = new ConfigTriggers();

			/// <summary>The agent's deployment settings: one object with Configuration.Agent.Deployment.</summary>
			[JsonIgnore]
			public ConfigDeploymentZone Deployment { get { return Configuration.Agent.Deployment; } }
		}

		public class ConfigContent
		{
			public bool Hash = true;
		}

		public class ConfigPaths
		{
			public string Resources = "Resources";
			public string Data = "Data";
			public string Temp = "Temp";
			public string Cache = "Cache";
			/// <summary>
			/// UI and OfflineUI default to null, and FullPath passes null through, so UIPath and
			/// OfflineUIPath stay null until the file sets them.
			/// </summary>
			public string UI;
			public string OfflineUI;
			public string ShellAPI = "GaldezoShell";
		}

		private class Settings
		{
			public ConfigPaths Paths = new ConfigPaths();
			public ConfigAgent Agent = new ConfigAgent();
			public ConfigZone Zone = new ConfigZone();
			public ConfigContent Content = new ConfigContent();
		}

		/// <summary>
		/// With Replace, each section present in the file becomes a new object built with its own
		/// defaults and then filled from the file. StringEnumConverter reads and writes enums by
		/// name, for example "Info".
		/// </summary>
		private static readonly JsonSerializerSettings format = new JsonSerializerSettings()
		{
			Formatting = Formatting.Indented,
			ObjectCreationHandling = ObjectCreationHandling.Replace,
			Converters = { new StringEnumConverter() }
		};

		private static Settings settings = new Settings();

		public static string BasePath { get; internal set; } = AppContext.BaseDirectory;
		public static string BinPath { get { return AppContext.BaseDirectory; } }
		/// <summary>
		/// Load and Save both use this path, so changing it moves both the read and the write.
		/// </summary>
		public static string AgentConfigPath { get; internal set; } = Path.Combine(AppContext.BaseDirectory, "GaldezoAgent.json");

		public static string ResourcesPath { get { return FullPath(settings.Paths.Resources); } }
		public static string DataPath { get { return FullPath(settings.Paths.Data); } }
		public static string TempPath { get { return FullPath(settings.Paths.Temp); } }
		public static string CachePath { get { return FullPath(settings.Paths.Cache); } }
		public static string UIPath { get { return FullPath(settings.Paths.UI); } }
		public static string OfflineUIPath { get { return FullPath(settings.Paths.OfflineUI); } }
		public static string ShellAPIPath { get { return FullPath(settings.Paths.ShellAPI); } }

		public static ConfigAgent Agent { get { return settings.Agent; } }
		public static ConfigZone Zone { get { return settings.Zone; } }
		public static ConfigContent Content { get { return settings.Content; } }
		/// <summary>
		/// This is the same object as Agent.Deployment, so a change through either is seen by both.
		/// </summary>
		public static ConfigDeployment Deployment { get { return settings.Agent.Deployment; } }

		private static string FullPath(string path)
		{
			// Example: with BasePath "/opt/agent/", "Data" becomes "/opt/agent/Data". A rooted
			// path in the file stays as it is, because Path.Combine drops BasePath when the second
			// part is rooted.
			return path == null ? null : Path.GetFullPath(Path.Combine(BasePath, path));
		}

		public static void Load(ConfigurationType type)
		{
			// Starting from a fresh Settings gives the defaults when there is no file. The static
			// field is swapped only after parsing succeeds, so a parse exception leaves the
			// previous settings in place.
			Settings loaded = new Settings();
			if (File.Exists(AgentConfigPath))
				JsonConvert.PopulateObject(File.ReadAllText(AgentConfigPath), loaded, format);
			settings = loaded;
			// These two paths are stored back absolute, so a later Save writes them to the file as
			// absolute paths rather than relative ones.
			settings.Agent.Log.AgentPath = FullPath(settings.Agent.Log.AgentPath);
			settings.Agent.Database.Path = FullPath(settings.Agent.Database.Path);
		}

		public static void Save(ConfigurationType type)
		{
			File.WriteAllText(AgentConfigPath, JsonConvert.SerializeObject(settings, format));
		}
	}
}
