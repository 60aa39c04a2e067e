/*
 * Supplies a system-level filter value that reports the agent is present; Execute ignores its
 * context, filter, data and variables.
 */
namespace Galdezo.Agent.AgentFilters
{
    /// <summary>
    /// Global variable that indicates that the agent is present.
    /// </summary>
    public class Agent : Galdezo.Deploy.FilterHandler<Agent.Data>
    {
        public override Galdezo.Deploy.FilterContext Context { get { return Galdezo.Deploy.FilterContext.System; } }

        public Agent( )
        {
        }

        public override object Execute( Galdezo.Deploy.DeployContext context, Galdezo.Deploy.Filter filter, Agent.Data data,
                                    Galdezo.Deploy.VariableSet variables)
        {
            // bool.ToString yields "True", so the filter always produces text, never a boolean.
            return true.ToString();
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
