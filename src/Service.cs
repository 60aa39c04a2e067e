/*
 * Runs the agent as a single-instance process, either under a Windows service host or from a
 * console, and drives all of its work from one background thread. Main takes a named mutex, starts
 * Run on that thread through StartThread, and blocks on the shared stopEvent until Shutdown sets
 * it. Shutdown is called from the Escape key, process exit or SIGTERM. Run loads configuration,
 * prepares folders, logging, trigger scripts and a loopback web server, and sets readyEvent. It
 * then loops about once a minute to refresh the primary zone, fire the startup trigger, auto-start
 * a deployment and clean the database and cache. Once stopEvent is set, Run waits for tasks, stops
 * the server and logs out of zones, and Shutdown returns only after that has finished.
 */
using Galdezo.Logger;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Galdezo.Agent.Config;
using Galdezo.WebServer;
using Galdezo.Agent.Shared;
using Galdezo.Agent.BLL;
using Galdezo.Cache;
using Galdezo.Deploy;

namespace Galdezo.Agent
{
    public sealed class Service
    {
        /// <summary>
        /// Holds the thread running Run; Shutdown joins it so callers block until Run's whole stop
        /// sequence has completed.
        /// </summary>
        private static Thread thread = null;
        /// <summary>
        /// Stays null until Run creates it; Run both starts and stops it.
        /// </summary>
        private static WebUiService server = null;
        /// <summary>
        /// Manual reset, so once Shutdown sets it every later WaitOne returns at once; Run's 10-,
        /// 5- and 60-second waits and Main's final wait all end on it, in whatever order they run.
        /// </summary>
        private static readonly EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Set by Run only after the web server has started and handlers are registered; if the
        /// server never starts, Run returns before this and it stays unset.
        /// </summary>
        private static readonly EventWaitHandle readyEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        // .NET 10 no longer raises ProcessExit on SIGTERM: the agent stops on it as on process exit.
        private static PosixSignalRegistration terminate = null;
        /// <summary>
        /// Blocks the caller until Run has brought the web server up; as a manual-reset event it
        /// keeps releasing every later caller at once.
        /// </summary>
        internal void WaitForReady()
        {
            readyEvent.WaitOne();
        }
        private static void Main(string[] args)
        {
            LogManager.Add(LogLevel.Info, true, true);
            // On Windows the Global\\ prefix puts the name in the machine-wide namespace, so
            // processes in other sessions share the same mutex.
            using (var mutex = new Mutex(false, "Global\\604b4448-b6c9-4a96-8083-bfdbf82058e8"))
            {
                // An AbandonedMutexException means a previous owner ended without releasing; the
                // mutex is still acquired, so the exception is swallowed and startup goes on.
                try
                {
                    // Zero timeout: ownership is tried once without waiting, and a running
                    // instance makes this process exit with code -2.
                    if (!mutex.WaitOne(0, true))
                    {
                        string name = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
                        LogManager.Write(LogLevel.Fatal, "Another instance of " + name + " is already running");
                        Environment.Exit(-2);
                    }
                }
                catch (AbandonedMutexException) { }
                // Only a non-interactive process on Windows runs under the service host; Linux,
                // macOS and an interactive Windows session take the console path below.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !Environment.UserInteractive)
                {
                    WindowsServiceHost service = new WindowsServiceHost();
                    // Once service.Run returns, Main still waits on stopEvent below before
                    // exiting.
                    service.Run();
                }
                else
                {
                    Service _service = new Service();
                    // Run starts on its own thread, leaving this thread free to read keys.
                    _service.StartThread(args);

                    try
                    {
                        ConsoleKeyInfo keyInfo;
                        do
                        {
                            // Passing true keeps keys from being echoed; Enter alone prints a
                            // newline.
                            keyInfo = Console.ReadKey(true);
                            if (keyInfo.KeyChar == '\r') Console.WriteLine();
                        }
                        while (keyInfo.KeyChar != 27);
                        // Escape (character 27) ends the loop; Shutdown sets stopEvent and joins
                        // Run, and the return then leaves Main with Run already finished.
                        _service.Shutdown();
                        return;
                    }
                    catch { }

                    // Reached only when ReadKey throws, as it does when no console is attached or
                    // input is redirected; shutdown then comes from process exit or SIGTERM
                    // instead of a key.
                    AppDomain.CurrentDomain.ProcessExit += (_, e) => { _service.Shutdown(); };
                    // Setting Cancel suppresses the default termination so Shutdown can finish;
                    // the main thread then wakes from stopEvent and calls Environment.Exit(0),
                    // which raises ProcessExit and calls Shutdown again, the second Join on the
                    // ended thread returning at once.
                    terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; _service.Shutdown(); });
                }

                // Both the service-host path and the signal path wait here until Shutdown has set
                // stopEvent.
                stopEvent.WaitOne();
            }

            // Exit code 0 here, against -2 for a second instance and -3 for a log setup failure.
            Environment.Exit(0);
        }

        /// <summary>
        /// Owns the agent's lifetime on the thread from StartThread: setup, then the maintenance
        /// loop until stopEvent, then the stop sequence; returning early when the web server cannot
        /// start skips the loop, readyEvent and the stop sequence.
        /// </summary>
        private void Run()
        {
            ServicePointManager.DefaultConnectionLimit = 8;
#pragma warning disable SYSLIB0014
            // SystemDefault leaves the TLS version choice to the operating system.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
#pragma warning restore SYSLIB0014

            string name = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
            LogManager.Write(LogLevel.Info, name + " service starting");
            LogManager.Write(LogLevel.Info, "Loading " + Configuration.AgentConfigPath);
            // A load failure is only logged; setup continues with whatever Configuration holds.
            try { Configuration.Load(ConfigurationType.Agent); } catch (Exception ex) { LogManager.Write(LogLevel.Error, "Failed to load configuration", ex); }

            LogManager.Write(LogLevel.Info, "Updating configuration");
            // The configured level is applied right after loading, before the file sink is added
            // below.
            LogManager.Set(Configuration.Agent.Log.Level);

            if (!Directory.Exists(Configuration.DataPath)) { Directory.CreateDirectory(Configuration.DataPath); }
            // The data folder is created before Secure is applied, and session.dat is restricted
            // only if it already exists.
            new DirectoryInfo(Configuration.DataPath).Secure(FileSystemPermissions.FullControl, FileSystemPermissions.Read);
            if (File.Exists(Path.Combine(Configuration.DataPath, "session.dat"))) { new FileInfo(Path.Combine(Configuration.DataPath, "session.dat")).Secure(FileSystemPermissions.Read, FileSystemPermissions.None); }

            if (!Directory.Exists(Configuration.CachePath)) { Directory.CreateDirectory(Configuration.CachePath); }
            new DirectoryInfo(Configuration.CachePath).Secure(FileSystemPermissions.FullControl, FileSystemPermissions.Read);

            // The configuration file's permissions are set only on macOS and Linux, and only when
            // the file exists.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                FileInfo config = new FileInfo(Configuration.AgentConfigPath);
                if (config.Exists)
                {
                    config.Secure(FileSystemPermissions.FullControl, FileSystemPermissions.Read);
                }
            }

            try
            {
                LogManager.Write(LogLevel.Info, "Log Path: " + Configuration.Agent.Log.AgentPath);
                var directory = Path.GetDirectoryName(Configuration.Agent.Log.AgentPath);
                // The log folder is created first so adding the file sink does not fail on a
                // missing directory.
                if (!Directory.Exists(directory)) { Directory.CreateDirectory(directory); }
                LogManager.Add(Configuration.Agent.Log.AgentPath, Configuration.Agent.Log.Level, true, true, Configuration.Agent.Log.RotateCount, Configuration.Agent.Log.RotateSize);
            }
            catch (IOException)
            {
                // An IOException while adding the file sink is taken to mean a running instance
                // holds the log, and exits with the same -2 as the mutex check; any other failure
                // exits with -3.
                LogManager.Write(LogLevel.Fatal, "Another instance of " + name + " is already running");
                Environment.Exit(-2);
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Fatal, "An unhandled exception occured while setting up the log file: {0}", ex.ToString());
                Environment.Exit(-3);
            }

            LogManager.Write(LogLevel.Info, name + " service started at " + RuntimeConfig.FormatVersion());
            LogManager.Write(LogLevel.Info, $"OS version: { Environment.Version }");
            LogManager.Write(LogLevel.Info, $"Log level: { Configuration.Agent.Log.Level }");
            LogManager.Write(LogLevel.Debug, "BasePath: " + Configuration.BasePath);
            LogManager.Write(LogLevel.Debug, "BinPath: " + Configuration.BinPath);
            LogManager.Write(LogLevel.Debug, "CertPath: " + Configuration.ResourcesPath);
            LogManager.Write(LogLevel.Debug, "DataPath: " + Configuration.DataPath);
            LogManager.Write(LogLevel.Debug, "TempPath: " + Configuration.TempPath);
            LogManager.Write(LogLevel.Debug, "CachePath: " + Configuration.CachePath);
            LogManager.Write(LogLevel.Debug, "Database path: " + Configuration.Agent.Database.Path);

            ThreadPool.GetMaxThreads(out int workerThreads, out int ioCompletionThreads);
            ThreadPool.GetMinThreads(out int minWorkerThreads, out int minIoCompletionThreads);
            // Minimum pool sizes are raised to 96 but never past the maximum. Example: min 8 and
            // max 32767 workers give 96, a max of 50 gives 50, and minimums already at 96 or more
            // stay.
            if (minWorkerThreads < 96) { minWorkerThreads = Math.Min(96, workerThreads); }
            if (minIoCompletionThreads < 96) { minIoCompletionThreads = Math.Min(96, ioCompletionThreads); }
            if (!ThreadPool.SetMinThreads(minWorkerThreads, minIoCompletionThreads))
            {
                // On failure the minimums are read back so the debug line shows the values in
                // effect, not the requested ones.
                ThreadPool.GetMinThreads(out minWorkerThreads, out minIoCompletionThreads);
                LogManager.Write(LogLevel.Debug, "Threads: {0} / {1} min: {2} / {3}", minWorkerThreads, workerThreads, minIoCompletionThreads, ioCompletionThreads);
                LogManager.Write( LogLevel.Warning, $"Failed to set the limits of the ThreadPool" );
            }
            else
            {
                LogManager.Write(LogLevel.Debug, "Threads: {0} / {1} min: {2} / {3}", minWorkerThreads, workerThreads, minIoCompletionThreads, ioCompletionThreads);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Configuration.Zone.Triggers.Enabled)
                {
                    try
                    {
                        // Existing trigger scripts are removed before the four are installed
                        // again; MatchesScriptForRemoval keeps any entry whose file is
                        // ShellAPIPath itself.
                        ScriptManager.Uninstall(ScriptType.EventScript, this.MatchesScriptForRemoval);
                        ScriptManager.Uninstall(ScriptType.EventScriptSpecific, this.MatchesScriptForRemoval);
                        ScriptManager.Uninstall(ScriptType.UserLogonScript, this.MatchesScriptForRemoval);
                        ScriptManager.Uninstall(ScriptType.StartupScript, this.MatchesScriptForRemoval);

                        var l = ScriptManager.Install(ScriptType.EventScript, Configuration.ShellAPIPath, "-EXECUTE TRIGGER TRIGGERTRIGGER= TRIGGEREVENT=" + TriggerEvent.Logoff + " AGENTSTARTUP=TRUE VARIABLES=");
                        // Install sits on the left of ||, so the second call always runs; l is
                        // true if either event-script install returned true, and s below does the
                        // same for the logon and startup pair.
                        l = ScriptManager.Install(ScriptType.EventScriptSpecific, Configuration.ShellAPIPath, "-EXECUTE TRIGGER TRIGGERTRIGGER= TRIGGEREVENT=" + TriggerEvent.BeforeReboot + " AGENTSTARTUP=TRUE VARIABLES=") || l;
                        var s = ScriptManager.Install(ScriptType.UserLogonScript, Configuration.ShellAPIPath, "-EXECUTE TRIGGER TRIGGERTRIGGER= TRIGGEREVENT=" + TriggerEvent.Logon + " AGENTSTARTUP=TRUE VARIABLES=");
                        s = ScriptManager.Install(ScriptType.StartupScript, Configuration.ShellAPIPath, "-EXECUTE TRIGGER TRIGGERTRIGGER= TRIGGEREVENT=" + TriggerEvent.AfterReboot + " AGENTSTARTUP=TRUE VARIABLES=") || s;
                        // Apply receives both combined results only after all four installs are
                        // done.
                        ScriptManager.Apply(l, s);
                    }
                    catch (Exception ex)
                    {
                        LogManager.Write(LogLevel.Warning, $"Unable to install/apply scripts", ex);
                    }
                }
                else
                {
                    try
                    {
                        // With triggers disabled every entry IsTriggerScript matches is removed,
                        // including those for ShellAPIPath, and failures are ignored.
                        ScriptManager.Uninstall(ScriptType.EventScript, this.IsTriggerScript);
                        ScriptManager.Uninstall(ScriptType.EventScriptSpecific, this.IsTriggerScript);
                        ScriptManager.Uninstall(ScriptType.UserLogonScript, this.IsTriggerScript);
                        ScriptManager.Uninstall(ScriptType.StartupScript, this.IsTriggerScript);
                    }
                    catch { }
                }
            }

            LogManager.Write(LogLevel.Info, "Creating web server");
            server = new WebUiService();
            // Plain HTTP listens only on loopback port 5811; the HTTPS prefix on 5812 is added
            // below only if a matching certificate is found.
            server.AddPrefix(new ServicePrefix(IPAddress.Loopback, 5811));
            bool securePrefixAdded = false;
            string certPath = string.Empty;
            try
            {
                certPath = Path.Combine(Configuration.ResourcesPath, "GaldezoAgent.pfx");
                X509Certificate2Collection certificateCollection = new X509Certificate2Collection();
                // On Windows PersistKeySet keeps the imported private key in the key store;
                // elsewhere no persistence flag is passed.
                var keyStorageFlagPersist = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? X509KeyStorageFlags.PersistKeySet : 0;
                certificateCollection.Import(certPath, "<certificate-password>", X509KeyStorageFlags.Exportable | keyStorageFlagPersist);

                foreach (var cert in certificateCollection)
                {
                    // The first certificate whose friendly name is Agent or whose subject contains
                    // CN=Agent becomes the HTTPS certificate and ends the scan; self-signed
                    // certificates met before it are added as machine trusted roots, those after
                    // it are never reached.
                    if (cert.FriendlyName == "Agent" || cert.Subject.Contains("CN=Agent"))
                    {
                        server.AddPrefix(new ServiceSecurePrefix(IPAddress.Loopback, 5812, cert));
                        securePrefixAdded = true;
                        break;
                    }
                    else if (cert.Issuer == cert.Subject) { CertificateStore.AddTrustedRoot(CertificateStore.StoreType.Machine, cert); }
                }
            }
            catch (Exception ex) { LogManager.Write(LogLevel.Error, $"Failed to load certificate {certPath}", ex); }

            // A missing or failed certificate only logs an error; the server still runs on HTTP.
            if (!securePrefixAdded)
            {
                LogManager.Write(LogLevel.Error, "Unable to add secure web server prefix");
            }

            // Zones.Primary is read below only after these initializers have run.
            Variables.Initialize();

            LogManager.Write(LogLevel.Info, "Setting up plugin system");
            BLL.PluginSystem.Initialize();

            LogManager.Write(LogLevel.Info, "Plugin system set up");

            LogManager.Write(LogLevel.Info, "Setting up database");
            Database.Initialize();

            LogManager.Write(LogLevel.Info, "Database set up");

            LogManager.Write(LogLevel.Info, "Starting network observer");
            NetworkObserver.Initialize();

            if (Zones.Primary != null) { LogManager.Write(LogLevel.Info, "Communication Server: " + Zones.Primary.Uri); }
            else { LogManager.Write(LogLevel.Warning, "No server is selected, unable to contact management server"); }

            // Deployment mode is set only when deployment is enabled and a primary zone exists;
            // the User context gives User mode and any other context System, and the loop below
            // auto-starts only in System mode.
            if (Configuration.Agent.Deployment.Enabled && Zones.Primary != null)
            {
                LogManager.Write(LogLevel.Info, $"Enabling deployment mode for { Configuration.Agent.Deployment.Context } context");
                BLL.Agent.DeploymentMode = Configuration.Agent.Deployment.Context == Configuration.DeploymentContext.User ? DeploymentMode.User : DeploymentMode.System;
            }

            LogManager.Write(LogLevel.Info, "Starting web server");
            server.RegisterHandlers();
            // Start is tried up to ten times, i from 0 to 9, with a 10-second sleep after each of
            // the first nine failures, about 90 seconds at most; the sleep does not watch
            // stopEvent, and after the tenth failure Run returns.
            for (int i = 0; ; ++i)
            {
                try { server.Start(); break; }
                catch (Exception ex)
                {
                    if (i < 9)
                    {
                        LogManager.Write(LogLevel.Error, "Unable to start web server", ex);
                        LogManager.Write(LogLevel.Info, "Retrying in 10 seconds");
                    }
                    else { LogManager.Write(LogLevel.Fatal, "Unable to start web server", ex); return; }
                }

                Thread.Sleep(10000);
            }

            // ReloadWebServer is assigned only once the server is running.
            BLL.Agent.ReloadWebServer = server.RefreshOfflineUi;
            LogManager.Write(LogLevel.Info, "Web server started");

            LogManager.Write(LogLevel.Info, "Registering handler");
            BLL.ContentLocationHandler.RegisterHandler();
            LogManager.Write(LogLevel.Info, "Local time: " + DateTime.Now);
            // From here WaitForReady callers are released.
            readyEvent.Set();

            // The primary zone is read once; the loop keeps this reference for its whole life.
            var zone = Zones.Primary;

            bool initialized = false;
            bool startDeployment = false;
            int failCount = 0;

            // If stopEvent is set within these 10 seconds, the loop is skipped and the stop
            // sequence runs directly.
            if (!stopEvent.WaitOne(10000))
            {
                // Each pass waits about 60 seconds on stopEvent, so i roughly counts minutes;
                // stopEvent is the only way out, and any exception is logged by the outer catch
                // before the next pass.
                for (long i = 0; ; ++i)
                {
                    try
                    {
                        BLL.EnvironmentContextToken token = BLL.EnvironmentContextToken.Get(zone);
                        using (var scope = new EnvironmentScope(token))
                        {
                            if (zone != null)
                            {
                                try
                                {
                                    // Refresh is attempted when the agent is authenticated or a
                                    // registration type other than None is configured.
                                    if (zone.AgentAuthenticated || Configuration.Agent.Registration.Type != RegistrationType.None)
                                    {
                                        // Dividing the interval by 60 gives the passes between
                                        // refreshes. Example: Interval 3600 gives 60, so refresh
                                        // at i 0, 60, 120; Interval 30 gives 0, clamped to 1, so
                                        // every pass; Interval 0 disables it.
                                        if (Configuration.Zone.Refresh.Interval > 0 && (i % Math.Max(1, Configuration.Zone.Refresh.Interval / 60)) == 0) { zone.Refresh(token, ZoneRefreshType.Manual, TriggerEvent.Refresh, false, false); }
                                    }
                                }
                                catch (AgentException ex)
                                {
                                    // -1 becomes 0 after ++i, so the next pass retries the refresh
                                    // and runs the maintenance block; this pass skips that block
                                    // because -1 % 60 is -1.
                                    i = -1;
                                    ++failCount;
                                    LogManager.Write(LogLevel.Error, $"Failed to refresh the zone", ex);
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Write(LogLevel.Error, $"Failed to refresh the zone", ex);
                                }

                                if (!initialized)
                                {
                                    // Startup fires on the first pass unless its refresh threw an
                                    // AgentException. Trace: that throw leaves i at -1 and
                                    // failCount at 1, so no trigger; next pass i is 0 again and it
                                    // fires whether refresh succeeds or not. A null zone never
                                    // fires it.
                                    if (i == 0 || failCount >= 2)
                                    {
                                        BLL.Triggers.Trigger(token, TriggerEvent.Startup, false, true);
                                        initialized = true;
                                    }
                                }

                                // Deployment waits for Startup and System mode, with a 5-second
                                // stopEvent wait first; a false result from StartDeployment is
                                // retried every later pass, while true stops further attempts.
                                if (!startDeployment && initialized && BLL.Agent.DeploymentMode == DeploymentMode.System)
                                {
                                    if (stopEvent.WaitOne(5000)) { break; }
                                    startDeployment = Service.StartDeployment(zone, token);
                                }
                            }
                        }

                        if (stopEvent.WaitOne(60000)) { break; }

                        // Task cleanup runs every pass, for the zones listed under the current
                        // token.
                        foreach (var z in Database.Zones.List(token))
                        {
                            z.Tasks.Clean();
                        }

                        // Every 60th pass, including the first at i = 0, runs maintenance;
                        // ExpireZones, ExpireWorkspaces and ExpireContent are days via
                        // TimeSpan.FromDays, and zero or less turns each off.
                        if ((i % 60) == 0)
                        {
                            if (Configuration.Agent.Database.ExpireZones > 0)
                            {
                                LogManager.Write(LogLevel.Debug, "Removing unused zones from database");
                                Database.Zones.Clean(BLL.EnvironmentContextToken.System, TimeSpan.FromDays(Configuration.Agent.Database.ExpireZones));
                            }

                            foreach (var z in Database.Zones.List())
                            {
                                if (Configuration.Agent.Database.ExpireWorkspaces > 0)
                                {
                                    LogManager.Write(LogLevel.Debug, "Cleaning unused workspaces");
                                    z.Workspaces.Clean(BLL.EnvironmentContextToken.System, TimeSpan.FromDays(Configuration.Agent.Database.ExpireWorkspaces));
                                }

                                if (Configuration.Zone.Cache.ExpireContent > 0)
                                {
                                    LogManager.Write(LogLevel.Debug, "Cleaning unused content for " + z.Uri);
                                    int count = z.Contents.CleanDatabase(BLL.EnvironmentContextToken.System, TimeSpan.FromDays(Configuration.Zone.Cache.ExpireContent));
                                    LogManager.Write(LogLevel.Debug, $"Removed { count } content items from database");
                                }
                            }

                            if (Configuration.Zone.Cache.AutoClean)
                            {
                                LogManager.Write(LogLevel.Debug, "Cleaning cache");
                                int count = Contents.CleanCache(BLL.EnvironmentContextToken.System);
                                if (count > 0) { LogManager.Write(LogLevel.Info, $"Removed { count } files from cache"); }
                                else { LogManager.Write(LogLevel.Debug, "No files removed from cache"); }
                            }

                            LogManager.Write(LogLevel.Debug, "Truncating journal");
                            // Journal truncation follows the cleaning on each maintenance pass.
                            Database.TruncateJournal();
                        }
                    }
                    catch (Exception ex) { LogManager.Write(LogLevel.Fatal, "Failed to load configuration", ex); }
                }
            }

            LogManager.Write(LogLevel.Info, "Waiting for existing agent tasks...");
            LogManager.Write(LogLevel.Info, "Service stopping...");
            // After one second, waits up to 30 seconds for agent tasks; a timeout only logs a
            // warning and exceptions are ignored, so the server is still stopped.
            Thread.Sleep(1000);
            try { if (!BLL.Tasks.WaitAll(30000)) { LogManager.Write(LogLevel.Warning, $"Still processing agent tasks..." ); } } catch { }

            LogManager.Write(LogLevel.Info, "Stopping web server");
            try { server.Stop(); }
            catch (Exception ex) { LogManager.Write(LogLevel.Fatal, "Failed to stop the web server", ex); }

            LogManager.Write(LogLevel.Info, "Cleaning network shares");
            // Zones are logged out last, after the web server has stopped.
            Zones.Logout();

            LogManager.Write( LogLevel.Info, "Service stopped" );
        }
        /// <summary>
        /// Returns false when the loop should try again later: no auto-start and no resume id,
        /// Start off without a resume id, or a zone that cannot be contacted. Returns true once a
        /// deployment has been looked for, even if none is found or Install throws, so the loop
        /// stops calling it.
        /// </summary>
        private static bool StartDeployment(Zone zone, EnvironmentContextToken token)
        {
            Guid? resume = Configuration.Agent.Deployment.Resume;
            if (!Configuration.Zone.Deployment.AutoStart.Enabled && !resume.HasValue)
            {
                return false;
            }

            // With Start off, only a pending resume id lets the deployment proceed.
            if (!Configuration.Agent.Deployment.Start)
            {
                if (!resume.HasValue)
                {
                    LogManager.Write(LogLevel.Info, "Not connected to zone, not autostarting last deployment");
                    return false;
                }
            }

            LogManager.Write(LogLevel.Info, "Conditions for deployment have been reached");
            bool contacted;
            try
            {
                // A zone never contacted, ContactedAt still MinValue, is refreshed first; success
                // is judged by ContactedAt changing, not by the call returning.
                if (zone.ContactedAt == DateTime.MinValue) { zone.Refresh(token, ZoneRefreshType.Manual, TriggerEvent.None, true, false); }
                contacted = zone.ContactedAt != DateTime.MinValue;
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Error, "Failed to auto start deployment", ex);
                return false;
            }

            if (!contacted)
            {
                LogManager.Write(LogLevel.Error, "Failed to contact the zone for deployment");
                return false;
            }

            Galdezo.Agent.BLL.Deployment deployment = null;
            // Selection order: resume id, then AutoStart.Deployment as a GUID, then as a name, and
            // with no setting the first enabled deployment listed. Example: "base image" does not
            // parse as a GUID and matches a deployment named "Base Image", ignoring case.
            if (resume.HasValue)
            {
                deployment = zone.Deployments.Get(token, Configuration.Agent.Deployment.Resume.Value);
            }
            else if (!string.IsNullOrEmpty(Configuration.Zone.Deployment.AutoStart.Deployment))
            {
                if (Guid.TryParse(Configuration.Zone.Deployment.AutoStart.Deployment, out Guid guid))
                {
                    deployment = zone.Deployments.Get(token, guid);
                }
                else
                {
                    foreach (var candidate in zone.Deployments.List(token))
                    {
                        if (string.Equals(candidate.Name, Configuration.Zone.Deployment.AutoStart.Deployment, StringComparison.OrdinalIgnoreCase))
                        {
                            deployment = candidate;
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (var candidate in zone.Deployments.List(token))
                {
                    if (candidate.Enabled)
                    {
                        deployment = candidate;
                        break;
                    }
                }
            }

            if (deployment == null)
            {
                // The warning names the resume id if set, otherwise the Agent-level
                // AutoStart.Deployment setting; a null or empty name gives the generic message.
                var name = !resume.HasValue ? null : resume.GetValueOrDefault().ToString();
                if (name == null) { name = Configuration.Agent.Deployment.AutoStart.Deployment; }
                if (!string.IsNullOrEmpty(name))
                {
                    LogManager.Write(LogLevel.Warning, $"Failed to start deployment: { name } does not exist");
                }
                else
                {
                    LogManager.Write(LogLevel.Warning, "Failed to start deployment: No deployment available");
                }
            }
            else
            {
                if (resume.HasValue)
                {
                    LogManager.Write(LogLevel.Info, "Resuming deployment " + deployment.Name + "/" + deployment.ID.ToString() + ", if available");
                }
                else
                {
                    LogManager.Write(LogLevel.Info, "Starting deployment " + deployment.Name + "/" + deployment.ID.ToString() + ", if enabled");
                }

                try
                {
                    // A fresh token is taken just before Install; the third argument tells Install
                    // whether this run is a resume.
                    token = EnvironmentContextToken.Get(zone);
                    deployment.Install(new Galdezo.Rest.RestRequestContext(token), null, Configuration.Agent.Deployment.Resume.HasValue);
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Error, $"Failed to execute deployment { deployment.Name }/{ deployment.ID }", ex);
                }
            }

            // Also reached when no deployment was found or Install failed.
            return true;
        }
        /// <summary>
        /// True only when the first argument ends with _Ramp and the second contains
        /// _SessionLogoff, _BeforeReboot, _SessionLogon or _AfterReboot, all ignoring case; a null
        /// or empty second argument gives false. Example: ("X_Ramp", "Y_AfterReboot") is true,
        /// ("X", "Y_AfterReboot") is false.
        /// </summary>
        internal bool IsTriggerScript(string pickupFile, string triggerName)
        {
            if (string.IsNullOrEmpty(triggerName)) { return false; }

            if (!pickupFile.EndsWith("_Ramp", StringComparison.OrdinalIgnoreCase)) { return false; }

            if (triggerName.Contains("_SessionLogoff", StringComparison.OrdinalIgnoreCase) ||
                triggerName.Contains("_BeforeReboot", StringComparison.OrdinalIgnoreCase) ||
                triggerName.Contains("_SessionLogon", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return triggerName.Contains("_AfterReboot", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Same match as IsTriggerScript, except that an entry whose file equals ShellAPIPath,
        /// ignoring case, is never selected.
        /// </summary>
        internal bool MatchesScriptForRemoval(string file, string contents)
        {
            if (file.Equals(Configuration.ShellAPIPath, StringComparison.OrdinalIgnoreCase)) return false;
            return this.IsTriggerScript(file, contents);
        }
        internal void StartThread(string[] args)
        {
            // The thread goes into the static field so Shutdown can join it.
            thread = new Thread(new ThreadStart(Run));
            thread.Start();
        }
        /// <summary>
        /// Sets stopEvent, ending Run's waits and Main's final wait, then blocks until Run has
        /// finished its stop sequence; with no thread started it returns at once, and a repeat call
        /// after Run has ended also returns immediately.
        /// </summary>
        internal void Shutdown()
        {
            if (stopEvent.Set())
            {
                if (thread != null) { thread.Join(); }
            }
        }
    }
}
