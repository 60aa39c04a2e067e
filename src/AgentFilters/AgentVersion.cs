/*
 * Supplies a system-level filter value holding the version of the process entry assembly, in
 * System.Version text form such as 1.2.3.4.
 */
namespace Galdezo.Agent.AgentFilters
{
    /// <summary>
    /// Global variable that holds the version of the agent.
    /// </summary>
    public class AgentVersion : Galdezo.Deploy.FilterHandler<AgentVersion.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public AgentVersion( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, AgentVersion.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            // GetEntryAssembly gives the assembly that started the process, not the one defining
            // this class, and returns null when called from unmanaged code, which would throw
            // here.
            return System.Reflection.Assembly.@GetEntryAssembly().@GetName().@Version.@ToString();
        }

        public class Data
        {

            public Data()
            {
            }
        }
    }
}
