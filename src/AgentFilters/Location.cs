/*
 * Supplies the identifiers of location contexts for a zone. With Data.primary set, the default,
 * Execute returns one string: the ID of the zone context's own primary BLL context, else that of
 * the zone's system context, else a fixed string-table value. With primary cleared it returns a
 * list holding the IDs listed by the zone context followed by those from the system context, with
 * duplicates left out.
 */
namespace Galdezo.Agent.AgentFilters
{
    /// <summary>
    /// Global variable that holds the identifiers of the location contexts.
    /// </summary>
    public class Location : Galdezo.Deploy.FilterHandler<Location.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public Location( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, Location.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            // The context is cast with as on each access, so a context that is not a ZoneContext
            // becomes null and the member access throws NullReferenceException.
            if ( data.primary )
            {
                if ( ( context as Galdezo.Agent.ZoneContext ).BLLContext.Primary != null )
                {
                    Galdezo.Agent.BLL.Context
                    primary = ( context as Galdezo.Agent.ZoneContext ).BLLContext.Primary;
                    if ( primary == null )
                    {
                        return null;
                    }
                    return primary.ID.ToString();
                }

                if ( ( context as Galdezo.Agent.ZoneContext ).Zone.SystemContext.BLLContext.Primary == null )
                {
                    // Neither the zone context nor the system context has a primary, so a fixed
                    // string-table value is returned instead of an ID.
                    return StringTable.Get( "", 58787);
                }

                Galdezo.Agent.BLL.Context
                systemPrimary = ( context as Galdezo.Agent.ZoneContext ).Zone.SystemContext.BLLContext.Primary;
                if ( systemPrimary == null )
                {
                    return null;
                }
                return systemPrimary.ID.ToString();
            }

            // The capacity of 4 only presizes the list; it grows as more IDs are added.
            System.Collections.Generic.List<string>
            list = new System.Collections.Generic.List<string>( 4 );

            foreach ( Galdezo.Agent.BLL.Context item in ( context as Galdezo.Agent.ZoneContext ).BLLContext.List( context as Galdezo.Agent.ZoneContext ) )
                list.Add( item.ID.ToString() );

            // System-context IDs are appended after the zone's own and skipped when already
            // present, so zone IDs keep their order first; List.Contains makes this check linear
            // per item.
            foreach ( Galdezo.Agent.BLL.Context
            item in ( context as Galdezo.Agent.ZoneContext ).Zone.SystemContext.BLLContext.List( context as Galdezo.Agent.ZoneContext ) )
            if ( !list.Contains( item.ID.ToString() ) )
            {
                list.Add( item.ID.ToString() );
            }
            return list;
        }

        public class Data
        {
            public bool primary = true;

            public Data()
            {
            }
        }
    }
}
