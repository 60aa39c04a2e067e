/*
 * Supplies a system-level filter value holding the device platform language, read from the
 * Platform section of the inventory returned by DeviceInventory.Get on each call.
 */
namespace Galdezo.Agent.AgentFilters
{
    /// <summary>
    /// Global variable that holds the device platform language.
    /// </summary>
    public class PlatformLanguage : Galdezo.Deploy.FilterHandler<PlatformLanguage.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public PlatformLanguage( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, PlatformLanguage.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            // Data carries no settings, so every call returns the inventory's current language
            // value unchanged.
            return DeviceInventory.Get(false).Platform.Language;
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
