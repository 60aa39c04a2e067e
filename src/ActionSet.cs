/*
 * Runs one stage of a package's actions. Execute asks the package state whether to run and where
 * to start, then calls Run for each remaining action in list order. Before each action, the state
 * records that action's ID, so the action that fails becomes the resume point. Only a full pass
 * clears the state to null. Every action of one run shares a single temporary folder, which is
 * removed at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent
{
	/// <summary>
	/// The actions a package runs at one stage (distribute, install, launch, uninstall), and how
	/// often. Each action is a command that runs in a folder of its own with the content files of
	/// the action; the package state records the action a broken run continues at.
	/// </summary>
	internal class ActionSet
	{
		private readonly ActionSetType type;
		private readonly ActionSetFrequency frequency;
		private readonly List<API.Server.Common.Action> actions;

		internal ActionSetFrequency Frequency { get { return this.frequency; } }

		internal ActionSet(API.Server.Common.ActionSet actionSet, ActionSetType type)
		{
			this.type = type;
			this.frequency = actionSet.frequency;
			this.actions = actionSet.actions;
		}

		/// <summary>
		/// Keys each content by a Guid whose last eight bytes are its contentId, so a content used
		/// by several actions ends up once in the dictionary, the later entry overwriting the
		/// earlier.
		/// </summary>
		internal void Content(Dictionary<Guid, Content> contents)
		{
			foreach (API.Server.Common.Action action in this.actions)
				foreach (Content content in action.contents)
					contents[new Guid(0, 0, 0, BitConverter.GetBytes(content.contentId))] = content;
		}

		internal void Execute(Package package, ZoneContext context, Progress progress, VariableSet variables, bool force)
		{
			// A false result means this stage already ran as often as its frequency allows; force
			// runs it anyway.
			if (!package.GetState(context, this.frequency, this.type, out Guid? continueAt) && !force)
			{
				LogManager.Write(LogLevel.Info, "Skip {0} of package {1}: it ran already.", this.type, package.Name);
				return;
			}

			// If the stored ID is no longer in the list, FindIndex gives -1 and Max turns it into
			// 0, restarting from the first action. Example: actions A, B, C with continueAt B give
			// start 1, and progress is advanced by one step.
			int start = continueAt.HasValue ? Math.Max(0, this.actions.FindIndex(a => a.actionId == continueAt.Value)) : 0;
			Progress steps = new Progress(this.actions.Count, progress);
			steps.Increase(start);

			string folder = Path.Combine(Configuration.TempPath, Guid.NewGuid().ToString());
			VariableSet vars = new VariableSet(new VariableSet[] { variables });
			vars.Set("PackageID", package.ID.ToString());
			vars.Set("PackageName", package.Name);
			vars.Set("PackageVersion", package.Version.ToString());
			vars.Set("PackageLocation", folder);
			try
			{
				foreach (API.Server.Common.Action action in this.actions.Skip(start))
				{
					package.UpdateState(context, this.frequency, this.type, action.actionId);
					Run(context, action, vars, folder);
					steps.Increment();
				}
			}
			finally
			{
				// The folder is deleted even when an action throws; the package state then still
				// names the failed action.
				if (Directory.Exists(folder))
					Directory.Delete(folder, true);
			}
			package.UpdateState(context, this.frequency, this.type, null);
		}

		private static void Run(ZoneContext context, API.Server.Common.Action action, VariableSet vars, string folder)
		{
			Directory.CreateDirectory(folder);
			// All actions of a run share this folder, so files from earlier actions stay, and a
			// file with the same name is overwritten. The name falls back from filename to name to
			// the contentId.
			foreach (Content content in action.contents)
				File.Copy(context.Zone.Contents.GetPath(content.contentId, ContentType.FILE), Path.Combine(folder, content.filename ?? content.name ?? content.contentId.ToString()), true);

			string command = vars.Parse(action.command);
			LogManager.Write(LogLevel.Info, "Running action {0}: {1}", action.name, command);
			// On Windows the command goes to cmd /c as one string; elsewhere the argument list
			// hands it unchanged to sh -c.
			ProcessStartInfo start = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
				? new ProcessStartInfo("cmd.exe", "/c " + command)
				: new ProcessStartInfo("/bin/sh", new[] { "-c", command });
			start.WorkingDirectory = folder;
			start.UseShellExecute = false;

			using (Process process = Process.Start(start))
			{
				process.WaitForExit();
				// A non-zero exit throws out of Execute, so the remaining actions are skipped.
				if (process.ExitCode != 0)
					throw new DeployException(string.Format("Action {0} exited with code {1}", action.name, process.ExitCode), ResumeAction.None);
			}
		}
	}
}
