// Stand-in for the maker's cache library (Galdezo.Cache): the content files of a zone kept on
// this device, with an index of the items and when each was last used. CleanDatabase drops the
// items unused for a time from the index; CleanCache deletes the files the index does not hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Galdezo.Agent.BLL;
using Galdezo.Deploy;
using Galdezo.JSON.DB;

namespace Galdezo.Cache
{
	internal class Contents
	{
		internal class ContentEntry
		{
			public long contentId;
			public ContentType type;
			public DateTime used;
		}

		private static readonly List<Contents> open = new List<Contents>();
		private readonly string folder;

		private JsonCollection<ContentEntry> Index
		{
			get { return JsonCollection<ContentEntry>.Open(Path.Combine(this.folder, "Contents.json")); }
		}

		internal Contents(string folder)
		{
			this.folder = folder;
			lock (open)
				open.Add(this);
		}

		private static JsonQuery Item(long contentId, ContentType type)
		{
			return JsonQuery.And(JsonQuery.Equal("[{}].contentId", contentId), JsonQuery.Equal("[{}].type", type));
		}

		private void Use(long contentId, ContentType type)
		{
			this.Index.Upsert(new ContentEntry() { contentId = contentId, type = type, used = DateTime.UtcNow }, Item(contentId, type));
		}

		private string FilePath(long contentId, ContentType type)
		{
			return Path.Combine(this.folder, type == ContentType.FILE ? "Files" : "Actions", contentId.ToString());
		}

		/// <summary>The content's file in the cache, which is used from now.</summary>
		internal string GetPath(long contentId, ContentType type)
		{
			string path = FilePath(contentId, type);
			if (File.Exists(path))
				Use(contentId, type);
			return path;
		}

		/// <summary>Whether the content is in the cache whole and, where it has a hash, with that SHA-256 hash.</summary>
		internal bool IsCached(Content content, ContentType type)
		{
			FileInfo file = new FileInfo(GetPath(content.contentId, type));
			if (!file.Exists || (content.size > 0 && file.Length != content.size))
				return false;
			if (string.IsNullOrEmpty(content.hash))
				return true;
			using (FileStream stream = file.OpenRead())
				return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), content.hash, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Opens the content's file in the cache for writing.</summary>
		internal FileStream Open(long contentId, ContentType type, bool overwrite)
		{
			string path = FilePath(contentId, type);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			FileStream stream = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None);
			Use(contentId, type);
			return stream;
		}

		/// <summary>Drops the items unused for the given time from the index; gives how many.</summary>
		internal int CleanDatabase(EnvironmentContextToken token, TimeSpan unused)
		{
			DateTime before = DateTime.UtcNow - unused;
			int count = 0;
			foreach (ContentEntry entry in this.Index.List().Where(e => e.used < before))
				count += this.Index.Remove(Item(entry.contentId, entry.type));
			return count;
		}

		/// <summary>Deletes the files of every zone's cache that its index does not hold; gives how many.</summary>
		internal static int CleanCache(EnvironmentContextToken token)
		{
			int count = 0;
			lock (open)
				foreach (Contents contents in open)
				{
					List<ContentEntry> index = contents.Index.List();
					foreach (ContentType type in new[] { ContentType.FILE, ContentType.ACTION })
					{
						string folder = Path.Combine(contents.folder, type == ContentType.FILE ? "Files" : "Actions");
						if (!Directory.Exists(folder))
							continue;
						foreach (string file in Directory.GetFiles(folder))
							if (!index.Any(e => e.type == type && e.contentId.ToString() == Path.GetFileName(file)))
							{
								File.Delete(file);
								++count;
							}
					}
				}
			return count;
		}
	}
}
