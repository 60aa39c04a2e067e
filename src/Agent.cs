using System;
using System.Text;

internal static class RuntimeConfig
{
	internal static global::System.Int32 MajorVersion;
	internal static global::System.Int32 MinorVersion;
	internal static global::System.Int32 BuildNumber;
	internal static global::System.Int32 Revision;
	internal static global::System.String ChannelName;
	internal static global::System.String Channel;

	static RuntimeConfig ()
	{
		MajorVersion = 4;
		MinorVersion = 1;
		BuildNumber = 3482;
		Revision = 3362;
		ChannelName = "";
		Channel = "";

		Channel = ((String.IsNullOrWhiteSpace(ChannelName) || ChannelName.Equals("None", global::System.StringComparison.OrdinalIgnoreCase) || ChannelName.Equals("RELEASE", global::System.StringComparison.OrdinalIgnoreCase) || ChannelName.StartsWith("RELEASE-CANDIDATE", global::System.StringComparison.OrdinalIgnoreCase)) ? "" : ChannelName);
	}

	internal static global::System.String FormatVersion ()
	{
		return RuntimeConfig.MajorVersion.ToString() + "." + RuntimeConfig.MinorVersion.ToString() + "." + RuntimeConfig.BuildNumber.ToString() + "." + RuntimeConfig.Revision.ToString() + (!RuntimeConfig.Channel.Equals("") ? "." + RuntimeConfig.Channel + "" : "");
	}
}
/// <summary>
/// Kestrel service.
/// </summary>
internal sealed class WebUiService : Galdezo.WebServer.Service
{
	/// <summary>
	/// Webcontent request handler.
	/// </summary>
	private Galdezo.WebServer.RequestHandler _contentRequestHandler;
	/// <summary>
	/// Class constructor
	/// </summary>
	internal WebUiService () : base()
	{
	}

	/// <summary>
	/// Reload web content.
	/// </summary>
	internal void RefreshOfflineUi ()
	{
		Galdezo.WebServer.RequestZipContentHandler contentHandler = this._contentRequestHandler as Galdezo.WebServer.RequestZipContentHandler;
		if (contentHandler != null)
		{
			contentHandler.Reload();

			// Update agent
			Galdezo.Agent.BLL.Agent.IsOfflineUIAvailable = contentHandler.Available;
		}
	}

	/// <summary>
	/// Create common request handlers.
	/// </summary>
	[global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2075:DynamicallyAccessedMemberTypes.PublicParameterlessConstructor", Justification = "Agent plugins are not trimmed")]
	internal void RegisterHandlers ()
	{
		String templateResourcesPath = Galdezo.Agent.Config.Configuration.UIPath;
		if (templateResourcesPath != null)
			templateResourcesPath = System.IO.Path.Combine(Galdezo.Agent.Config.Configuration.UIPath, "UI.zip");
		String offlineResourcesPath = Galdezo.Agent.Config.Configuration.OfflineUIPath;
		if (offlineResourcesPath != null)
			offlineResourcesPath = System.IO.Path.Combine(Galdezo.Agent.Config.Configuration.OfflineUIPath, "UI.zip");
		if (templateResourcesPath != null && System.IO.Directory.Exists(templateResourcesPath))
		{
			Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.DIAGNOSTICS, "[InitializeWorkerThread()] Registering network based Web Content Template URL handler for directory (" + templateResourcesPath);

			// Enable network based UI content handler
			base.RegisterHandler(new Galdezo.WebServer.RequestContentHandler("/temp/", templateResourcesPath, WebUiService.Security));
		}
		else
		{
			String webagentzip = System.IO.Path.Combine(Galdezo.Agent.Config.Configuration.ResourcesPath, "UI.zip");
			if (!System.IO.File.Exists(webagentzip))
				Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.ERROR, "[InitializeWorkerThread()] Warning: Template web content was not found at the path (" + webagentzip);
			else
				Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.DIAGNOSTICS, "[InitializeWorkerThread()] Registering network based Web Content Template URL handler for directory (" + webagentzip);

			// Enable template UI content handler
			base.RegisterHandler(new Galdezo.WebServer.RequestZipContentHandler("/temp/", webagentzip, WebUiService.Security));
		}
		if (offlineResourcesPath != null && System.IO.Directory.Exists(offlineResourcesPath))
		{
			Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.DIAGNOSTICS, "[InitializeWorkerThread()] Registering network based Offline UI application URL handler for directory (" + offlineResourcesPath);

			// Enable network based UI content handler
			this._contentRequestHandler = new Galdezo.WebServer.RequestContentHandler(Galdezo.Agent.BLL.Agent.RequestOfflineContentURI, offlineResourcesPath, WebUiService.Security);

			// Override default
			base.SetDefaultHandler(this._contentRequestHandler);

			// (Re)Evaluate offline UI availability
			Galdezo.Agent.BLL.Agent.IsOfflineUIAvailable = true;
		}
		else
		{
			String webagentzip = System.IO.Path.Combine(Galdezo.Agent.Config.Configuration.CachePath, "UI.zip");
			if (!System.IO.File.Exists(webagentzip))
				Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.WARNING, "[InitializeWorkerThread()] Warning: Offline UI application content was not found at the path (" + webagentzip);
			else
				Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.DIAGNOSTICS, "[InitializeWorkerThread()] Registering network based Offline UI application URL handler for directory (" + webagentzip);

			// Enable offline UI content handler
			this._contentRequestHandler = new Galdezo.WebServer.RequestZipContentHandler(Galdezo.Agent.BLL.Agent.RequestOfflineContentURI, webagentzip, WebUiService.Security);

			// Override default
			base.SetDefaultHandler(this._contentRequestHandler);

			// (Re)Evaluate offline UI availability
			Galdezo.Agent.BLL.Agent.IsOfflineUIAvailable = (this._contentRequestHandler as Galdezo.WebServer.RequestZipContentHandler).Available;
		}

		// Register the index handler
		base.RegisterHandler(new AgentIndexHandler("/index.html"));

		// Register the REST API
		base.RegisterHandler(new Galdezo.Rest.RestRequestHandler("/api/", new Galdezo.Agent.BLL.Agent()));

		// Load plugins
		foreach (System.Type type in Galdezo.Agent.BLL.PluginSystem.GetClasses(typeof(Galdezo.WebServer.RequestHandler)))
		{
			// Default constructor may be non cost type constructor
			global::System.Reflection.ConstructorInfo constructor = type.GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.CreateInstance, null, new System.Type[0], null);
			if (constructor != null)
			{
				try
				{
					base.RegisterHandler(constructor.Invoke(new System.Object[0]) as Galdezo.WebServer.RequestHandler);
				}
				catch (System.Exception ex)
				{
					Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.ERROR, "Failed to load plugin extension ('{0}'). {1}", new System.Object[] { type.FullName, ex.ToString() });
				}
			}
		}
	}

	/// <summary>Callback to preprocess a web request</summary>
	/// <param name="context">Request context for user defined data</param>
	protected override void BeginRequest (Galdezo.WebServer.HttpContext context)
	{
		Galdezo.Agent.BLL.EnvironmentContextToken scriptingSession = context.Session as Galdezo.Agent.BLL.EnvironmentContextToken;
		if (scriptingSession != null)
			scriptingSession.Scope = new Galdezo.Agent.BLL.EnvironmentScope(scriptingSession);
		
		context.Response.AddHeader("Access-Control-Expose-Headers", "serverinfo");
		context.Response.AddHeader("Cache-Control", "must-revalidate");
	}

	/// <summary>Callback for for post request handling</summary>
	/// <param name="context">Request context for user defined data</param>
	protected override void EndRequest (Galdezo.WebServer.HttpContext context)
	{
		// Clear
		Galdezo.Agent.BLL.EnvironmentContextToken scriptingSession = context.Session as Galdezo.Agent.BLL.EnvironmentContextToken;
		if (scriptingSession != null && scriptingSession.Scope != null)
		{
			scriptingSession.Scope.Dispose();
			scriptingSession.Scope = null;
		}
	}

	/// <summary>
	/// Creates a session for a given http context
	/// </summary>
	/// <param name="context">Current context</param>
	/// <param name="handler">Request handler</param>
	/// <returns></returns>
	public override System.Object GetSession (Galdezo.WebServer.HttpContext context, Galdezo.WebServer.RequestHandler handler)
	{
		// Ignore options
		if (context.Request.Method.Equals("OPTIONS", global::System.StringComparison.OrdinalIgnoreCase))
			return null;
		try
		{
			//  Retrieve scripting session
			Galdezo.Agent.BLL.EnvironmentContextToken scriptingSession = Galdezo.Agent.BLL.EnvironmentContextToken.Get(context.Request);
			if (scriptingSession != null)
				return scriptingSession;
		}
		catch (Galdezo.Common.GaldezoException ex)
		{
			return ex;
		}
		catch (System.Exception ex)
		{
			// Log
			Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.ERROR, "Error initializing a user session.", ex);
		}
		return null;
	}

	/// <summary>
	/// Validate a request
	/// </summary>
	/// <param name="context">Current HTTP context.</param>
	/// <param name="mimeType">Current comtent MIME-Type.</param>
	/// <param name="status">Current HTTP response status to send.</param>
	/// <param name="contentContext">Content context data, defining the current content</param>
	/// <returns>False if no further request handling is allowed; Otherwise true</returns>
	[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Entfernen Sie nicht verwendete Parameter", Justification = "<Pending>")]
	private static global::System.Boolean Security (Galdezo.WebServer.HttpContext context, Galdezo.WebServer.MimeType mimeType, Galdezo.WebServer.RequestSecurity.Context contentContext, out System.Net.HttpStatusCode status)
	{
		status = global::System.Net.HttpStatusCode.OK; // Default OK, may specify what so ever

		if (string.Equals(context.Request.Headers["Origin"], "null", global::System.StringComparison.OrdinalIgnoreCase))
			context.Response.Headers["Access-Control-Allow-Origin"] = "null";
		
		if (mimeType.Type.Equals("text/html"))
		{
			context.Response.AddHeader("Content-Security-Policy-Report-Only", "upgrade-insecure-requests");
			// https://cheatsheetseries.owasp.org/cheatsheets/Content_Security_Policy_Cheat_Sheet.html
			// Remarks:
			// Known issues:
			// https://stackoverflow.com/questions/52051160/chrome-content-security-policy-unsafe-inline-not-working-for-scripts
			//				- ignored in CSP level 3: https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers/Content-Security-Policy/script-src#nonce_source
			// CSP level3 - Available for Chrome and Firefox
			//				- https://caniuse.com/?search=CSP%20level%203
			// CSP level2 - Available for Chrome and Firefox
			//				- https://caniuse.com/?search=Content-Security-Policy%20level%202
			// CSP level1 - Available for IE, Chrome and Firefox
			//				- https://www.w3.org/TR/CSP1/
			// 'unsafe-hashes' - https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers/Content-Security-Policy/script-src#unsafe_hashes
			// CSP Source - https://www.w3.org/TR/CSP/#source-lists
			// 'script-src-attr' and 'script-src-elem' - https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers/Content-Security-Policy/script-src#wildcard_source
			// 'strict-dynamic' and 'report-sample' - https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers/Content-Security-Policy/script-src#script_sample
			StringBuilder securityPolicy = new StringBuilder(512);

			if (context.Request.IsSecureConnection)
				securityPolicy.Append("upgrade-insecure-requests;");

			// Object source referrals may be only happen from 'self'
			securityPolicy.Append("object-src 'self';");

			// Script sources are limited to original request origin 'self' and if available, vendor sources
			Galdezo.WebServer.RequestSecurity.HtmlContext htmlContext = contentContext as Galdezo.WebServer.RequestSecurity.HtmlContext;
			securityPolicy.Append("script-src 'self'");
			if (htmlContext != null && !String.IsNullOrWhiteSpace(htmlContext.CspScriptSources))
			{
				// Add additional CSP script sources
				securityPolicy.Append(' ');
				securityPolicy.Append(htmlContext.CspScriptSources);
			}
			securityPolicy.Append("; ");
			// Frames from https only
			if (context.Request.IsSecureConnection)
				securityPolicy.Append("frame-ancestors https:");
			else
				securityPolicy.Append("frame-ancestors https: http:");
			// Directives close
			securityPolicy.Append(';');

			// Expose header
			context.Response.AddHeader("Content-Security-Policy", securityPolicy.ToString());

			// Allow any origin
			context.Response.AddHeader("Access-Control-Allow-Origin", "*");
		}
		
		// All seems to be fine.
		return true;
	}
}
