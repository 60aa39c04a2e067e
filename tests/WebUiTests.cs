/*
 * Runs a WebUiService on a free loopback port over a TestZone and checks it through HTTP. The
 * tests cover the template and offline UI served from zip files or folders, security headers, the
 * index page, plugin handlers, the REST root, session-bound functions, and installing a deployment
 * through the REST API. Each test writes its files before calling Start, which writes the zone
 * answer, initializes the database and plugins and then starts the server. Dispose stops the
 * server and deletes the zone.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.Desktop;
using Galdezo.WebServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galdezo.Agent.Tests
{
	/// <summary>A plugin request handler, loaded from a copy of this assembly in the Plugins folder.</summary>
	public class EchoPlugin : RequestHandler
	{
		/// <summary>
		/// Handles requests under /plugin/; Relative gives the rest of the path, so /plugin/hello
		/// answers "plugin hello".
		/// </summary>
		public EchoPlugin() : base("/plugin/")
		{
		}

		public override void Handle(HttpContext context)
		{
			context.Response.Write("text/plain", "plugin " + Relative(context));
		}
	}

	public class WebUiTests : IDisposable
	{
		private static readonly Guid PackageId = Guid.NewGuid();
		/// <summary>
		/// The UI and OfflineUI paths name the ui and offline folders used by the folder test, and
		/// %ZONE% points the agent at this test's zone.
		/// </summary>
		private readonly TestZone zone = new TestZone("{ \"Paths\": { \"UI\": \"ui\", \"OfflineUI\": \"offline\" }, \"Zone\": { \"Uri\": \"%ZONE%\" }, \"Content\": { \"Hash\": false } }");
		private HttpClient client = new HttpClient();
		private WebUiService server;

		public void Dispose()
		{
			// The server is null when a test failed before Start.
			this.server?.Stop();
			this.client.Dispose();
			this.zone.Dispose();
		}

		private static void Zip(string path, string entry, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// Deletes any earlier archive, since Create mode fails when the file already exists.
			File.Delete(path);
			using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
			using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open()))
				writer.Write(text);
		}

		private void Start()
		{
			this.zone.Answer(Guid.NewGuid(), Guid.NewGuid(), PackageId);
			Database.Initialize();
			PluginSystem.Initialize();
			// Binding to port 0 lets the system pick a free port, which is then released for the
			// server to take.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			this.server = new WebUiService();
			this.server.AddPrefix(new ServicePrefix(IPAddress.Loopback, port));
			this.server.RegisterHandlers();
			this.server.Start();
			this.client = new HttpClient() { BaseAddress = new Uri("http://127.0.0.1:" + port) };
		}

		private HttpResponseMessage Send(HttpMethod method, string path, DesktopSession session = null, string body = null)
		{
			HttpRequestMessage request = new HttpRequestMessage(method, path);
			if (session != null)
				request.Headers.Add(EnvironmentContextToken.SessionHeader, session.ID.ToString());
			if (body != null)
				request.Content = new StringContent(body, Encoding.UTF8, "application/json");
			return this.client.Send(request);
		}

		private string Get(string path, HttpStatusCode expected = HttpStatusCode.OK, DesktopSession session = null)
		{
			HttpResponseMessage response = Send(HttpMethod.Get, path, session);
			Assert.Equal(expected, response.StatusCode);
			return response.Content.ReadAsStringAsync().Result;
		}

		[Fact]
		public void ServesTemplateAndOfflineContentWithSecurityHeaders()
		{
			Zip(Path.Combine(this.zone.Root, "Resources", "UI.zip"), "page.html", "<script src=\"https://cdn.example.com/app.js\"></script>");
			Zip(Path.Combine(this.zone.Root, "Cache", "UI.zip"), "index.html", "offline one");
			Start();

			HttpResponseMessage page = Send(HttpMethod.Get, "/temp/page.html");
			Assert.Equal(HttpStatusCode.OK, page.StatusCode);
			// The second policy directive adds the host of the page's outside script to 'self'.
			Assert.Equal("script-src 'self' https://cdn.example.com" , page.Headers.GetValues("Content-Security-Policy").Single().Split(';')[1]);
			Assert.Contains("frame-ancestors https: http:", page.Headers.GetValues("Content-Security-Policy").Single());
			Assert.Equal("*", page.Headers.GetValues("Access-Control-Allow-Origin").Single());
			Assert.Equal("must-revalidate", page.Headers.GetValues("Cache-Control").Single());
			Assert.Equal("serverinfo", page.Headers.GetValues("Access-Control-Expose-Headers").Single());

			Assert.True(BLL.Agent.IsOfflineUIAvailable);
			Assert.Equal("offline one", Get("/"));
			// The offline page loads no outside script, so its script-src is 'self' alone.
			Assert.Equal("script-src 'self'", Send(HttpMethod.Get, "/").Headers.GetValues("Content-Security-Policy").Single().Split(';')[1]);
			Zip(Path.Combine(this.zone.Root, "Cache", "UI.zip"), "index.html", "offline two");
			// Rereads the replaced archive, and the next request serves its new content.
			this.server.RefreshOfflineUi();
			Assert.Equal("offline two", Get("/"));
			Get("/temp/none.html", HttpStatusCode.NotFound);
		}

		[Fact]
		public void ServesUIFoldersWhenTheyExistAndMissesAMissingUIZip()
		{
			// A folder named UI.zip under the ui path is served in the same way as the archive.
			Directory.CreateDirectory(Path.Combine(this.zone.Root, "ui", "UI.zip"));
			File.WriteAllText(Path.Combine(this.zone.Root, "ui", "UI.zip", "hello.txt"), "template folder");
			Start();
			Assert.Equal("template folder", Get("/temp/hello.txt"));
			Assert.False(BLL.Agent.IsOfflineUIAvailable);
			// No offline UI exists yet, so the root path gives 404.
			Get("/", HttpStatusCode.NotFound);

			// The server is stopped and started again, so the offline folder is found at start.
			this.server.Stop();
			Directory.CreateDirectory(Path.Combine(this.zone.Root, "offline", "UI.zip"));
			File.WriteAllText(Path.Combine(this.zone.Root, "offline", "UI.zip", "index.html"), "offline folder");
			Start();
			Assert.True(BLL.Agent.IsOfflineUIAvailable);
			Assert.Equal("offline folder", Get("/"));
		}

		[Fact]
		public void ServesTheIndexPageAndPluginHandlers()
		{
			Directory.CreateDirectory(Path.Combine(this.zone.Root, "Plugins"));
			// The test assembly itself, which holds EchoPlugin, is copied into Plugins so that
			// PluginSystem.Initialize loads it as a plugin.
			File.Copy(typeof(EchoPlugin).Assembly.Location, Path.Combine(this.zone.Root, "Plugins", "Echo.dll"));
			Start();

			string index = Get("/index.html");
			Assert.Contains("<title>Galdezo Agent</title>", index);
			Assert.Contains("Version " + RuntimeConfig.FormatVersion(), index);
			Assert.Equal("plugin hello", Get("/plugin/hello"));
		}

		[Fact]
		public void RestRootListsTheAgent()
		{
			Start();
			DesktopSession session = new DesktopSession("alice", this.zone.Root);
			session.Connect();

			JObject root = JObject.Parse(Get("/api/"));
			Assert.Equal("", (string)root["ID"]);
			Assert.Equal(typeof(WebUiService).Assembly.GetName().Version.ToString(), (string)root["Version"]["Version"]);
			Assert.Contains(root["Modules"], m => (string)m["ID"] == "Galdezo.Agent");
			Assert.Contains(root["Sessions"], s => (string)s["ID"] == session.ID.ToString() && (string)s["User"]["Name"] == "alice");
			Assert.Equal(this.zone.Uri.ToString(), (string)root["Zone"]["Uri"]);
			Assert.Null(root["Zone"]["Deployments"]);
			Assert.IsType<JArray>(root["Tasks"]);
			Get("/api/NoSuchThing", HttpStatusCode.NotFound);
		}

		[Fact]
		public void SessionFunctionsNeedADesktopSession()
		{
			File.WriteAllText(Path.Combine(this.zone.Root, "a.txt"), "a");
			Start();
			DesktopSession session = new DesktopSession("alice", this.zone.Root);
			session.Connect();

			Assert.Equal("\"%UserProfile%/a.txt\"", Get("/api/SelectFile?filter=*.txt", session: session));
			// %25 is the URL encoding of %, so the path reaches the server as %UserProfile%/a.txt.
			JObject metadata = JObject.Parse(Get("/api/GetMetadata?path=%25UserProfile%25/a.txt", session: session));
			Assert.Equal("%UserProfile%/a.txt", (string)metadata["File"]["Path"]);
			Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "/api/Launcher", session, "{ \"show\": true, \"startup\": true }").StatusCode);
			Assert.True(session.LauncherShown && session.LauncherAtStartup);

			// Without a session the functions are refused; a session the agent does not know is not let in.
			Assert.Contains("57640", Get("/api/SelectFile", HttpStatusCode.BadRequest));
			// A session object that never called Connect is refused with 401.
			Get("/api/SelectFile", HttpStatusCode.Unauthorized, new DesktopSession("mallory", this.zone.Root));
		}

		[Fact]
		public void DeploymentsAreListedAndInstalledOnce()
		{
			string output = Path.Combine(this.zone.Root, "installed.txt");
			// The one second sleep keeps the first install running while the second request is
			// sent, and that request must be refused with 400.
			this.zone.Package(PackageId, "sleep 1 && touch '" + output + "'");
			Start();

			JArray deployments = JArray.Parse(Get("/api/Zone/Deployments"));
			Assert.True((bool)deployments.Single()["Enabled"]);
			HttpResponseMessage install = Send(HttpMethod.Post, "/api/Zone/Deployments/" + PackageId + "/Install", body: "{}");
			Assert.Equal(HttpStatusCode.OK, install.StatusCode);
			string task = (string)JObject.Parse(install.Content.ReadAsStringAsync().Result)["ID"];
			Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "/api/Zone/Deployments/" + PackageId + "/Install", body: "{}").StatusCode);

			// Polls up to 100 times at 100 ms, about ten seconds in all, for the task to finish.
			for (int i = 0; i < 100 && !(bool)JObject.Parse(Get("/api/Tasks/" + task))["Done"]; ++i)
				Thread.Sleep(100);
			Assert.Null(JObject.Parse(Get("/api/Tasks/" + task))["Error"].ToObject<string>());
			Assert.True(File.Exists(output));
			// Once the package is installed, the deployment is no longer enabled for install.
			Assert.False((bool)JObject.Parse(Get("/api/Zone/Deployments/" + PackageId))["Enabled"]);
		}
	}
}
