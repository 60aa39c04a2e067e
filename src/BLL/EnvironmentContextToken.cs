namespace Galdezo.Agent.BLL
{
	/// <summary>The zone context that a caller of the agent (the service, a web request) runs in.</summary>
	public class EnvironmentContextToken : ZoneContext
	{
		internal EnvironmentContextToken(AgentContext agentContext) : base(agentContext)
		{
		}
	}
}
