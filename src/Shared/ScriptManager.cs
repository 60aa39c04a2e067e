using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Galdezo.Agent.Shared
{
	/// <summary>The events that trigger the agent: its own, and the session and machine events of the trigger scripts.</summary>
	public enum TriggerEvent
	{
		None,
		Startup,
		Refresh,
		Logon,
		Logoff,
		BeforeReboot,
		AfterReboot
	}

	/// <summary>The group-policy scripts: user logoff and logon, machine shutdown and startup.</summary>
	public enum ScriptType
	{
		EventScript,
		EventScriptSpecific,
		UserLogonScript,
		StartupScript
	}

	/// <summary>
	/// Installs and removes the agent's trigger scripts in the local group policy (Windows): the
	/// entries "nCmdLine" and "nParameters" of the sections of the user's or the machine's scripts.ini.
	/// </summary>
	public static class ScriptManager
	{
		private static readonly Regex entry = new Regex("^(\\d+)(CmdLine|Parameters)=(.*)$", RegexOptions.IgnoreCase);

		private static string Scope(ScriptType type)
		{
			return type == ScriptType.EventScript || type == ScriptType.UserLogonScript ? "User" : "Machine";
		}

		private static string Section(ScriptType type)
		{
			switch (type)
			{
				case ScriptType.EventScript: return "Logoff";
				case ScriptType.EventScriptSpecific: return "Shutdown";
				case ScriptType.UserLogonScript: return "Logon";
				default: return "Startup";
			}
		}

		private static string PolicyPath(string scope, string file)
		{
			return Path.Combine(Environment.SystemDirectory, "GroupPolicy", scope, file);
		}

		/// <summary>The sections of a scripts.ini, each with its scripts as (command line, parameters).</summary>
		private static Dictionary<string, List<KeyValuePair<string, string>>> Read(string path)
		{
			var sections = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
			List<KeyValuePair<string, string>> current = null;
			foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
			{
				string text = line.Trim();
				if (text.StartsWith("[") && text.EndsWith("]"))
				{
					sections[text.Substring(1, text.Length - 2)] = current = new List<KeyValuePair<string, string>>();
					continue;
				}
				Match match = entry.Match(text);
				if (current == null || !match.Success)
					continue;
				int index = int.Parse(match.Groups[1].Value);
				while (current.Count <= index)
					current.Add(new KeyValuePair<string, string>("", ""));
				current[index] = match.Groups[2].Value.Equals("CmdLine", StringComparison.OrdinalIgnoreCase)
					? new KeyValuePair<string, string>(match.Groups[3].Value, current[index].Value)
					: new KeyValuePair<string, string>(current[index].Key, match.Groups[3].Value);
			}
			return sections;
		}

		private static void Write(string path, Dictionary<string, List<KeyValuePair<string, string>>> sections)
		{
			StringBuilder text = new StringBuilder();
			foreach (var section in sections)
			{
				text.AppendLine("[" + section.Key + "]");
				int index = 0;
				foreach (var script in section.Value.Where(s => s.Key.Length > 0))
				{
					text.AppendLine(index + "CmdLine=" + script.Key);
					text.AppendLine(index++ + "Parameters=" + script.Value);
				}
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text.ToString(), Encoding.Unicode);
		}

		/// <summary>Adds the script unless it is there; whether it was added.</summary>
		public static bool Install(ScriptType type, string commandLine, string parameters)
		{
			string path = PolicyPath(Scope(type), Path.Combine("Scripts", "scripts.ini"));
			var sections = Read(path);
			if (!sections.TryGetValue(Section(type), out var scripts))
				sections[Section(type)] = scripts = new List<KeyValuePair<string, string>>();
			if (scripts.Any(s => s.Key.Equals(commandLine, StringComparison.OrdinalIgnoreCase) && s.Value == parameters))
				return false;
			scripts.Add(new KeyValuePair<string, string>(commandLine, parameters));
			Write(path, sections);
			return true;
		}

		/// <summary>Removes the scripts that the match takes by command line and parameters.</summary>
		public static void Uninstall(ScriptType type, Func<string, string, bool> matches)
		{
			string path = PolicyPath(Scope(type), Path.Combine("Scripts", "scripts.ini"));
			var sections = Read(path);
			if (sections.TryGetValue(Section(type), out var scripts) && scripts.RemoveAll(s => s.Key.Length > 0 && matches(s.Key, s.Value)) > 0)
				Write(path, sections);
		}

		/// <summary>Makes the changed user and machine scripts take effect: a new policy version, and a policy update.</summary>
		public static void Apply(bool user, bool machine)
		{
			if (!user && !machine)
				return;
			string gpt = PolicyPath("", "gpt.ini");
			string text = File.Exists(gpt) ? File.ReadAllText(gpt) : "[General]\r\nVersion=0\r\n";
			Match version = Regex.Match(text, "Version=(\\d+)");
			uint value = version.Success ? uint.Parse(version.Groups[1].Value) : 0;
			value += (user ? 0x10000u : 0) + (machine ? 1u : 0);
			File.WriteAllText(gpt, version.Success ? text.Replace(version.Value, "Version=" + value) : text + "Version=" + value + "\r\n");
			using (Process update = Process.Start(new ProcessStartInfo("gpupdate.exe", "/force") { UseShellExecute = false, CreateNoWindow = true }))
				update.WaitForExit();
		}
	}
}
