/*
 * Packs a directory into an archive file, uploads it through the agent cache as a
 * SimpleAssetPackage, and keeps the returned UploadID. The archive is deleted afterwards whether
 * the upload succeeds or throws.
 */
using System;
using Galdezo.API.Server;
using Galdezo.API.Common;
using Galdezo.Deploy;
using Galdezo.Logger;
using System.IO;

namespace Galdezo.Agent.Tasks {
    /// <summary>
    /// Task for uploading a package.
    /// </summary>
    public class UploadPathTask : TaskHandler {

        /// <summary>
        /// Gets the package to upload.
        /// </summary>
        internal String Path { get; private set; }

        /// <summary>
        /// Gets the upload ID.
        /// </summary>
        internal Guid UploadID { get; private set; }

        internal UploadPathTask(Agent Agent, String Path) : base(Agent, null) {
            this.Path = Path;
        }

        internal override void InternalExecute() {
            String Package = null;
            try {
                Package = Agent.File.ArchiveDirectory(Path);
                // The using block closes the stream before the finally block deletes the file, so
                // no open handle remains at deletion.
                using (Stream Stream = System.IO.File.OpenRead(Package)) {
                    this.UploadID = Agent.Cache.UploadData(Agent, "SimpleAssetPackage", Stream, null);
                }
                return;
            } finally {
                // Package stays null if ArchiveDirectory throws, so the check stops Delete from
                // being called without a file.
                if (Package != null && System.IO.File.Exists(Package)) {
                    System.IO.File.Delete(Package);
                }
            }
        }
    }
}
