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

        internal PackageDistributeTask(al context, Guid packageId, Guid? versionId = null, Progress progress = null) : base(context, progress)
        {
            this.PackageId = packageId;
            this.VersionId = versionId;
        }

        internal override void __naa52cd823b66ae2f51565341()
        {
            LogManager.Write((LogLevel)4, bl.sh("", 59163), new object[2]
            {
                um,
                VersionId.HasValue ? VersionId.ToString() : bl.sh("", 63418)
            });
            Package package = uf.ve.vb.ge(uf, PackageId, VersionId);
            if (package.Filter(uf))
            {
                LogManager.Write((LogLevel)4, bl.sh("", 58998), new object[3]
                {
                    package.Name,
                    package.ID,
                    package.Version
                });
                return;
            }
            Galdezo.Deploy.VariableSet variableSet = new Galdezo.Deploy.VariableSet(new Galdezo.Deploy.VariableSet[] { Variables });
            variableSet.Set(bl.sh("", 60481), package.ID.ToString());
            variableSet.Set(bl.sh("", 58979), package.Version.ToString());
            variableSet.Set(bl.sh("", 60444), Path.Combine(uf.vl.Get(bl.sh("", 58574)), Guid.NewGuid().ToString()));
            LogManager.Write((LogLevel)4, bl.sh("", 63710), new object[3]
            {
                package.Name,
                package.ID,
                package.Version
            });
            foreach (KeyValuePair<string, string> item in variableSet.List())
            {
                LogManager.Write((LogLevel)5, bl.sh("", 58214), new object[2]
                {
                    item.Key,
                    item.Value
                });
            }
            try
            {
                package.Distribute(uf, progress, variableSet, Force);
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
                LogManager.Write((LogLevel)4, bl.sh("", 63223), new object[3]
                {
                    package.Name,
                    package.ID,
                    package.Version
                });
            }
        }
    }
}
