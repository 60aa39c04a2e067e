/*
 * Supplies a system-level filter value holding the platform ID from the device inventory, the same
 * value PlatformVersion compares its type condition against.
 */
namespace Galdezo.Agent.AgentFilters
{
    /// <summary>
    /// Global variable that holds the device platform.
    /// </summary>
    public class Platform : Galdezo.Deploy.FilterHandler<Platform.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public Platform( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, Platform.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            // No ToString is applied here; the inventory's Platform.ID is returned directly.
            return DeviceInventory.Get(false).Platform.ID;
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
