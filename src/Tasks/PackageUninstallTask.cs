/*
 * Uninstalls a package found in the agent's cache by ID alone. It builds a variable set with the
 * package's ID, version and a fresh location, logs each variable, and calls Package.Uninstall.
 * Unlike install and launch, it applies no filter check and takes no caller variables or force
 * flag.
 */
using System;
using System.IO;
using Galdezo.Cache;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent.Tasks {
    /// <summary>
    /// Task that uninstalls a package.
    /// </summary>
    public class PackageUninstallTask : TaskHandler {

        /// <summary>
        /// Gets the ID of the package.
        /// </summary>
        internal Guid PackageID { get; private set; }

        internal PackageUninstallTask(Agent Agent, Guid PackageID, Progress Progress = null) : base(Agent, Progress) {
            this.PackageID = PackageID;
        }

        internal override void InternalExecute() {
            LogManager.Write(LogLevel.Information, "Uninstalling package {0}", ID);
            PackageCache Cache = Agent.Cache.Packages;
            // The lookup takes only the ID, with no agent or version, so the version uninstalled
            // is whatever the cache holds for that ID.
            Package Package = Cache.Get(PackageID);
            // Starts from an empty set, so only the three keys below reach the uninstaller.
            VariableSet Variables = new VariableSet();
            Variables.Set("PackageID", Package.ID.ToString());
            Variables.Set("PackageVersion", Package.Version.ToString());
            Variables.Set("PackageLocation", Path.Combine(Agent.Config.Get("PackageLocation"), Guid.NewGuid().ToString()));
            LogManager.Write(LogLevel.Information, "Uninstalling package {0} ({1}) with version {2}", Package.Name, Package.ID, Package.Version);
            foreach (var Variable in Variables.List()) {
                LogManager.Write(LogLevel.Debug, "Variable {0}: {1}", Variable.Key, Variable.Value);
            }
            try {
                Package.Uninstall(Agent, progress, Variables);
                return;
            } catch (API.Common.FaultException F) {
                // A fault with the skip code ends the task normally. Other faults are rethrown.
                if ((int)F.Code == (int)Deploy.Errors.SkippedException) {
                    return;
                }
                throw;
            } finally {
                LogManager.Write(LogLevel.Information, "Uninstalled package {0} ({1}) with version {2}", Package.Name, Package.ID, Package.Version);
            }
        }
    }
}
