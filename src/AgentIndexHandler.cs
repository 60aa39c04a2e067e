using System;
using System.IO;
using System.Reflection;

/// <summary>
/// Serves the agent's index page: its name and version, and the way to the offline UI.
/// </summary>
internal sealed class AgentIndexHandler : Galdezo.WebServer.RequestHandler
{
	/// <summary>
	/// Class constructor
	/// </summary>
	/// <param name="path">Path of the page.</param>
	internal AgentIndexHandler (String path) : base(path)
	{
	}

	/// <summary>
	/// Answers the page.
	/// </summary>
	/// <param name="context">Current HTTP context.</param>
	public override void Handle (Galdezo.WebServer.HttpContext context)
	{
		String view;
		using (StreamReader reader = new StreamReader(typeof(AgentIndexHandler).Assembly.GetManifestResourceStream("AgentIndex.html")))
			view = reader.ReadToEnd();

		String title = typeof(AgentIndexHandler).Assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
		String offline = Galdezo.Agent.BLL.Agent.IsOfflineUIAvailable ? "<a href=\"" + Galdezo.Agent.BLL.Agent.RequestOfflineContentURI + "\">Offline UI</a>" : "The offline UI is not available.";
		context.Response.StatusCode = 200;
		context.Response.Write("text/html", view.Replace("{Title}", System.Net.WebUtility.HtmlEncode(title)).Replace("{Version}", RuntimeConfig.FormatVersion()).Replace("{OfflineUI}", offline));
	}
}
