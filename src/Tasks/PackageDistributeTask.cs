/*
 * Distributes a package, at a given version or at whatever Packages.Get returns for a null
 * version, once its filter allows it. A new VariableSet is built over the caller's Variables and
 * given three entries: the package id, its version, and a path made from a configured directory
 * plus a fresh GUID. Every entry is logged before Package.Distribute runs with the Force flag. A
 * client abort is swallowed, any other fault propagates, and the finishing log line is written in
 * both cases.
 */
using Galdezo.API.Common;
using Galdezo.Deploy;
using Galdezo.Logger;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galdezo.Agent.Tasks
{
    public class PackageDistributeTask : TaskHandler
    {
        private System.Guid packageId;
        private System.Nullable<System.Guid> versionId;
        private Boolean force;
        private Galdezo.Deploy.VariableSet variables;
        internal System.Guid PackageId { get => packageId; private set => packageId = value; }
        internal System.Nullable<System.Guid> VersionId { get => versionId; private set => versionId = value; }
        internal bool Force { get => force; set => force = value; }
        internal Galdezo.Deploy.VariableSet Variables { get => variables; set => variables = value; }

        internal PackageDistributeTask(ZoneContext context, Guid packageId, Guid? versionId = null, Progress progress = null) : base(context, progress)
        {
            this.PackageId = packageId;
            this.VersionId = versionId;
        }

        internal override void Handle()
        {
            // A null VersionId is logged with a string-table placeholder and passed to
            // Packages.Get as it is.
            LogManager.Write(LogLevel.Info, StringTable.Get("", 59163), Tag, VersionId.HasValue ? VersionId.ToString() : StringTable.Get("", 63418));
            Package package = Context.Zone.Packages.Get(Context, PackageId, VersionId);
            if (package.Filter(Context))
            {
                LogManager.Write(LogLevel.Info, StringTable.Get("", 58998), package.Name, package.ID, package.Version);
                return;
            }
            // The three Set calls that follow go to this new set, which is built from a
            // one-element array holding Variables.
            Galdezo.Deploy.VariableSet variableSet = new Galdezo.Deploy.VariableSet(new Galdezo.Deploy.VariableSet[] { Variables });
            variableSet.Set(StringTable.Get("", 60481), package.ID.ToString());
            variableSet.Set(StringTable.Get("", 58979), package.Version.ToString());
            // A new GUID on every run gives each distribution its own subdirectory under the
            // configured directory.
            variableSet.Set(StringTable.Get("", 60444), Path.Combine(Context.ConfigurationManager.Get(StringTable.Get("", 58574)), Guid.NewGuid().ToString()));
            LogManager.Write(LogLevel.Info, StringTable.Get("", 63710), package.Name, package.ID, package.Version);
            foreach (KeyValuePair<string, string> item in variableSet.List())
            {
                LogManager.Write(LogLevel.Notice, StringTable.Get("", 58214), item.Key, item.Value);
            }
            try
            {
                package.Distribute(Context, progress, variableSet, Force);
            }
            catch (FaultException ex)
            {
                // As in DeploymentStart, only CLIENT_ABORTED is absorbed; other codes are
                // rethrown.
                if (ex.Code != FaultCode.CLIENT_ABORTED)
                {
                    throw;
                }
            }
            finally
            {
                LogManager.Write(LogLevel.Info, StringTable.Get("", 63223), package.Name, package.ID, package.Version);
            }
        }
    }
}
