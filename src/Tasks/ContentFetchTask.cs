/*
 * Downloads one content item into the zone's content store unless it is already cached for the
 * requested type. ACTION fetches open the server stream with Content.Action, and every other type
 * uses Content.Get; both return a stream along with a name and a length. The stream is copied in
 * chunks into a file opened through Contents.Open, advancing progress as it goes. When an expected
 * hash exists and hashing is enabled in configuration, the copy passes through a SHA-256
 * CryptoStream whose digest must match that hash.
 */
using Galdezo.API.Common;
using Galdezo.API.Server;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Galdezo.Agent.Tasks
{
    public class ContentFetchTask : TaskHandler
    {
        private Galdezo.Deploy.Content content;
        private Galdezo.Deploy.ContentType fetchType;
        internal Galdezo.Deploy.ContentType FetchType { get => fetchType; private set => fetchType = value; }

        internal ContentFetchTask(ZoneContext context, Galdezo.Deploy.Content content, Galdezo.Deploy.ContentType fetchType) : base(context, null)
        {
            this.FetchType = fetchType;
            this.content = content;
        }

        private async Task CopyAsync(Stream source, Stream destination)
        {
            // Reads are 81920 bytes at a time, each chunk is written in full before the next read,
            // and progress grows by the count actually read.
            byte[] buffer = new byte[81920];
            int count;
            // A read count of 0 marks the end of the stream. ConfigureAwait(false) stops the
            // continuations from needing the captured context, which Handle's blocking Wait()
            // would otherwise hold.
            while ((count = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(continueOnCapturedContext: false)) != 0)
            {
                await destination.WriteAsync(buffer, 0, count).ConfigureAwait(continueOnCapturedContext: false);
                progress.Increase(count);
            }
            // This is reached only at a normal end of stream; a failed read or write leaves
            // progress incomplete.
            progress.Complete();
        }

        internal override void Handle()
        {
            if (!Context.Zone.Contents.IsCached(content, FetchType))
            {
                string name = null;
                long length = 0L;
                Stream stream = (FetchType != ContentType.ACTION) ? Galdezo.API.Server.Content.Get(Context, content.contentId, ref name, ref length) : Galdezo.API.Server.Content.Action(Context, content.contentId, ref name, ref length);
                using (stream)
                {
                    Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Notice, StringTable.Get("", 62686), content.contentId, content.size, content.hash);
                    // Total prefers the catalog size, then the length reported by the server, then
                    // 1, so it is never zero. For example, size -1 with length 0 gives 1, and size
                    // 0 with length 5000 gives 5000.
                    progress.Total = ((content.size != -1 && content.size != 0L) ? content.size : ((length != 0L) ? length : 1L));
                    using (FileStream fileStream = Context.Zone.Contents.Open(content.contentId, FetchType, true))
                    {
                        if (content.hash != null && Configuration.Content.Hash)
                        {
                            SHA256 sha = SHA256.Create();
                            using (CryptoStream cryptoStream = new CryptoStream(fileStream, sha, CryptoStreamMode.Write))
                            {
                                CopyAsync(stream, cryptoStream).Wait();
                                // FlushFinalBlock completes the hash transform, so sha.Hash is
                                // populated before it is read below.
                                cryptoStream.FlushFinalBlock();
                            }
                            // The string-table value is removed from BitConverter's hex output,
                            // and the result is compared to the expected hash ignoring case.
                            string hash = BitConverter.ToString(sha.Hash).Replace(StringTable.Get("", 60370), "");
                            if (!string.Equals(hash, content.hash, StringComparison.OrdinalIgnoreCase))
                            {
                                // The exception leaves Handle after the bytes have already been
                                // written to the file.
                                throw new InvalidDataException(string.Format(StringTable.Get("", 60181), content.contentId, hash, content.hash));
                            }
                        }
                        else
                        {
                            CopyAsync(stream, fileStream).Wait();
                        }
                    }
                    Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Notice, StringTable.Get("", 63454), content.contentId, content.size, content.hash);
                }
            }
        }
    }
}
