using System;

namespace Galdezo.Agent
{
	/// <summary>The agent could not do what its service loop asked of it, such as refreshing the zone.</summary>
	public class AgentException : Exception
	{
		public AgentException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
