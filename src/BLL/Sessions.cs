/*
 * Shows the desktop sessions connected to the agent as REST entities. Each List call builds new
 * Session objects from a copy of the connected session IDs, pairing each with the identity the
 * clone service gives for it. Get searches that fresh list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Deploy;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
    /// <summary>A user's desktop session connected to the agent.</summary>
    public class Session : Entity<Guid>
    {
        private readonly Guid id;
        private readonly Identity identity;

        [RestProperty]
        public override Guid ID { get { return this.id; } }

        /// <summary>
        /// A session whose identity the clone service doesn't know shows a null User.
        /// </summary>
        [RestProperty]
        public IdentityRef User { get { return this.identity == null ? null : new IdentityRef(this.identity); } }

        internal Session(Guid id, Identity identity)
        {
            this.id = id;
            this.identity = identity;
        }
    }

    /// <summary>The desktop sessions connected to the agent.</summary>
    public class Sessions : EntityCollection<Guid, Session>
    {
        internal Sessions()
        {
        }

        public override Session Get(ZoneContext context, Guid id)
        {
            return List(context).FirstOrDefault(s => s.ID == id);
        }

        public override IEnumerable<Session> List(ZoneContext context)
        {
            return AgentServiceBase.Sessions.Select(id => new Session(id, CloneService.Get(id))).ToList();
        }
    }
}
