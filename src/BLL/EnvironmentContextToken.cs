using System;
using System.Collections.Generic;
using System.Net;
using Galdezo.Common;
using Galdezo.Deploy;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// The zone context that a caller of the agent (the service, a web request) runs in: a zone's
    /// system context, or the context of a user's desktop session in the primary zone.
    /// </summary>
    public class EnvironmentContextToken : ZoneContext
    {
        /// <summary>The header by which a web request names its desktop session.</summary>
        internal const string SessionHeader = "Galdezo-Session";

        private static readonly Dictionary<Guid, EnvironmentContextToken> sessions = new Dictionary<Guid, EnvironmentContextToken>();

        private DateTime used = DateTime.UtcNow;

        /// <summary>The scope of the web request the token serves.</summary>
        internal EnvironmentScope Scope { get; set; }

        /// <summary>The system token of the primary zone.</summary>
        internal static EnvironmentContextToken System
        {
            get { return Get(Zones.Primary); }
        }

        internal EnvironmentContextToken(AgentContext agentContext) : base(agentContext)
        {
        }

        private EnvironmentContextToken(AgentContext agentContext, Guid sessionId, UserContext userContext) : base(agentContext, sessionId, userContext)
        {
        }

        /// <summary>The system token of a zone; none without a zone.</summary>
        internal static EnvironmentContextToken Get(Galdezo.Agent.Zone zone)
        {
            return zone?.SystemContext as EnvironmentContextToken;
        }

        /// <summary>The token of a web request: its desktop session's, else the primary zone's system token.</summary>
        internal static EnvironmentContextToken Get(Galdezo.WebServer.HttpRequest request)
        {
            string header = request.Headers[SessionHeader];
            if (header == null)
                return System;

            Identity identity = Guid.TryParse(header, out Guid sessionId) ? CloneService.Get(sessionId) : null;
            if (identity == null || Zones.Primary == null)
                throw new GaldezoException(HttpStatusCode.Unauthorized, "No desktop session " + header);

            lock (sessions)
            {
                if (!sessions.TryGetValue(sessionId, out EnvironmentContextToken token))
                    sessions.Add(sessionId, token = new EnvironmentContextToken(Zones.Primary.SystemContext.AgentContext, sessionId, new UserContext(identity.Name, sessionId)));
                token.used = DateTime.UtcNow;
                return token;
            }
        }

        /// <summary>Drops the session tokens of a zone last used before the time; gives how many.</summary>
        internal static int Clean(AgentContext agent, DateTime before)
        {
            lock (sessions)
            {
                List<Guid> unused = new List<Guid>();
                foreach (KeyValuePair<Guid, EnvironmentContextToken> session in sessions)
                    if (session.Value.AgentContext == agent && session.Value.used < before)
                        unused.Add(session.Key);
                unused.ForEach(id => sessions.Remove(id));
                return unused.Count;
            }
        }
    }
}
