// Stand-in for a user's desktop session, another program: it connects to the agent with the
// session functions (dialogs, launcher, file metadata) and its user's identity. As the desktop
// program connects when its user logs on, one session connects when the agent starts: for the
// account that runs the agent, with its home folder as UserProfile. No one clicks its dialogs:
// a file dialog picks the first file of the user's home folder that the filter takes, a folder
// dialog the home folder itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Galdezo.Agent;
using Galdezo.API.Server.V2.Common;
using Galdezo.Deploy;

namespace Galdezo.Desktop
{
	public class DesktopSession : AgentServiceBase.IMSMethods
	{
		public Guid ID { get; } = Guid.NewGuid();
		public string UserName { get; }
		public string Home { get; }
		public bool LauncherShown { get; private set; }
		public bool LauncherAtStartup { get; private set; }

		public DesktopSession(string userName, string home)
		{
			this.UserName = userName;
			this.Home = home;
		}

		/// <summary>Runs as the agent's program loads; tests connect their own sessions.</summary>
		[ModuleInitializer]
		internal static void ConnectAtStart()
		{
			if (Assembly.GetEntryAssembly() == typeof(DesktopSession).Assembly)
				new DesktopSession(Environment.UserName, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).Connect();
		}

		public void Connect()
		{
			Identity identity = new Identity(this.UserName, this.UserName, this.UserName, IdentityType.User, new DeployContext(null, new UserContext(this.UserName, this.ID), new SessionContext(this.ID)));
			identity.Variables.Set("UserProfile", this.Home);
			CloneService.Add(this.ID, identity);
			AgentServiceBase.Connect(this.ID, this);
		}

		public Dictionary<string, object> GetMetadata(string path)
		{
			FileInfo file = new FileInfo(path);
			if (!file.Exists)
				throw new FileNotFoundException("No file " + path, path);
			return new Dictionary<string, object>()
			{
				{ "File", new Dictionary<string, object>() { { "Name", file.Name }, { "Path", file.FullName }, { "Directory", file.DirectoryName }, { "Size", file.Length } } }
			};
		}

		public string SelectFile(string title, string filter, bool followLinks)
		{
			string file = Directory.GetFiles(this.Home, string.IsNullOrEmpty(filter) ? "*" : filter).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
			return file != null && followLinks ? new FileInfo(file).ResolveLinkTarget(true)?.FullName ?? file : file;
		}

		public string SelectIcon(string title, string filter, string initial)
		{
			return SelectFile(title, string.IsNullOrEmpty(filter) ? "*.ico" : filter, true) ?? initial;
		}

		public string SelectPath(string title, bool create)
		{
			if (create)
				Directory.CreateDirectory(this.Home);
			return Directory.Exists(this.Home) ? this.Home : null;
		}

		public void ToggleLauncher(bool show, bool startup)
		{
			this.LauncherShown = show;
			this.LauncherAtStartup = startup;
		}
	}
}
