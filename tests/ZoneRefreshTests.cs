using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Galdezo.Agent.TaskHandlers;
using Galdezo.Deploy;
using Xunit;

namespace Galdezo.Agent.Tests
{
	public class ZoneRefreshTests
	{
		private static readonly Guid ZoneId = Guid.NewGuid();
		private static readonly Guid Location = Guid.NewGuid();
		private static readonly string Answer = "{ \"zoneId\": \"" + ZoneId + "\", \"contexts\": [ { \"contextId\": \"" + Guid.NewGuid() + "\", \"name\": \"Lab\" }, { \"contextId\": \"" + Location + "\", \"name\": \"Office\", \"primary\": true } ] }";

		[DllImport("libc", SetLastError = true)]
		private static extern int mkfifo(string path, int mode);

		[Fact]
		public void RefreshReachesTheZoneAndNotifiesOnce()
		{
			using TestZone zone = new TestZone();
			zone.Write("zone.json", Answer);
			AgentContext agent = new AgentContext(zone.Uri, true);
			ZoneContext session = new ZoneContext(agent, Guid.NewGuid(), new UserContext("alice", Guid.NewGuid()));

			AgentRefresh refresher = (AgentRefresh)session.Refresh(ZoneRefreshType.Manual);

			Assert.Null(refresher.Exception);
			Assert.Equal(ZoneId, session.Zone.ID);
			Assert.NotEqual(DateTime.MinValue, session.Zone.ContactedAt);
			Assert.Equal(Location, session.BLLContext.Primary.ID);
			Assert.Equal(2, session.BLLContext.List(session).Count());
			Assert.True(session.Session.HasRefreshed);
			Assert.True(refresher.Completed);
			Assert.Equal(new[] { EventType.Completed }, session.Rest.Events);
		}

		[Fact]
		public void PendingRefresherTakesNotificationsAndNotifiesEachOnce()
		{
			using TestZone zone = new TestZone();
			string answer = Path.Combine(zone.Folder, "zone.json");
			Assert.Equal(0, mkfifo(answer, Convert.ToInt32("600", 8)));
			ZoneContext context = new AgentContext(zone.Uri, true).Context;

			TaskHandler first = context.Refresh(ZoneRefreshType.Manual, EventType.Completed, false);
			TaskHandler second = context.Refresh(ZoneRefreshType.Normal, EventType.Completed, false);
			Assert.Same(first, second);
			Assert.False(first.Done);

			File.WriteAllText(answer, Answer);
			first.Wait();
			Assert.Null(first.Exception);
			Assert.Equal(new[] { EventType.Completed }, context.Rest.Events);
		}

		[Fact]
		public void FinishedRefresherIsReusedByItsRules()
		{
			using TestZone zone = new TestZone();
			zone.Write("zone.json", Answer);
			ZoneContext context = new AgentContext(zone.Uri, true).Context;

			TaskHandler manual = context.Refresh(ZoneRefreshType.Manual);
			// A just finished refresher of the same or a later kind serves, and notifies directly.
			Assert.Same(manual, context.Refresh(ZoneRefreshType.Normal));
			Assert.Equal(2, context.Rest.Events.Count);
			// A forced one after notification starts anew, and is not kept.
			AgentRefresh forced = (AgentRefresh)context.Refresh(ZoneRefreshType.Normal, EventType.Completed, true, true);
			Assert.NotSame(manual, forced);
			Assert.Equal(ZoneRefreshType.Zero, forced.RefreshType);
			Assert.True(forced.Force);
			// A notification refresh wants a new answer.
			TaskHandler notification = context.Refresh(ZoneRefreshType.Notification);
			Assert.NotSame(manual, notification);
			// A later kind than the refresher holds gets a new one.
			Assert.NotSame(notification, context.Refresh(ZoneRefreshType.Manual));

			// A finished refresher is reused for two seconds; then a Zero refresh runs on its own and is not kept.
			Thread.Sleep(2100);
			TaskHandler zero = context.Refresh(ZoneRefreshType.Zero);
			Assert.NotSame(zero, context.Refresh(ZoneRefreshType.Zero));
			Assert.Equal(ZoneRefreshType.Zero, ((AgentRefresh)zero).RefreshType);
		}

		[Fact]
		public void UnreachableZoneFallsBackToTheLocalStateOrFails()
		{
			using TestZone zone = new TestZone();
			zone.Write("zone.json", Answer);
			Assert.Null(new AgentContext(zone.Uri, true).Context.Refresh(ZoneRefreshType.Manual).Exception);
			Directory.Delete(zone.Folder, true);

			// The agent starts anew: its first normal refresh may fall back to what the zone last told.
			ZoneContext restarted = new AgentContext(zone.Uri, true).Context;
			AgentRefresh fallback = (AgentRefresh)restarted.Refresh(ZoneRefreshType.Normal);
			Assert.True(fallback.AllowFallback);
			Assert.Null(fallback.Exception);
			Assert.Equal(Location, restarted.BLLContext.Primary.ID);
			Assert.Equal(DateTime.MinValue, restarted.Zone.ContactedAt);

			// A manual refresh may not: its error stays on the task, and the events are still notified.
			ZoneContext other = new AgentContext(zone.Uri, true).Context;
			AgentRefresh failed = (AgentRefresh)other.Refresh(ZoneRefreshType.Manual);
			Assert.False(failed.AllowFallback);
			Assert.NotNull(failed.Exception);
			Assert.Null(other.BLLContext.Primary);
			Assert.Equal(new[] { EventType.Completed }, other.Rest.Events);
		}
	}
}
