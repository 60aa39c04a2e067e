/*
 * Gives each test its own temporary root with an agent settings file and a zone folder, and writes
 * the zone answer and package files that the agent reads through the zone's file URI. The
 * constructor points the static Configuration at the new root, so tests share process-wide state
 * and the assembly turns off parallel test runs. Dispose deletes the root.
 */
using System;
using System.IO;
using Galdezo.Agent.Config;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galdezo.Agent.Tests
{
	/// <summary>A settings file and a zone folder of the test's own, under a new temporary folder.</summary>
	internal sealed class TestZone : IDisposable
	{
		internal readonly string Root = Path.Combine(Path.GetTempPath(), "galdezo-" + Guid.NewGuid().ToString("N"));
		internal string Folder { get { return Path.Combine(this.Root, "zone"); } }
		internal Uri Uri { get { return new Uri(this.Folder); } }

		internal TestZone(string settings = "{}")
		{
			Directory.CreateDirectory(this.Folder);
			Configuration.BasePath = this.Root;
			Configuration.AgentConfigPath = Path.Combine(this.Root, "GaldezoAgent.json");
			// %ZONE% in the settings is replaced by the zone folder's URI, so that a test can
			// point the agent at its own zone.
			File.WriteAllText(Configuration.AgentConfigPath, settings.Replace("%ZONE%", this.Uri.AbsoluteUri));
			Configuration.Load(ConfigurationType.Agent);
		}

		internal void Write(string file, string text)
		{
			// Creates any missing folders on the way, so paths such as packages/<id>.json can be
			// written into a fresh zone.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(this.Folder, file)));
			File.WriteAllText(Path.Combine(this.Folder, file), text);
		}

		/// <summary>A package whose install action runs the command with one content file, "setup.txt" holding "setup".</summary>
		internal void Package(Guid packageId, string command, object filters = null, string hash = null, string frequency = "DEVICE")
		{
			// The content file sits under content/7, matching contentId 7 and size 5, which is the
			// length of "setup".
			this.Write("content/7/setup.txt", "setup");
			var content = new { contentId = 7, name = "setup", filename = "setup.txt", size = 5, hash };
			var install = new { frequency, actions = new[] { new { actionId = Guid.NewGuid(), name = "run", command, contents = new[] { content } } } };
			this.Write("packages/" + packageId + ".json", JsonConvert.SerializeObject(new { packageId, name = "Office", versionId = Guid.NewGuid(), type = "Deployment", filters, install }));
		}

		/// <summary>The zone's answer to a refresh, with one location and the given deployments.</summary>
		internal void Answer(Guid zoneId, Guid location, params Guid[] deployments)
		{
			var contexts = new[] { new { contextId = location, name = "Office", primary = true } };
			// Each deployment is named "Deployment " followed by its ID, and its stage is
			// Production.
			this.Write("zone.json", JsonConvert.SerializeObject(new { zoneId, contexts, deployments = Array.ConvertAll(deployments, d => new { packageId = d, name = "Deployment " + d, stage = "Production" }) }));
		}

		internal string Events { get { string path = Path.Combine(this.Folder, "events.log"); return File.Exists(path) ? File.ReadAllText(path) : ""; } }

		public void Dispose()
		{
			// An IOException, such as one caused by a file still held open, leaves the folder
			// behind rather than failing the test.
			try { Directory.Delete(this.Root, true); } catch (IOException) { }
		}
	}
}
