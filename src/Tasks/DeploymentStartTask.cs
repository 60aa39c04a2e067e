using Galdezo.API.Common;
using Galdezo.Config;
using Galdezo.Deploy;
using Galdezo.Logger;
using System;

namespace Galdezo.Agent.Tasks
{
    public class DeploymentStartTask : TaskHandler
    {
        private Guid deploymentId;
        internal System.Guid DeploymentId { get => deploymentId; private set => deploymentId = value; }

        internal DeploymentStartTask(al context, Guid deploymentId, Progress progress = null) : base(context, progress)
        {
            this.DeploymentId = deploymentId;
        }

        internal override void __naa52cd823b66ae2f51565341()
        {
            LogManager.Write((LogLevel)4, bl.sh("", 57887), new object[1]
            {
                um
            });
            Package deployment = uf.ve.vb.ge(uf, DeploymentId, null);
            if (deployment.Filter(uf))
            {
                LogManager.Write((LogLevel)4, bl.sh("", 63469), new object[2]
                {
                    deployment.Name,
                    deployment.ID
                });
                return;
            }
            LogManager.Write((LogLevel)4, bl.sh("", 61909), new object[2]
            {
                deployment.Name,
                deployment.ID
            });
            try
            {
                if (Configuration.Deployment.Enabled)
                {
                    Configuration.Deployment.AutoStart.Deployment = deployment.ID.ToString();
                    Configuration.Deployment.AutoStart.Enabled = true;
                    Configuration.Deployment.AutoStart.Timer = 0;
                    Configuration.Save((ConfigurationType)1);
                }
                deployment.Install(uf, progress, null, true);
                if (Configuration.Deployment.Enabled)
                {
                    Configuration.Deployment.Enabled = false;
                    Configuration.Save((ConfigurationType)1);
                    Configuration.Deployment.Enabled = true;
                }
            }
            catch (FaultException ex)
            {
                if ((int)ex.Code != 3006)
                {
                    throw;
                }
            }
            finally
            {
                LogManager.Write((LogLevel)4, bl.sh("", 61340), new object[2]
                {
                    deployment.Name,
                    deployment.ID
                });
            }
        }
    }
}
