/*
 * Keeps a cached copy of the workspace UI executable under the cache path. It passes the cached
 * file's last write time to Content.GetUI and rewrites the file only when a non-null stream comes
 * back.
 */
namespace Galdezo.Agent.TaskHandlers
{
	using System;
	using System.IO;
	using System.Threading.Tasks;
    using Galdezo.Agent.Config;
    using Galdezo.API.Server.V2;
    using Galdezo.Logger;

    public class UIFetch : TaskHandler
	{
		internal UIFetch(ZoneContext context) : base(context, null)
		{ }

		private async Task CopyAsync(Stream source, Stream destination)
		{ 
			// Copies in 81920-byte chunks, adding each written chunk to progress, and completes
			// progress once the source is exhausted.
			byte[] buffer = new byte[81920]; 
			int read; 
			while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) != 0) 
			{ 
				await destination.WriteAsync(buffer, 0, read).ConfigureAwait(false);
				progress.Increase(read); 
			} 
			
			progress.Complete(); 
		}

		internal override void Handle()
		{
			string path = Path.Combine(Configuration.CachePath, "Data", "UI", "Galdezo_Workspace.exe");
			if (!Directory.Exists(Path.GetDirectoryName(path)))
				Directory.CreateDirectory(Path.GetDirectoryName(path));

			var date = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : (DateTime?)null;
			var response = Content.GetUI(Context, date);
			
			if (response.OutputStream == Stream.Null)
			{
				LogManager.Write(LogLevel.Info, "Galdezo UI client: IS Fresh!");
				
				return;
			}
			
			LogManager.Write(LogLevel.Debug, "Galdezo UI client: Creating cache of UI client, size: [{0}]", response.Length);
			// A Length of -1 gives a total of long.MaxValue.
			progress.Total = response.Length != -1 ? response.Length : long.MaxValue;

			using (var rs = response.OutputStream)
			{
				// FileMode.Create truncates any older copy, and FileShare.None keeps others from
				// opening the file while it is written.
				using (var ws = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					CopyAsync(rs, ws).GetAwaiter().GetResult();
				}
				// Set after the write stream is closed, and it becomes the date sent to GetUI on
				// the next run.
				File.SetLastWriteTimeUtc(path, response.LastModified);
			}
			LogManager.Write(LogLevel.Debug, "Galdezo UI client: Cache created");
			c.cg();
		}
	}
}
