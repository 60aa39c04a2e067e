/*
 * Drives the agent service end to end, and its maintenance steps, against a TestZone folder. One
 * test starts the full service with a generated certificate in the Resources folder, checks the
 * HTTP and HTTPS endpoints, the log and the data folder's mode, and then shuts the service down.
 * Another calls the private StartDeployment through reflection with different Deployment settings
 * and reads which packages ran from marker files. The rest check trigger script matching and the
 * cleaning of tasks, workspaces, zone records and cached content. Each test rewrites the agent
 * settings file and reloads Configuration, which is process wide.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Galdezo.Agent.Tests
{
	public class ServiceTests
	{
		/// <summary>
		/// These two deployment package IDs are listed in the zone answer in this order, and that
		/// order decides which one auto start picks first.
		/// </summary>
		private static readonly Guid First = Guid.NewGuid();
		private static readonly Guid Second = Guid.NewGuid();

		/// <summary>GaldezoAgent.pfx as the installer lays it down: a self-signed root, then the "Agent" certificate it signs.</summary>
		private static X509Certificate2 Certificates(string resources)
		{
			using RSA rootKey = RSA.Create(2048), agentKey = RSA.Create(2048);
			// The GUID in the root's name keeps each run's root distinct, so the thumbprint
			// lookups and the removal at the end touch only this run's certificate.
			CertificateRequest rootRequest = new CertificateRequest("CN=Galdezo Test Root " + Guid.NewGuid(), rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			// Marks the root as a certificate authority with a path length of zero, so it can sign
			// the agent certificate but no intermediate.
			rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
			X509Certificate2 root = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
			CertificateRequest agentRequest = new CertificateRequest("CN=Agent", agentKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			// The agent certificate ends one day before the root, so its validity stays inside the
			// issuer's, and its private key is attached so the exported file carries it.
			X509Certificate2 agent = agentRequest.Create(root, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(29), new byte[] { 1, 2, 3, 4 }).CopyWithPrivateKey(agentKey);
			Directory.CreateDirectory(resources);
			// The root is reloaded from its raw bytes, so the collection holds it without its
			// private key, while the agent certificate keeps its key in the PKCS#12 export.
			File.WriteAllBytes(Path.Combine(resources, "GaldezoAgent.pfx"), new X509Certificate2Collection(new[] { X509CertificateLoader.LoadCertificate(root.RawData), agent }).Export(X509ContentType.Pkcs12, "<certificate-password>"));
			return root;
		}

		[Fact]
		public void ServiceRunsFromStartToStop()
		{
			using TestZone zone = new TestZone();
			zone.Answer(Guid.NewGuid(), Guid.NewGuid());
			File.WriteAllText(Configuration.AgentConfigPath, "{ \"Agent\": { \"Registration\": { \"Type\": \"Automatic\" } }, \"Zone\": { \"Uri\": \"" + zone.Uri.AbsoluteUri + "\", \"Refresh\": { \"Interval\": 30 } } }");
			X509Certificate2 root = Certificates(Path.Combine(zone.Root, "Resources"));
			using X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			try
			{
				Service service = new Service();

				service.StartThread(new string[0]);
				// StartThread returns at once; WaitForReady runs on a worker so that the test can
				// give up after 60 s instead of blocking.
				Assert.True(System.Threading.Tasks.Task.Run(service.WaitForReady).Wait(60000));
				// The client accepts the server only by the CN=Agent subject of the certificate
				// written above, whatever chain errors are reported.
				using (HttpClient client = new HttpClient(new HttpClientHandler() { ServerCertificateCustomValidationCallback = (m, c, ch, e) => c.Subject == "CN=Agent" }))
				{
					// Port 5811 serves plain HTTP and 5812 serves HTTPS; the REST root is expected
					// to report an empty ID.
					Assert.Contains("\"ID\":\"\"", client.GetStringAsync("http://127.0.0.1:5811/api/").Result);
					Assert.Contains("Galdezo Agent", client.GetStringAsync("https://127.0.0.1:5812/index.html").Result);
					// The loop's first pass, 10 s after the start, refreshes the zone: an interval under a minute means each pass.
					System.Threading.Thread.Sleep(15000);
					// After Shutdown the HTTP listener must be closed, so the same request has to
					// fail.
					service.Shutdown();
					Assert.ThrowsAny<Exception>(() => client.GetStringAsync("http://127.0.0.1:5811/api/").Result);
				}

				string log = File.ReadAllText(Path.Combine(zone.Root, "Logs", "GaldezoAgent.log"));
				Assert.Contains("service started at " + RuntimeConfig.FormatVersion(), log);
				Assert.EndsWith("Service stopped", log.TrimEnd());
				Assert.DoesNotContain("Failed to refresh the zone", log);
				Assert.False(Zones.Primary.SystemContext.AgentContext.Active);
				// Expects mode 0755 on the data folder: read, write and execute for the owner, and
				// read and execute for the group and for others.
				Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute, File.GetUnixFileMode(Configuration.DataPath));
				// Exactly one copy of this run's root must be in the current user's Root store;
				// the finally block removes it so that later runs start without it.
				Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, root.Thumbprint, false));
			}
			finally
			{
				store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, root.Thumbprint, false));
			}
		}

		/// <summary>
		/// Writes the given Deployment JSON into the agent settings, reloads them and the database,
		/// runs the service's private StartDeployment and waits up to 30 s for all background
		/// tasks. It returns the method's result plus the sorted names of the .out marker files, as
		/// in "True:first".
		/// </summary>
		private static string StartDeployment(TestZone zone, string deployment)
		{
			File.WriteAllText(Configuration.AgentConfigPath, "{ \"Zone\": { \"Uri\": \"" + zone.Uri.AbsoluteUri + "\" }, \"Agent\": { \"Deployment\": " + deployment + " }, \"Content\": { \"Hash\": false } }");
			Configuration.Load(ConfigurationType.Agent);
			Database.Initialize();
			// Marker files from the previous call are deleted, so the result lists only what this
			// call installed.
			foreach (string file in Directory.GetFiles(zone.Root, "*.out"))
				File.Delete(file);

			object started = typeof(Service).GetMethod("StartDeployment", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { Zones.Primary, EnvironmentContextToken.Get(Zones.Primary) });
			Assert.True(BLL.Tasks.WaitAll(30000));
			return started + ":" + string.Join(",", Directory.GetFiles(zone.Root, "*.out").Select(Path.GetFileNameWithoutExtension).OrderBy(f => f));
		}

		[Fact]
		public void StartDeploymentResumesOrStartsTheDeploymentItIsGiven()
		{
			using TestZone zone = new TestZone();
			zone.Answer(Guid.NewGuid(), Guid.NewGuid(), First, Second, Guid.NewGuid());
			zone.Package(First, "touch '" + Path.Combine(zone.Root, "first.out") + "'");
			zone.Package(Second, "touch '" + Path.Combine(zone.Root, "second.out") + "'");

			// With no AutoStart, or with Start set to false, nothing is started and no package
			// runs.
			Assert.Equal("False:", StartDeployment(zone, "{ }"));
			Assert.Equal("False:", StartDeployment(zone, "{ \"Start\": false, \"AutoStart\": { \"Enabled\": true } }"));
			Assert.Equal("True:first", StartDeployment(zone, "{ \"AutoStart\": { \"Enabled\": true, \"Deployment\": \"" + First + "\" } }"));
			// The first deployment that is not applied yet: the first is installed now.
			Assert.Equal("True:second", StartDeployment(zone, "{ \"AutoStart\": { \"Enabled\": true } }"));
			// Both deployments are applied by now, so auto start still reports True but installs
			// nothing.
			Assert.Equal("True:", StartDeployment(zone, "{ \"AutoStart\": { \"Enabled\": true } }"));
			// Resume names Second directly and reruns it even though it is already applied.
			Assert.Equal("True:second", StartDeployment(zone, "{ \"Resume\": \"" + Second + "\" }"));
			// A deployment may be named by its display name: the answer names it "Deployment
			// <id>", and the upper-case form still matches.
			Assert.Equal("True:second", StartDeployment(zone, "{ \"AutoStart\": { \"Enabled\": true, \"Deployment\": \"DEPLOYMENT " + Second + "\" } }"));
			// An unknown name still yields True but runs nothing.
			Assert.Equal("True:", StartDeployment(zone, "{ \"AutoStart\": { \"Enabled\": true, \"Deployment\": \"No such deployment\" } }"));
		}

		[Fact]
		public void TriggerScriptsAreKnownByNameAndEvent()
		{
			using TestZone zone = new TestZone();
			Service service = new Service();
			// By these cases, an Agent_Ramp file name in any case, with or without a folder, is a
			// trigger script for logon, logoff and reboot event names, but not for a refresh
			// event, an empty event or another file.
			Assert.True(service.IsTriggerScript(@"C:\Scripts\Agent_Ramp", "Agent_SessionLogoff"));
			Assert.True(service.IsTriggerScript(@"C:\Scripts\Agent_RAMP", "agent_beforereboot"));
			Assert.True(service.IsTriggerScript("Agent_Ramp", "x_SessionLogon"));
			Assert.True(service.IsTriggerScript("Agent_Ramp", "x_AfterReboot"));
			Assert.False(service.IsTriggerScript("Agent_Ramp", "x_Refresh"));
			Assert.False(service.IsTriggerScript("Agent_Ramp", ""));
			Assert.False(service.IsTriggerScript("Agent.exe", "x_SessionLogon"));

			// Removal matching takes another script name with a trigger event, but not the
			// -EXECUTE TRIGGER argument, nor the shell API path even when upper-cased.
			Assert.True(service.MatchesScriptForRemoval("Old_Ramp", "x_AfterReboot"));
			Assert.False(service.MatchesScriptForRemoval("Old_Ramp", "-EXECUTE TRIGGER"));
			Assert.False(service.MatchesScriptForRemoval(Configuration.ShellAPIPath.ToUpperInvariant(), "x_AfterReboot"));
		}

		[Fact]
		public void MaintenanceCleansTasksWorkspacesZonesAndContent()
		{
			using TestZone zone = new TestZone("{ \"Content\": { \"Hash\": false } }");
			zone.Answer(Guid.NewGuid(), Guid.NewGuid(), First);
			zone.Package(First, "true");
			Uri old = new Uri(Path.Combine(zone.Root, "old-zone"));
			File.WriteAllText(Configuration.AgentConfigPath, "{ \"Zone\": { \"Uri\": \"" + zone.Uri.AbsoluteUri + "\" }, \"Content\": { \"Hash\": false } }");
			Configuration.Load(ConfigurationType.Agent);
			Database.Initialize();
			EnvironmentContextToken token = EnvironmentContextToken.Get(Zones.Primary);
			// Installs the First deployment as a production task and waits for it, so there is a
			// finished task for Clean to drop.
			TaskHandler start = Zones.Primary.Deployments.DeploymentStart(token, First, PackageStage.Production);
			start.Wait();

			// Finished tasks are no longer tracked.
			Assert.Contains(new BLL.Tasks().List(token), t => t.ID == start.Tag);
			Zones.Primary.Tasks.Clean();
			Assert.DoesNotContain(new BLL.Tasks().List(token), t => t.ID == start.Tag);

			// A workspace unused for the given time is dropped.
			Galdezo.Desktop.DesktopSession session = new Galdezo.Desktop.DesktopSession("alice", zone.Root);
			session.Connect();
			DefaultHttpContext request = new DefaultHttpContext();
			request.Request.Headers[EnvironmentContextToken.SessionHeader] = session.ID.ToString();
			EnvironmentContextToken workspace = EnvironmentContextToken.Get(new Galdezo.WebServer.HttpContext(request).Request);
			// The session's workspace was just used, so a one day limit keeps it and a zero limit
			// drops it; the next lookup then builds a new token.
			Assert.Equal(0, Zones.Primary.Workspaces.Clean(token, TimeSpan.FromDays(1)));
			Assert.Equal(1, Zones.Primary.Workspaces.Clean(token, TimeSpan.Zero));
			Assert.NotSame(workspace, EnvironmentContextToken.Get(new Galdezo.WebServer.HttpContext(request).Request));

			// The journal folds into the zones' records; a zone that has not answered for long is forgotten, the primary one is not.
			Directory.CreateDirectory(Configuration.Agent.Database.Path);
			// Writes one journal line for a zone in another folder with an old contact time;
			// truncating folds it into the zone records and empties the journal file.
			File.AppendAllText(Path.Combine(Configuration.Agent.Database.Path, "Journal.log"), "{ \"uri\": \"" + old.AbsoluteUri + "\", \"contactedAt\": \"2020-01-01T00:00:00Z\" }\n");
			Database.TruncateJournal();
			Assert.Equal("", File.ReadAllText(Path.Combine(Configuration.Agent.Database.Path, "Journal.log")));
			Database.Initialize();
			// There are two records: the primary zone and the old one from the journal.
			Assert.Equal(2, Database.Zones.List(token).Count());
			// A ninety day limit drops only the old zone, and even a zero limit keeps the primary
			// one.
			Database.Zones.Clean(token, TimeSpan.FromDays(90));
			Assert.Equal(zone.Uri, Database.Zones.List(token).Single().Uri);
			Database.Zones.Clean(token, TimeSpan.Zero);
			Assert.Single(Database.Zones.List(token));

			// Content unused for the given time leaves the cache's index, and then the cache.
			token = EnvironmentContextToken.Get(Zones.Primary);
			// Matches the content the zone's package lists, ID 7 of 5 bytes, which the deployment
			// above cached.
			Content content = new Content() { contentId = 7, size = 5 };
			Assert.True(Zones.Primary.Contents.IsCached(content, ContentType.FILE));
			// The content was used just now, so a one day limit removes nothing and the cache
			// keeps the file; with a zero limit the index entry goes first, and the next cache
			// clean then deletes the file.
			Assert.Equal(0, Zones.Primary.Contents.CleanDatabase(token, TimeSpan.FromDays(1)));
			Assert.Equal(0, Galdezo.Cache.Contents.CleanCache(token));
			Assert.Equal(1, Zones.Primary.Contents.CleanDatabase(token, TimeSpan.Zero));
			Assert.Equal(1, Galdezo.Cache.Contents.CleanCache(token));
			Assert.False(Zones.Primary.Contents.IsCached(content, ContentType.FILE));
		}
	}
}
