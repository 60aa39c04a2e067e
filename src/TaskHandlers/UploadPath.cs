namespace Galdezo.Agent.TaskHandlers
{
    public class UploadPath : TaskHandler
    {
        private string sourcePath;

        private System.Guid
        uploadID;

        /// <summary>
        /// Gets the path to upload.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        internal string
        SourcePath
        {
            get { return sourcePath; }
            private set { sourcePath = value; }
        }

        internal System.Guid
        UploadID
        {
            get { return uploadID; }
            private set { uploadID = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UploadPath"/> class.
        /// </summary>
        /// <param name="context">The zone context.</param>
        /// <param name="path">The path to upload.</param>
        internal UploadPath(ZoneContext context, string path) : base( context, null)
        {
            SourcePath = path;
        }

        /// <summary>
        /// Executes the task.
        /// </summary>
        internal override void Handle( )
        {
            // Local
            System.String archive = null;

            try
            {
                // Retrieve the full path
                System.String
                fullPath = Context.Variables.Parse( SourcePath );

                // Archive
                archive = Context.SessionMethods.ArchiveDirectory( fullPath );

                using ( System.IO.FileStream stream = System.IO.File.OpenRead( archive ) )
                {
                    // Upload
                    UploadID = Context.Zone.Upload( Context, StringTable.Get( "", 61202), stream, default( global::System.Nullable<int> ) );
                }
            }
            finally
            {
                // Cleanup if present
                if ( archive != null && System.IO.File.Exists( archive ) )
                {
                    System.IO.File.Delete( archive );
                }
            }
            return;
        }
    }
}
