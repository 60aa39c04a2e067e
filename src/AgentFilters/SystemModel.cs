/*
 * Supplies a system-level filter value holding the hardware model read from the device inventory
 * each time Execute runs.
 */
namespace Galdezo.Agent.AgentFilters
{
    public class SystemModel : Galdezo.Deploy.FilterHandler<SystemModel.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public SystemModel( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, SystemModel.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            // The value is read from the Hardware section, as SystemManufacturer also does.
            return DeviceInventory.Get(false).Hardware.Model;
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
