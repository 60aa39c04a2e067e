/*
 * Keeps the agent's local snapshot of deployments keyed by package ID; UpdateSnapshot replaces it
 * wholesale and a single lock guards it. Get and List first force a deployment refresh of the
 * zone, then recompute each returned entry's Enabled flag. The same lock ensures that at most one
 * deployment start runs at a time.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.TaskHandlers;
using Galdezo.API.Server.V2.Agent;
using Galdezo.Logger;
using Galdezo.Rest;
using System.Net;
using Galdezo.Deploy;

namespace Galdezo.Agent.BLL
{
    public class Deployments : EntityCollection<Guid, Deployment>
    {
        /// <summary>
        /// The most recent start task is kept after it finishes, so a new start is refused only
        /// until it reports Done.
        /// </summary>
        private Galdezo.Agent.TaskHandlers.DeploymentStart runningStartTask;

        internal DeploymentStart current
        {
            get { return running; }
            private set { running = value; }
        }

        private DeploymentStart running;
        private readonly Dictionary<Guid, Deployment> deployments = new Dictionary<Guid, Deployment>();
        private readonly object syncRoot = new object();

        internal Deployments() {
        }

        internal DeploymentStart DeploymentStart( ZoneContext context, Guid deploymentId, PackageStage stage, bool resume = false ) {
            lock (syncRoot) {
                // The check and the creation happen under one lock, so two concurrent callers
                // cannot both start; the second one gets a 400 response.
                if (runningStartTask != null && !runningStartTask.Done) 
                    throw new RestException(HttpStatusCode.BadRequest, "Deploment", "Cannot start deployment since this agent is already running a deployment");

                runningStartTask = new DeploymentStart(context, deploymentId);
                // The task is queued before it is returned to the caller.
                runningStartTask.Enqueue(false, false);
                
                return runningStartTask;
            }
        }

        private static void Refresh( ZoneContext context )
        {
            try {
                // Uses a forced deployment refresh with a 5000 timeout. A failure is logged and
                // rethrown, so Get and List fail instead of answering from the old snapshot.
                context.Zone.Refresh( context, RefreshFlags.Deployments | RefreshFlags.Forced, 5000, false );
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Warning, "Updating local deployment snapshot", ex);
                throw;
            }
        }

        /// <summary>
        /// The refresh runs outside the lock. An unknown ID returns null rather than throwing.
        /// </summary>
        public override Deployment Get( ZoneContext context, Guid id) {
            Refresh(context);

            lock (syncRoot)
            {
                Deployment deployment;
                if (deployments.TryGetValue(id, out deployment))
                {
                    deployment.Enabled = !deployment.apply(context);
                    return deployment;
                }
            }
            
            return null;
        }

        public override IEnumerable<Deployment> List( ZoneContext context) {
            Refresh(context);

            List<Deployment> list;
            lock (syncRoot) {
                list = new List<Deployment>(deployments.Values);
            }
            // Because this method is an iterator, the refresh only runs once enumeration starts.
            // Working over a copy lets UpdateSnapshot replace the dictionary mid-enumeration. Each
            // item is yielded outside the lock, so the consumer never holds it.
            foreach (var deployment in list)
            {
                lock (syncRoot) {
                    deployment.Enabled = !deployment.apply(context);
                }
                yield return deployment;
            }
        }

        internal void UpdateSnapshot( List<RefreshDeploymentResponse> cached ) {
            lock (syncRoot) {
                // Entries are rebuilt from scratch, so Enabled values are lost; if two snapshots
                // share a packageId, the later one wins.
                deployments.Clear();
                foreach (var snapshot in cached) {
                    deployments[snapshot.packageId] = new Deployment( snapshot );
                }
            }
        }
    }
}
