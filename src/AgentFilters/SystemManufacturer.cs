/*
 * Supplies a system-level filter value holding the hardware manufacturer from the Hardware section
 * of the device inventory, independent of the filter, its data and the variables.
 */
namespace Galdezo.Agent.AgentFilters
{
    public class SystemManufacturer : Galdezo.Deploy.FilterHandler<SystemManufacturer.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public SystemManufacturer( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, SystemManufacturer.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            // The value is returned as the inventory holds it, with no conversion or fallback.
            return DeviceInventory.Get(false).Hardware.Manufacturer;
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
