/*
 * Wraps an agent zone for the REST API. Each property reads the wrapped zone at the moment it is
 * asked, so the view always follows the live zone.
 */
using System;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
    /// <summary>The zone of a context, as the REST API shows it.</summary>
    [RestResource]
    public class Zone
    {
        private readonly Galdezo.Agent.Zone zone;

        [RestProperty]
        public Guid ID { get { return this.zone.ID; } }

        [RestProperty]
        public string Uri { get { return this.zone.Uri.ToString(); } }

        [RestProperty]
        public DateTime ContactedAt { get { return this.zone.ContactedAt; } }

        [RestProperty]
        public Deployments Deployments { get { return this.zone.Deployments; } }

        internal Zone(Galdezo.Agent.Zone zone)
        {
            this.zone = zone;
        }
    }
}
