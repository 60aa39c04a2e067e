namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// Provides information about one module.
    /// </summary>
    public class AgentModule : Galdezo.Agent.BLL.Entity<string>
    {
        private readonly string
        id;

        private readonly string
        version;

        /// <summary>
        /// Gets the property that uniquely identifies the entity within a collection.
        /// </summary>
        /// <value>
        /// The unique identifier for the entity.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public override string
        ID
        {
            get { return id; }
        }

        /// <summary>
        /// Gets the version of the agent module.
        /// </summary>
        /// <value>
        /// The version of the agent module.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public string
        Version
        {
            get { return version; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AgentModule"/> class.
        /// </summary>
        internal AgentModule( string id, string version )
        {
            this.id = id;
            this.version = version;
        }

        /// <summary>
        /// Gets the metadata for this instance.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>
        /// The metadata.
        /// </returns>
        protected override System.Collections.Generic.IEnumerable<Galdezo.Rest.IRestAnnotation> GetAnnotations(Galdezo.Rest.RestRequestContext request)
        {
            if (request.Metadata == Galdezo.Rest.ODataMetadataLevel.Full)
            {
                return new Galdezo.Rest.IRestAnnotation[] { new Galdezo.Rest.Annotations.RestBooleanAnnotation( StringTable.Get( "", 60857), false ), new Galdezo.Rest.Annotations.RestBooleanAnnotation( StringTable.Get( "", 60813), false ) };
            }

            return new Galdezo.Rest.IRestAnnotation[0];
        }
    }
}
