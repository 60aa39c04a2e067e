namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// Specifies a version.
    /// </summary>
    [Galdezo.Rest.RestResourceAttribute]
    public class AgentVersion
    {
        /// <summary>
        /// Gets the major version.
        /// </summary>
        /// <value>
        /// The major version.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public int
        Major
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets the minor version.
        /// </summary>
        /// <value>
        /// The minor version.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public int Minor
        {
            get;
        }

        /// <summary>
        /// Gets the build.
        /// </summary>
        /// <value>
        /// The build.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public int Build
        {
            get;
        }

        /// <summary>
        /// Gets the revision.
        /// </summary>
        /// <value>
        /// The revision.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public int Revision
        {
            get;
        }

        /// <summary>
        /// Gets the build type.
        /// </summary>
        /// <value>
        /// The build type.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public string BuildType
        {
            get;
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        [Galdezo.Rest.RestPropertyAttribute]
        public string Version
        {
            get;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AgentVersion"/> class.
        /// </summary>
        internal AgentVersion()
        {
            System.Version
            assemblyVersion = typeof( Agent ).Assembly.GetName().Version;

            BuildType = StringTable.Get( "", 58060);
            Major = assemblyVersion.Major;
            Minor = assemblyVersion.Minor;
            Build = assemblyVersion.Build;
            Revision = assemblyVersion.Revision;

            Version = assemblyVersion.ToString() + ( !BuildType.Equals( StringTable.Get( "", 58060) ) ? StringTable.Get( "", 58486) + BuildType + StringTable.Get( "", 58962) : "" );
        }
    }
}
