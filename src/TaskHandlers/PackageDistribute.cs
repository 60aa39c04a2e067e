/*
 * Runs one package through its deploy step as a task handler. The package is either handed in or
 * looked up on demand by ID and stage through the zone context's workspace manager. Handle skips
 * missing and meta packages, builds a per-run variable set with sys.package.* entries and a fresh
 * sandbox path, then calls Package.Process. If Process throws a DeployException, its ResumeAction
 * decides whether the handler returns quietly or rethrows.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Galdezo.Agent;
using Galdezo.Agent.BLL;
using Galdezo.Agent.DAL;
using Galdezo.Logger;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using System.Collections.Generic;

namespace Galdezo.Agent.TaskHandlers
{
    public class PackageDistribute : TaskHandler
    {
        /// <summary>
        /// Null until the first constructor supplies it or PackageRef fills it.
        /// </summary>
        private Package _package;

        internal Package PackageRef
        {
            get
            {
                // Looks the package up only when it was not passed in. A null result is not kept,
                // so the next access queries again.
                return this._package ?? (this._package = base.Context.WorkspaceManager.Packages.Get(PackageID, PackageStage));
            }
        }

        internal Guid PackageID
        {
            get;
            private set;
        }

        internal PackageStage PackageStage
        {
            get;
            private set;
        }

        internal bool Sandbox
        {
            get;
            set;
        }

        internal VariableSet Environment
        {
            get;
            set;
        }

        /// <summary>
        /// Hides the inherited Context. In this class base.Context is used for lookups and
        /// configuration, while this property is handed to Process.
        /// </summary>
        internal ExecuteContext Context
        {
            get;
            set;
        }

        internal bool ContinueOptional
        {
            get;
            set;
        }

        /// <summary>
        /// Keeps the given package so PackageRef needs no lookup. The package must not be null,
        /// since its ID and Stage are read here.
        /// </summary>
        internal PackageDistribute(ZoneContext context, Package package, Progress progess = null) : base(context, progess)
        {
            this._package = package;
            this.PackageID = package.ID;
            this.PackageStage = package.Stage;
        }

        /// <summary>
        /// Leaves _package null, so the package is found on the first PackageRef access.
        /// </summary>
        internal PackageDistribute(ZoneContext context, Guid package, PackageStage stage, Progress progess = null) : base(context, progess)
        {
            this.PackageID = package;
            this.PackageStage = stage;
        }

        internal override void Handle()
        {
            LogManager.Write(LogLevel.Info, "PackageDistribute.Handle({0},{1})", this.PackageID, this.PackageStage);
            
            Package package = this.PackageRef;
            if (package == null)
            {
                LogManager.Write(LogLevel.Error, "Failed to locate package {0} on this system", this.PackageID);
                return;
            }

            LogManager.Write(LogLevel.Info, "Processing {0}, {1}", this.PackageID, package.Stage);

            if (this.progress != null)
            {
                this.progress.Name = "Package :: " + package.Name;
            }

            // Meta packages are logged and skipped without being processed.
            if (package.IsMetaPackage(base.Context))
            {
                LogManager.Write(LogLevel.Info, "Skipping '{0}' ({1}, {2})", package.Name, package.ID, package.Version);
                return;
            }

            // The sys.package.* values go on a new set built from Environment, not on Environment
            // itself.
            VariableSet environment = new VariableSet(this.Environment);
            environment.Set("sys.package.guid", package.ID.ToString());
            environment.Set("sys.package.revision", package.Version.ToString());

            // Each run gets a distinct sandbox path made of a new GUID under the configured
            // Sandbox directory. Here the path is only recorded as a variable, and nothing in this
            // method creates the directory.
            String sbDir = Path.Combine(base.Context.ConfigurationManager.Get("Sandbox"), Guid.NewGuid().ToString());
            environment.Set("sys.package.sandbox", sbDir);

            LogManager.Write(LogLevel.Info, "Processing {0}(id{1}, ver{2})", package.Name, package.ID, package.Version);

            if (LogManager.HasLogLevel(LogLevel.Debug))
            {
                foreach (KeyValuePair<String, String> entry in environment.List())
                {
                    LogManager.Write(LogLevel.Debug, "Configuration Variable Set {0} = {1}", entry.Key, entry.Value);
                }
            }
        
            try
            {
                package.Process(base.Context, this.progress, environment, this.Sandbox, true, this.Context);
            }

            catch (DeployException e)
            {
                // AbortRebootResume ends the handler silently, with no log and no rethrow.
                if (e.ResumeAction == ResumeAction.AbortRebootResume)
                {
                    return;
                }

                else if (e.ResumeAction == ResumeAction.AbortAgentWorkspaceUpdate)
                {
                    LogManager.Write(LogLevel.Info, "Abort Agent Workspace Update occurred while processing {0}(id{1}, ver{2})", package.Name, package.ID, package.Version);
                
                    // With ContinueOptional false the exception is swallowed and Handle returns.
                    // When it is true, control falls through to the rethrow below.
                    if (this.ContinueOptional == false)
                    {
                        return;
                    }
                }

                else if (e.ResumeAction == ResumeAction.Retry)
                {
                    LogManager.Write(LogLevel.Info, "Retry occurred while processing {0}(id{1}, ver{2})", package.Name, package.ID, package.Version);
                
                    // Same rule as above: the exception is swallowed only when ContinueOptional is
                    // false.
                    if (this.ContinueOptional == false)
                    {
                        return;
                    }
                }

                else
                {
                    LogManager.Write(LogLevel.Info, "FAILED while processing {0}(id{1}, ver{2})", package.Name, package.ID, package.Version);
                }
                
                // Rethrows with the original stack for every case that did not return above.
                // Exceptions other than DeployException are not caught here at all.
                throw;
            }
        
            // Reached only when Process returns without throwing.
            LogManager.Write(LogLevel.Info, "Completed {0}(id{1}, ver{2})", package.Name, package.ID, package.Version);
        }
    }
}
