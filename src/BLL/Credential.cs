/*
 * Wraps a credential record received from a server refresh as a REST entity and tracks whether its
 * username, custom username or password have been modified since it was built. It can be built
 * from that refresh record, or from a deployment-side credential, in which case it starts out
 * already marked as changed. When it is turned back into a deployment credential, the stored
 * password is converted with the zone registry's secret key and salt. The username is first
 * expanded with variables that describe the session's signed-in identity.
 */
using Galdezo.Deploy;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using System;
using System.Collections.Generic;
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Agent;
using Identity = Galdezo.Deploy.Identity;

namespace Galdezo.Agent.BLL {
    public class Credential : Entity<Guid> {
        /// <summary>
        /// The refresh record is both the source and the storage for every property, and the
        /// setters write straight into it.
        /// </summary>
        private readonly RefreshCredentialResponse data;
        /// <summary>
        /// Backs the changed flag despite its name; it starts false unless the conversion
        /// constructor sets it.
        /// </summary>
        private bool enabled;

        [RestProperty]
        public override Guid ID => data.credentialId;

		internal Galdezo.API.Server.V2.CredentialType Type => data.type;
        [RestProperty]
        public bool RequireUsername => data.requireUsername;
        [RestProperty]
        public string Name => data.name;

        [RestProperty]
        public string UserName
        {
            get { return data.username;}
            // The flag is raised only when the value really differs, using an ordinal comparison
            // where two nulls count as equal, so assigning the same value again leaves the
            // credential unchanged.
            internal set
            {
                if (!String.Equals(data.username, value))
                    changed = true;
                data.username = value;
            }
        }

        [RestProperty]
        public string CustomUserName
        {
            get { return data.customUsername; }
            set
            {
                if (!String.Equals(data.customUsername, value))
                    changed = true;

                data.customUsername = value;}
        }

        /// <summary>
        /// Unlike the usernames, this is internal and carries no RestProperty attribute; setting it
        /// follows the same change rule.
        /// </summary>
        internal string Password
        {
            get { return data.password;}
            set
            {
                 if (!String.Equals(data.password, value))
                     changed = true;

                data.password = value;
            }
        }

        /// <summary>
        /// Only ever set to true within this class, by the setters and by the conversion
        /// constructor.
        /// </summary>
        internal bool changed
        {
            get { return enabled; }
            set { enabled = value; }
        }

        internal Credential( RefreshCredentialResponse data ) {
            this.data = data;
        }

        /// <summary>
        /// The given password overrides the credential's own only when it is non-null. The identity
        /// becomes the username template, the name stays null and the type is fixed to Custom.
        /// Because the data did not come from a server refresh, the credential is marked changed at
        /// once.
        /// </summary>
        internal Credential( Deploy.Credential cred, string password = null ) : this(new Galdezo.API.Server.V2.Agent.RefreshCredentialResponse
        {
            credentialId = cred.ID,
            name = null,
            password = password ?? cred.Password,
            customUsername = cred.CustomUserName,
            requireUsername = cred.RequireUserName,
            username = cred.Identity,
            type = Galdezo.API.Server.V2.CredentialType.Custom
        }) {
            this.changed = true;
        }

        /// <summary>
        /// Only full metadata requests get the two annotations marking username and password as not
        /// computed; every other level gets an empty list.
        /// </summary>
        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata == ODataMetadataLevel.Full)
            {
                return new[]
                {
                    new RestBooleanAnnotation("Galdezo.Computed.Username", false),
                    new RestBooleanAnnotation("Galdezo.Computed.Password", false)
                };
            }

            return new IRestAnnotation[0];
        }


        /// <summary>
        /// The username is evaluated against the current session before conversion, and the plain
        /// password becomes a secret string, so the context must carry a registry with a key and
        /// salt.
        /// </summary>
        internal Galdezo.Deploy.Credential ToDeployCredential(ZoneContext context)
        {
            return new Galdezo.Deploy.Credential( ID, GetUserName(context), Secrets.ToSecretString(context.registry.secretKey, context.registry.secretSalt, data.password), Name ) {
                CustomUserName = data.customUsername,
                RequireUserName = data.requireUsername
            };
        }

        /// <summary>
        /// Returns the evaluated username. Values in the username are evalauted by using the normal variable set handling.
        /// </summary>
        internal string GetUserName( ZoneContext context ){
            // Expansion needs both a session identity and a non-blank template; a context with no
            // session or no identity gets the raw template back unchanged.
            var user = context.Session?.Identity;
            if (user != null && !string.IsNullOrWhiteSpace(UserName)) {
                VariableSet vars = new VariableSet();
                vars.Set("User.Name", user.Name);
                vars.Set("User.Source", user.Source);
                vars.Set("User.Id", user.ID);
                vars.Set("User.DisplayName", user.DisplayName);
                vars.Set("User.Mail", user.Mail);
                // This value comes from the credential itself rather than the user, so a template
                // can embed the custom user name alongside the identity fields.
                vars.Set( "User.CustomName", data.customUsername);
                return vars.Parse(UserName);
            }
            return UserName;
        }
    }
}
