/*
 * Wraps a single package as a task handler whose only job, when run, is to record whether that
 * package is a meta package, so callers read IsMetaPackage after Handle.
 */
using System;
using System.ServiceProcess;
using Galdezo.Agent;
using Galdezo.Agent.BLL;
using Galdezo.Agent.DAL;
using Galdezo.Logger;
using Galdezo.Agent.Config;
using Galdezo.Deploy;

namespace Galdezo.Agent.TaskHandlers
{
    public class PackageFilter : TaskHandler
    {
        private readonly Package _package;

        internal Guid PackageID
        {
            get
            {
                return this._package.ID;
            }
        }

        /// <summary>
        /// Stays false until Handle has run.
        /// </summary>
        internal Boolean IsMetaPackage
        {
            get;
            private set;
        }

        internal PackageFilter(ZoneContext context, Package package) : base(context, null)
        {
            this._package = package;
        }

        internal override void Handle()
        {
            this.IsMetaPackage = this._package.IsMetaPackage(this.Context);
        }
    }
}
