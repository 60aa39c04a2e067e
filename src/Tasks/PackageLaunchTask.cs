/*
 * Resolves a package from the agent's cache by ID and optional version, drops it if the package's
 * filter excludes this agent, and otherwise launches it with package-specific variables added.
 * After a launch that does not throw, it records the install hash in the agent's app list. Skip
 * faults end the task without error, and other faults propagate.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Agent.Config;
using System.IO;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent.Tasks
{
    /// <summary>
    /// Task that launches a package.
    /// </summary>
    public class PackageLaunchTask : TaskHandler
    {
        /// <summary>
        /// Gets the ID of the package.
        /// </summary>
        internal Guid PackageID { get; private set; }

        /// <summary>
        /// Gets executive version of the package.
        /// </summary>
        internal Guid? Version { get; private set; }

        /// <summary>
        /// Gets or sets whether the forceful flag is present.
        /// </summary>
        internal Boolean Forceful { get; set; }

        /// <summary>
        /// Gets or sets the variable set.
        /// </summary>
        internal VariableSet Variables { get; set; }

        /// <summary>
        /// Forceful and Variables must be assigned after construction. A null Version is handed to
        /// the cache lookup as is.
        /// </summary>
        internal PackageLaunchTask(Agent Agent, Guid PackageID, Guid? Version = null, Progress Progress = null) : base(Agent, Progress)
        {
            this.PackageID = PackageID;
            this.Version = Version;
        }       

        internal override void InternalExecute()
        {
            LogManager.Write(LogLevel.Information, "Launching package {0} {1}", ID, Version.HasValue ? Version.ToString() : "");
            PackageCache Cache = Agent.Cache.Packages;
            Package Package = Cache.Get(Agent, PackageID, Version);
            if (Package.Filter(Agent)) {
                LogManager.Write(LogLevel.Information, "Discarded package {0} ({1}) with version {2}: excluded in filter", Package.Name, Package.ID, Package.Version);
                return;
            }
            // The package keys come from the resolved package, not from the constructor arguments,
            // so a null Version still yields the concrete version that was found.
            VariableSet Variables = new VariableSet(this.Variables);
            Variables.Set("PackageID", Package.ID.ToString());
            Variables.Set("PackageVersion", Package.Version.ToString());
            // A fresh GUID subfolder of the configured PackageLocation is chosen on every run, so
            // two launches of the same package get different locations.
            Variables.Set("PackageLocation", Path.Combine(Agent.Config.Get("PackageLocation"), Guid.NewGuid().ToString()));
            LogManager.Write(LogLevel.Information, "Launching package {0} ({1}) with version {2}", Package.Name, Package.ID, Package.Version);
            foreach (var Variable in Variables.List()) {
                LogManager.Write(LogLevel.Debug, "Variable {0}: {1}", Variable.Key, Variable.Value);
            }
            try {
                Package.Launch(Agent, new Progress(3, progress), Variables, Forceful);
                // The hash update runs only once Launch has returned normally. Its exceptions are
                // swallowed, so a failed hash update never turns a completed launch into a failed
                // task.
                try {
                    Agent.Apps.Update_Install_Hash(Package.ID, Package.Version);
                } catch { }
                return;
            } catch (API.Common.FaultException F) {
                // Numeric comparison of the fault code against the deploy skip error. A match
                // returns as success, and anything else is rethrown with its stack trace.
                if ((int)F.Code == (int)Deploy.Errors.SkippedException) {
                    return;
                }
                throw;
            } finally {
                LogManager.Write(LogLevel.Information, "Launched package {0} ({1}) with version {2}", Package.Name, Package.ID, Package.Version);
            }
        }
    }
}
