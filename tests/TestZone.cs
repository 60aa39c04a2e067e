using System;
using System.IO;
using Galdezo.Agent.Config;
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
			File.WriteAllText(Configuration.AgentConfigPath, settings.Replace("%ZONE%", this.Uri.AbsoluteUri));
			Configuration.Load(ConfigurationType.Agent);
		}

		internal void Write(string file, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(this.Folder, file)));
			File.WriteAllText(Path.Combine(this.Folder, file), text);
		}

		public void Dispose()
		{
			try { Directory.Delete(this.Root, true); } catch (IOException) { }
		}
	}
}
