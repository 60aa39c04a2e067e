/*
 * Tests of starting a deployment against a TestZone. Each test follows the same steps: register a
 * package whose install runs a shell command, open an agent context on the zone, call
 * DeploymentStart and wait on the returned task. It then checks what the command left on disk, the
 * events the zone recorded and whether the deployment is still Enabled. Start must come after
 * zone.Package, because it answers the zone with the deployment list the context then reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.Agent.TaskHandlers;
using Galdezo.API.Common;
using Galdezo.Deploy;
using Galdezo.Rest;
using Xunit;

namespace Galdezo.Agent.Tests
{
	public class DeploymentTests
	{
		/// <summary>
		/// Static, so every test in this class uses the same package ID, each in its own TestZone.
		/// </summary>
		private static readonly Guid PackageId = Guid.NewGuid();

		/// <summary>
		/// The zone gets two fresh Guids and the deployment IDs with PackageId first, so
		/// Start(zone, missing) lists PackageId, then missing.
		/// </summary>
		private static ZoneContext Start(TestZone zone, params Guid[] others)
		{
			zone.Answer(Guid.NewGuid(), Guid.NewGuid(), others.Prepend(PackageId).ToArray());
			return new AgentContext(zone.Uri, true).Context;
		}

		[Fact]
		public void DeploymentStartInstallsThePackageFromTheZone()
		{
			using TestZone zone = new TestZone("{ \"Agent\": { \"Deployment\": { \"Enabled\": true } }, \"Content\": { \"Hash\": false } }");
			string output = Path.Combine(zone.Root, "installed.txt");
			// The command writes setup.txt's text, then the expanded package name. The check below
			// drops newlines and expects "setup Office".
			zone.Package(PackageId, "cat setup.txt > '" + output + "' && echo ' %PackageName%' >> '" + output + "'");
			// Start lists this ID as a deployment, but zone.Package is never called for it.
			Guid missing = Guid.NewGuid();
			ZoneContext context = Start(zone, missing);
			// A deployment whose package the zone lacks counts as not applied; its install fails with the zone's error.
			Assert.All(context.Zone.Deployments.List(context), d => Assert.True(d.Enabled));
			DeploymentStart failed = context.Zone.Deployments.DeploymentStart(context, missing, PackageStage.Production);
			failed.Wait();
			// The zone's error names the missing ID's JSON file, so the message is checked for
			// that name.
			Assert.Contains(missing + ".json", failed.Exception.Message);

			DeploymentStart start = context.Zone.Deployments.DeploymentStart(context, PackageId, PackageStage.Production);
			start.Wait();

			Assert.Null(start.Exception);
			Assert.Equal("setup Office", File.ReadAllText(output).Replace("\n", ""));
			Assert.True(context.Zone.Contents.IsCached(new Content() { contentId = 7, size = 5 }, ContentType.FILE));
			// Enabled was true for every deployment before the install and is false once the
			// package installed. The filtered test shows that a skipped package stays Enabled.
			Assert.False(context.Zone.Deployments.Get(context, PackageId).Enabled);
			Assert.Contains("PackageDistributeSuccess", zone.Events);
			Assert.Contains("PackageInstallSuccess", zone.Events);
			// The auto-start bookkeeping: the deployment is kept to start, and deployment mode is saved off once it installed.
			Configuration.Load(ConfigurationType.Agent);
			Assert.Equal(PackageId.ToString(), Configuration.Deployment.AutoStart.Deployment);
			Assert.True(Configuration.Deployment.AutoStart.Enabled);
			Assert.False(Configuration.Deployment.Enabled);
		}

		[Fact]
		public void FilteredOutPackageIsSkipped()
		{
			using TestZone zone = new TestZone();
			string output = Path.Combine(zone.Root, "installed.txt");
			// The single filter asks for a device name this machine never has, so the only set
			// fails and the All combination does not match.
			var filters = new { @operator = "All", filterSets = new[] { new { filters = new[] { new { type = "DeviceName", @operator = "Equal", value = "not-" + Environment.MachineName } } } } };
			zone.Package(PackageId, "touch '" + output + "'", filters);
			ZoneContext context = Start(zone);

			DeploymentStart start = context.Zone.Deployments.DeploymentStart(context, PackageId, PackageStage.Production);
			start.Wait();

			Assert.Null(start.Exception);
			Assert.False(File.Exists(output));
			// A skipped package runs no command, raises no error and records no event.
			Assert.Equal("", zone.Events);
			Assert.True(context.Zone.Deployments.Get(context, PackageId).Enabled);
		}

		[Fact]
		public void SecondStartIsRefusedWhileOneRuns()
		{
			using TestZone zone = new TestZone();
			// The sleep keeps the first run going while the second call is made.
			zone.Package(PackageId, "sleep 1");
			ZoneContext context = Start(zone);

			DeploymentStart first = context.Zone.Deployments.DeploymentStart(context, PackageId, PackageStage.Production);
			// The refusal is thrown by DeploymentStart itself rather than carried in the returned
			// task's Exception.
			RestException refused = Assert.Throws<RestException>(() => context.Zone.Deployments.DeploymentStart(context, PackageId, PackageStage.Production));
			Assert.Equal(HttpStatusCode.BadRequest, refused.Status);

			first.Wait();
			Assert.Null(first.Exception);
			DeploymentStart again = context.Zone.Deployments.DeploymentStart(context, PackageId, PackageStage.Production);
			again.Wait();
			// Once the first run finished, a new start is accepted and gives a new task object.
			Assert.NotSame(first, again);
		}

		[Fact]
		public void ContentComesFromTheLocationWhereItIs()
		{
			using TestZone zone = new TestZone("{ \"Content\": { \"Hash\": false } }");
			string output = Path.Combine(zone.Root, "installed.txt");
			zone.Package(PackageId, "cp setup.txt '" + output + "'");
			string share = Path.Combine(zone.Root, "share");
			// The share's setup.txt holds "local", not the zone's "setup", so the installed text
			// shows which location served the content.
			Directory.CreateDirectory(Path.Combine(share, "content", "7"));
			File.WriteAllText(Path.Combine(share, "content", "7", "setup.txt"), "local");
			zone.Write("zone.json", "{ \"zoneId\": \"" + Guid.NewGuid() + "\", \"contexts\": [ { \"contextId\": \"" + Guid.NewGuid() + "\", \"primary\": true, \"contentLocation\": \"" + share + "\" } ] }");
			// Start is not used here, since the zone's answer is the zone.json written just above.
			// The manual refresh must succeed for its context and content location to be read.
			ZoneContext context = new AgentContext(zone.Uri, true).Context;
			Assert.Null(context.Refresh(ZoneRefreshType.Manual).Exception);
			// The handler is registered before DeploymentStart, so distribution can use the share.
			ContentLocationHandler.RegisterHandler();

			DeploymentStart start = context.Zone.Deployments.DeploymentStart(context, PackageId, PackageStage.Production);
			start.Wait();

			Assert.Null(start.Exception);
			Assert.Equal("local", File.ReadAllText(output));
		}

		[Fact]
		public void ContentWithAnotherHashIsRefused()
		{
			using TestZone zone = new TestZone();
			string output = Path.Combine(zone.Root, "installed.txt");
			zone.Package(PackageId, "touch '" + output + "'", hash: new string('0', 64));
			ZoneContext context = Start(zone);

			DeploymentStart start = context.Zone.Deployments.DeploymentStart(context, PackageId, PackageStage.Production);
			start.Wait();

			// A failed distribution surfaces as a FaultException with the distribute code in the
			// task, and the install command never runs.
			FaultException fault = Assert.IsType<FaultException>(start.Exception);
			Assert.Equal(FaultCode.CLIENT_PACKAGE_DISTRIBUTE, fault.Code);
			Assert.Contains("PackageDistributeFailed", zone.Events);
			Assert.False(File.Exists(output));

			// The refused file left in the cache is not taken as cached the next time.
			start = context.Zone.Deployments.DeploymentStart(context, PackageId, PackageStage.Production);
			start.Wait();
			Assert.IsType<FaultException>(start.Exception);
			Assert.False(File.Exists(output));
		}
	}
}
