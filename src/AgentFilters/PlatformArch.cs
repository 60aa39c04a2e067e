/*
 * Supplies a system-level filter value holding the platform architecture read from the device
 * inventory on each Execute call, regardless of the filter, its data or the variables.
 */
namespace Galdezo.Agent.AgentFilters
{
    public class PlatformArch : Galdezo.Deploy.FilterHandler<PlatformArch.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public PlatformArch( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, PlatformArch.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            return DeviceInventory.Get(false).Platform.Architecture;
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
