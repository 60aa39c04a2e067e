/*
 * Supplies a system-level filter value holding the device name recorded in the inventory from
 * DeviceInventory.Get, ignoring the filter, its data and the variables.
 */
namespace Galdezo.Agent.AgentFilters
{
    /// <summary>
    /// Global variable that holds the device name.
    /// </summary>
    public class DeviceName : Galdezo.Deploy.FilterHandler<DeviceName.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public DeviceName( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, DeviceName.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            // Reads the top-level Name of the inventory, not a network or platform field.
            return DeviceInventory.Get(false).Name;
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
