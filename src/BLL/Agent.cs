/*
 * Presents the agent as a REST entity. Its ID is an empty string; version, modules, sessions and
 * tasks are objects created once per instance, while Zone is built anew on each read from the
 * current request's session. Static properties hold process-wide offline UI and deployment mode
 * settings. Each REST operation takes the ZoneContext from the request session and requires its
 * SessionMethods, throwing RestBadRequestException when they are null. GetMetadata and the Select
 * operations pass their string results through the session variables before returning them.
 */
namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// Provides access to the agent configuration.
    /// </summary>
    public class Agent : Galdezo.Agent.BLL.Entity<string>
    {
        /// <summary>
        /// Gets or sets whether the offline UI can be served.
        /// </summary>
        internal static bool IsOfflineUIAvailable { get; set; }

        /// <summary>
        /// Gets the path under which the offline UI is served.
        /// </summary>
        internal static string RequestOfflineContentURI { get { return "/"; } }

        /// <summary>
        /// Gets or sets the deployment mode of the agent.
        /// </summary>
        internal static Galdezo.Agent.BLL.DeploymentMode DeploymentMode { get; set; }

        /// <summary>
        /// Gets or sets the call that reloads the offline UI of the web server.
        /// </summary>
        internal static System.Action ReloadWebServer { get; set; }

        /// <summary>
        /// Gets the identifier of the agent.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public override string ID
        {
            // Always an empty string, so every instance reports the same identifier whatever its
            // state.
            get { return @""; }
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public Galdezo.Agent.BLL.AgentVersion
        Version
        {
            get { return version; }
        }

        /// <summary>
        /// Gets the modules.
        /// </summary>
        /// <value>
        /// The modules.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public Galdezo.Agent.BLL.AgentModules
        Modules
        {
            get { return modules; }
        }

        /// <summary>
        /// Gets the sessions.
        /// </summary>
        /// <value>
        /// The sessions.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public Galdezo.Agent.BLL.Sessions
        Sessions
        {
            get { return sessions; }
        }

        /// <summary>
        /// Gets the zone.
        /// </summary>
        /// <value>
        /// The zone.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public Galdezo.Agent.BLL.Zone
        Zone
        {
            // Reads RestRequestContext.Current, so it depends on a request whose session is a
            // ZoneContext; otherwise the cast yields null and the access throws. A new Zone
            // wrapper is created on every read.
            get { return new Galdezo.Agent.BLL.Zone( ( Galdezo.Rest.RestRequestContext.Current.Session as Galdezo.Agent.ZoneContext ).Zone ); }
        }

        /// <summary>
        /// Gets the tasks.
        /// </summary>
        /// <value>
        /// The tasks.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public Galdezo.Agent.BLL.Tasks
        Tasks
        {
            get { return tasks; }
        }

        /// <summary>
        /// Assigned once with the instance and never replaced, so Version, Modules, Sessions and
        /// Tasks return the same objects for the life of this Agent.
        /// </summary>
        private readonly Galdezo.Agent.BLL.AgentVersion
        version = new Galdezo.Agent.BLL.AgentVersion();

        private readonly Galdezo.Agent.BLL.AgentModules
        modules = new Galdezo.Agent.BLL.AgentModules();

        private readonly Galdezo.Agent.BLL.Sessions
        sessions = new Galdezo.Agent.BLL.Sessions();

        private readonly Galdezo.Agent.BLL.Tasks
        tasks = new Galdezo.Agent.BLL.Tasks();

        /// <summary>
        /// Initializes a new instance of the <see cref="Agent"/> class.
        /// </summary>
        internal Agent()
        {
        }

        /// <summary>
        /// Fetches metadata for a path after expanding the session variables in it, then resolves
        /// variables in the string values of each nested dictionary, one level deep; top-level
        /// values that are not dictionaries and inner values that are not strings are returned
        /// unchanged.
        /// </summary>
        [Galdezo.Rest.RestOperationAttribute(Type = Galdezo.Rest.RestOperationKind.Function)]
        public System.Collections.Generic.Dictionary<string, object>
        GetMetadata(Galdezo.Rest.RestRequestContext request, string path)
        {
            Galdezo.Agent.ZoneContext
            context = request.Session as Galdezo.Agent.ZoneContext;

            // The ?? throw rejects a session without SessionMethods before any call; Parse is
            // applied to the path here, and Resolve is applied to the returned values below.
            System.Collections.Generic.Dictionary<string, object>
            metadata = ( context.SessionMethods ?? throw new Galdezo.Rest.RestBadRequestException( StringTable.Get( "", 61376) ) ).GetMetadata( context.Variables.Parse( path ) );

            string[]
            keys = System.Linq.Enumerable.ToArray( metadata.Keys );

            for ( int x = 0; x < keys.Length; x++ )
            {
                System.Collections.Generic.Dictionary<string, object>
                entry = metadata[ keys[ x ] ] as System.Collections.Generic.Dictionary<string, object>;
                // Values that are not Dictionary<string, object> fail the as cast and are skipped,
                // e.g. a top-level string stays unresolved.
                if ( entry != null )
                {
                    // Inner keys are copied to an array because the loop assigns entry[key] while
                    // iterating, which on .NET Framework invalidates a live key enumerator.
                    foreach ( string
                    key in System.Linq.Enumerable.ToArray( entry.Keys ) )
                    {
                        string value = entry[ key ] as string;
                        if ( value != null )
                        {
                            // Only string values are replaced; the key set of the entry stays the
                            // same.
                            entry[ key ] = context.Variables.Resolve( value );
                        }
                    }
                }
            }

            return metadata;
        }

        /// <summary>
        /// SelectFile, SelectIcon and SelectPath each call the session's picker method and resolve
        /// the returned path through the session variables before handing it to the client.
        /// </summary>
        [Galdezo.Rest.RestOperationAttribute(Type = Galdezo.Rest.RestOperationKind.Function)]
        public string
        SelectFile(Galdezo.Rest.RestRequestContext request, string title = null, string filter = null, bool followLinks = true)
        {
            Galdezo.Agent.ZoneContext
            context = request.Session as Galdezo.Agent.ZoneContext;

            Galdezo.Agent.AgentServiceBase.IMSMethods
            methods = context.SessionMethods ?? throw new Galdezo.Rest.RestBadRequestException( StringTable.Get( "", 57640) );

            return context.Variables.Resolve( methods.SelectFile( title, filter, followLinks ) );
        }

        [Galdezo.Rest.RestOperationAttribute(Type = Galdezo.Rest.RestOperationKind.Function)]
        public string
        SelectIcon(Galdezo.Rest.RestRequestContext request, string title = null, string filter = null)
        {
            Galdezo.Agent.ZoneContext
            context = request.Session as Galdezo.Agent.ZoneContext;

            Galdezo.Agent.AgentServiceBase.IMSMethods
            methods = context.SessionMethods ?? throw new Galdezo.Rest.RestBadRequestException( StringTable.Get( "", 61488) );

            // The third SelectIcon argument is always null here; only title and filter come from
            // the request.
            return context.Variables.Resolve( methods.SelectIcon( title, filter, null ) );
        }

        [Galdezo.Rest.RestOperationAttribute(Type = Galdezo.Rest.RestOperationKind.Function)]
        public string
        SelectPath(Galdezo.Rest.RestRequestContext request, string title = null, bool create = false)
        {
            Galdezo.Agent.ZoneContext
            context = request.Session as Galdezo.Agent.ZoneContext;

            Galdezo.Agent.AgentServiceBase.IMSMethods
            methods = context.SessionMethods ?? throw new Galdezo.Rest.RestBadRequestException( StringTable.Get( "", 61227) );

            // create is passed straight to the session method; this operation adds only the
            // variable resolution.
            return context.Variables.Resolve( methods.SelectPath( title, create ) );
        }

        /// <summary>
        /// An action with no return value that forwards show and startup to ToggleLauncher, with
        /// defaults of true and false.
        /// </summary>
        [Galdezo.Rest.RestOperationAttribute(Type = Galdezo.Rest.RestOperationKind.Action)]
        public void
        Launcher(Galdezo.Rest.RestRequestContext request, bool show = true, bool startup = false)
        {
            Galdezo.Agent.ZoneContext
            context = request.Session as Galdezo.Agent.ZoneContext;

            Galdezo.Agent.AgentServiceBase.IMSMethods
            methods = context.SessionMethods ?? throw new Galdezo.Rest.RestBadRequestException( StringTable.Get( "", 61147) );

            methods.ToggleLauncher( show, startup );
        }
    }
}
