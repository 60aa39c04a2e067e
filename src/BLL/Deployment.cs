/*
 * Exposes one deployment package from the server's refresh snapshot as a REST entity. Its Enabled
 * flag is not stored data: the owning collection recomputes it on every read, and it is true when
 * the package is not installed locally. The Install action hands off to the zone's deployment
 * collection to start the deployment. When the configuration says so, it runs under the agent's
 * system context.
 */
using Galdezo.Rest.Annotations;
using System;
using System.Threading.Tasks;
using Galdezo.Agent.Config;
using Galdezo.API.Server.V2.Agent;
using Galdezo.Deploy;
using Galdezo.Logger;
using Galdezo.Rest;
using System.Collections.Generic;
using Task = Galdezo.Rest.Task;
using DeploymentContext = Galdezo.Agent.Config.Configuration.DeploymentContext;

namespace Galdezo.Agent.BLL {
    public class Deployment : Entity<Guid>
    {
        private readonly RefreshDeploymentResponse data;
        /// <summary>
        /// Holds only the last value written by Deployments.Get or List; it is lost when the
        /// snapshot is rebuilt.
        /// </summary>
        private bool enabled;

        [RestProperty]
        public override Guid ID => data.packageId;

        [RestProperty]
        public string Name => data.name;

        [RestProperty]
        public PackageStage Stage => data.stage;

        [RestProperty]
        public string Description => data.description;

        [RestProperty]
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        internal Deployment(RefreshDeploymentResponse data)
        {
            this.data = data;
        }

        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata == ODataMetadataLevel.Full)
            {
                return new[]
                {
                    new RestBooleanAnnotation("Galdezo.Computed.Restart", false),
                    new RestBooleanAnnotation("Galdezo.Computed.Command", false)
                };
            }

            return new IRestAnnotation[0];
        }

        /// <summary>
        /// Returns true only when the zone has a package with this ID and that package reports
        /// itself installed. A missing package counts as not installed, and so does any exception,
        /// which is also logged as a warning.
        /// </summary>
        internal bool apply( ZoneContext context ) {
            try {
                return context.Zone.Packages.Get(context, ID, null)?.IsInstalled(context) ?? false;
            }
            catch (Exception ex) {
                LogManager.Write(LogLevel.Warning, "No package of deployment " + ID, ex);
                return false;
            }

        }

        [RestOperation( Type = RestOperationKind.Action )]
        public Task Install( RestRequestContext request, Dictionary<string, string> variables = null, bool resume = false){
            ZoneContext context = (request.Session as ZoneContext);
            // With the Agent deployment context, the start runs under the zone's system context
            // instead of the caller's session; starting throws a 400 if another deployment is
            // still running.
            if (Configuration.Deployment.Context == DeploymentContext.Agent) context = context.Zone.SystemContext;
            return new Task(context.Zone.Deployments.DeploymentStart( context, ID, Stage, resume));
        }

    }
}
