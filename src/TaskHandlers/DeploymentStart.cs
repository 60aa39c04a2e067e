/*
 * Installs one deployment package, looked up by the stored id, unless the package's filter rules
 * it out for the current context. When deployment is enabled in the agent configuration, the
 * auto-start settings are pointed at this package with a zero timer and saved before the install
 * begins. After a normal install, the flag is saved to disk as off but put back to on in memory. A
 * client abort during the install is swallowed and any other fault propagates, and the closing log
 * line is written on every path past the filter check.
 */
using Galdezo.API.Common;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Galdezo.Logger;
using System;

namespace Galdezo.Agent.TaskHandlers
{
    public class DeploymentStart : TaskHandler
    {
        private Guid deploymentId;
        internal System.Guid DeploymentId { get => deploymentId; private set => deploymentId = value; }

        internal DeploymentStart(ZoneContext context, Guid deploymentId, Progress progress = null) : base(context, progress)
        {
            this.DeploymentId = deploymentId;
        }

        internal override void Handle()
        {
            LogManager.Write(LogLevel.Info, StringTable.Get("", 57887), Tag);
            Package deployment = Context.Zone.Packages.Get(Context, DeploymentId, null);
            // A true result from Filter means the package does not apply here, so the handler logs
            // and returns without installing; PackageFilterTask reads the same call the same way.
            if (deployment.Filter(Context))
            {
                LogManager.Write(LogLevel.Info, StringTable.Get("", 63469), deployment.Name, deployment.ID);
                return;
            }
            LogManager.Write(LogLevel.Info, StringTable.Get("", 61909), deployment.Name, deployment.ID);
            try
            {
                if (Configuration.Deployment.Enabled)
                {
                    Configuration.Deployment.AutoStart.Deployment = deployment.ID.ToString();
                    Configuration.Deployment.AutoStart.Enabled = true;
                    Configuration.Deployment.AutoStart.Timer = 0;
                    Configuration.Save(ConfigurationType.Agent);
                }
                deployment.Install(Context, progress, null, true);
                // This is reached only if Install returned normally, so a thrown fault leaves the
                // auto-start settings saved above in place.
                if (Configuration.Deployment.Enabled)
                {
                    // The file is saved with Enabled false, and then only the in-memory value is
                    // set back to true, so the running agent keeps deployment enabled while the
                    // saved configuration has it off.
                    Configuration.Deployment.Enabled = false;
                    Configuration.Save(ConfigurationType.Agent);
                    Configuration.Deployment.Enabled = true;
                }
            }
            catch (FaultException ex)
            {
                // Only CLIENT_ABORTED is absorbed; every other fault code is rethrown with its
                // original stack.
                if (ex.Code != FaultCode.CLIENT_ABORTED)
                {
                    throw;
                }
            }
            finally
            {
                // This runs after a normal install, an absorbed abort and a rethrown fault alike.
                LogManager.Write(LogLevel.Info, StringTable.Get("", 61340), deployment.Name, deployment.ID);
            }
        }
    }
}
