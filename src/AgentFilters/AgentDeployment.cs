/*
 * Supplies a system-level filter value that reports whether deployment is enabled, read from
 * Configuration.Deployment.Enabled on every Execute call rather than cached.
 */
namespace Galdezo.Agent.AgentFilters
{
    /// <summary>
    /// Global variable that indicates whether deployment is enabled on the agent.
    /// </summary>
    public class AgentDeployment : Galdezo.Deploy.FilterHandler<AgentDeployment.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public AgentDeployment( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, AgentDeployment.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            // The setting is converted with ToString, so callers get its text form, not the raw
            // configuration value.
            return Galdezo.Agent.Config.Configuration.Deployment.@Enabled.@ToString();
        }

        public class Data
        {

            public Data()
            {
            }
        }
    }
}
