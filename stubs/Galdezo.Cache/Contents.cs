// Stand-in for the maker's cache library (Galdezo.Cache): the content files of a zone kept on
// this device.
using System.IO;
using Galdezo.Deploy;

namespace Galdezo.Cache
{
	internal class Contents
	{
		private readonly string folder;

		internal Contents(string folder)
		{
			this.folder = folder;
		}

		internal string GetPath(long contentId, ContentType type)
		{
			return Path.Combine(this.folder, type == ContentType.FILE ? "Files" : "Actions", contentId.ToString());
		}

		/// <summary>Whether the content is in the cache whole.</summary>
		internal bool IsCached(Content content, ContentType type)
		{
			FileInfo file = new FileInfo(GetPath(content.contentId, type));
			return file.Exists && (content.size <= 0 || file.Length == content.size);
		}

		/// <summary>Opens the content's file in the cache for writing.</summary>
		internal FileStream Open(long contentId, ContentType type, bool overwrite)
		{
			string path = GetPath(contentId, type);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			return new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None);
		}
	}
}
