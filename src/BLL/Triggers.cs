using Galdezo.Agent.Shared;
using Galdezo.Deploy;

namespace Galdezo.Agent.BLL
{
    /// <summary>The events that trigger the agent, which the zone is told of.</summary>
    public static class Triggers
    {
        /// <summary>Tells the token's zone of the event in a refresh, which the zone answers.</summary>
        internal static void Trigger(EnvironmentContextToken token, TriggerEvent trigger, bool wait, bool force)
        {
            token.Zone.Refresh(token, ZoneRefreshType.Notification, trigger, wait, force);
        }
    }
}
