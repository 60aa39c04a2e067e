using Galdezo.Deploy;

namespace Galdezo.Agent.BLL
{
	/// <summary>The variables a zone context holds of its own.</summary>
	public class Variables
	{
		private readonly ZoneContext context;
		private readonly VariableSet current = new VariableSet();

		internal VariableSet Current { get { return this.current; } }

		internal Variables(ZoneContext context)
		{
			this.context = context;
		}

		/// <summary>Every variable the context sees: the global ones, its user's and its own.</summary>
		internal VariableSet All()
		{
			return this.context.Variables;
		}
	}
}
