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

        internal PackageFilterTask(al context, Package package) : base(context, null)
        {
            this.package = package;
        }

        internal override void __naa52cd823b66ae2f51565341()
        {
            this.Applicable = !this.package.Filter(this.uf);
        }
    }
}
