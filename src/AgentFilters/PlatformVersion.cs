/*
 * Supplies the platform version from the device inventory, optionally guarded by two Data
 * conditions; when either condition fails Execute returns null instead of the version.
 */
namespace Galdezo.Agent.AgentFilters
{
    public class PlatformVersion : Galdezo.Deploy.FilterHandler<PlatformVersion.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public PlatformVersion( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, PlatformVersion.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            Galdezo.API.Server.V2.Inventory.Inventory
            inventory = DeviceInventory.Get(false);

            // A non-null type passes only when it equals, ignoring case, either a fixed
            // string-table value or the inventory platform ID; e.g. a type equal to Platform.ID
            // lets the check pass, while a null type skips it.
            if ( data.type != null && !string.Equals( data.type, StringTable.Get( "", 59309), System.StringComparison.OrdinalIgnoreCase ) && !string.Equals( data.type, inventory.Platform.ID, System.StringComparison.OrdinalIgnoreCase ) )
            {
                return null;
            }

            // platformType maps to 1 when it matches a string-table value, ignoring case, and to 0
            // otherwise, and that number must equal Platform.Type; a null platformType skips this
            // check.
            if ( data.platformType != null && ( data.platformType.Equals( StringTable.Get( "", 61056), System.StringComparison.OrdinalIgnoreCase ) ? 1 : 0 ) != inventory.Platform.Type )
            {
                return null;
            }

            return inventory.Platform.Version;
        }

        public class Data
        {
            public string type;
            public string platformType;

            public Data()
            {
            }
        }
    }
}
