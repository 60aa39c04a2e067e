/*
 * Evaluates one package's filter against the zone context and stores the inverse in Applicable, so
 * true means the package applies to this context.
 */
using Galdezo.Deploy;
using System;

namespace Galdezo.Agent.Tasks
{
    public class PackageFilterTask : TaskHandler
    {
        private readonly Package package;
        private Boolean applicable;
        internal Guid PackageId => package.ID;
        internal bool Applicable { get => applicable; private set => applicable = value; }

        internal PackageFilterTask(ZoneContext context, Package package) : base(context, null)
        {
            this.package = package;
        }

        internal override void Handle()
        {
            this.Applicable = !this.package.Filter(this.Context);
        }
    }
}
