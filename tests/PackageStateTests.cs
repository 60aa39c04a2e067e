/*
 * Tests that a package's install state is recorded, so a repeated install is skipped, and that
 * this state is kept apart for each user context, frequency and action set type. Each test builds
 * a TestZone and refreshes a ZoneContext against it through Context. It then takes the package
 * from the zone's package list and drives Install, ResetState, UpdateState and GetState on it.
 */
using System;
using System.IO;
using Galdezo.Deploy;
using Xunit;

namespace Galdezo.Agent.Tests
{
	public class PackageStateTests
	{
		private static readonly Guid PackageId = Guid.NewGuid();

		/// <summary>
		/// Writes a zone answer with fresh identifiers before the refresh, since the refresh reads
		/// that answer; the assertion stops the test early if the zone could not be reached.
		/// </summary>
		private static ZoneContext Context(TestZone zone)
		{
			zone.Answer(Guid.NewGuid(), Guid.NewGuid());
			ZoneContext context = new AgentContext(zone.Uri, true).Context;
			Assert.Null(context.Refresh(ZoneRefreshType.Manual).Exception);
			return context;
		}

		[Fact]
		public void InstalledPackageIsNotInstalledAgainUntilReset()
		{
			using TestZone zone = new TestZone("{ \"Content\": { \"Hash\": false } }");
			string runs = Path.Combine(zone.Root, "runs.txt");
			// Each run appends one line to runs.txt, so the line count equals the number of times
			// the install action actually ran.
			zone.Package(PackageId, "echo run >> '" + runs + "'");
			ZoneContext context = Context(zone);
			Package package = context.Zone.Packages.Get(context, PackageId, null);
			Assert.False(package.IsInstalled(context));

			package.Install(context, new Progress(1, null), null, false);
			package.Install(context, new Progress(1, null), null, false);
			Assert.True(package.IsInstalled(context));
			// Two Install calls but only one line: the second call found the recorded state and
			// ran nothing.
			Assert.Single(File.ReadAllLines(runs));

			package.ResetState(context, ActionSetFrequency.DEVICE, ActionSetType.INSTALL);
			Assert.False(package.IsInstalled(context));
			package.Install(context, new Progress(1, null), null, false);
			// After ResetState cleared the DEVICE install state, the next Install runs again,
			// giving a second line.
			Assert.Equal(2, File.ReadAllLines(runs).Length);
		}

		[Fact]
		public void StateIsKeptByFrequencyAndType()
		{
			using TestZone zone = new TestZone();
			zone.Package(PackageId, "true", frequency: "USER");
			ZoneContext system = Context(zone);
			ZoneContext alice = new ZoneContext(system, new UserContext("alice", Guid.NewGuid()));
			ZoneContext bob = new ZoneContext(system, new UserContext("bob", Guid.NewGuid()));
			Package package = system.Zone.Packages.Get(system, PackageId, null);

			package.Install(alice, new Progress(1, null), null, false);
			Assert.True(package.IsInstalled(alice));
			Assert.False(package.IsInstalled(bob));
			Assert.False(package.IsInstalled(system));
			// A USER install is expected to also answer true for LAUNCH under USER and for INSTALL
			// under NEVER.
			Assert.True(package.GetState(alice, ActionSetFrequency.USER, ActionSetType.LAUNCH, out _));
			Assert.True(package.GetState(alice, ActionSetFrequency.NEVER, ActionSetType.INSTALL, out _));

			// A broken run continues at the action it stopped at.
			Guid action = Guid.NewGuid();
			package.UpdateState(bob, ActionSetFrequency.USER, ActionSetType.INSTALL, action);
			Assert.True(package.GetState(bob, ActionSetFrequency.USER, ActionSetType.INSTALL, out Guid? continueAt));
			Assert.Equal(action, continueAt);

			package.UpdateState(alice, ActionSetFrequency.USER, ActionSetType.UNINSTALL, null);
			Assert.False(package.IsInstalled(alice));
		}
	}
}
