/*
 * A read-only REST view of a deployment identity, exposing its ID, names and a type reduced to
 * User or Group.
 */
using Galdezo.Deploy;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL{
    [RestResource]
    public class IdentityRef {
        private readonly Identity data;

        [RestProperty]
        public string ID => data.ID;

        /// <summary>
        /// Any identity type other than User is reported as Group.
        /// </summary>
        [RestProperty]
        public IdentityType Type => data.Type == API.Server.V2.Common.IdentityType.User ? IdentityType.User : IdentityType.Group;

        [RestProperty]
        public string Name => data.Name;

        [RestProperty]
        public string DisplayName => data.DisplayName;

        internal IdentityRef(Identity identity) {
            this.data = identity;
        }
    }
}
