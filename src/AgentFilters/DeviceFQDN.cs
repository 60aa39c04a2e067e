/*
 * Supplies a system-level filter value holding the device's fully qualified domain name, taken
 * from the Network section of the inventory returned by DeviceInventory.Get.
 */
namespace Galdezo.Agent.AgentFilters
{
    /// <summary>
    /// Global variable that holds the device fully qualified domain name.
    /// </summary>
    public class DeviceFQDN : Galdezo.Deploy.FilterHandler<DeviceFQDN.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public DeviceFQDN( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, DeviceFQDN.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            // Every inventory-based filter shown passes false to DeviceInventory.Get; the filter's
            // own data and variables play no part.
            return DeviceInventory.Get(false).Network.FQDN;
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
