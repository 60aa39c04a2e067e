// Stand-in for the maker's web server library (Galdezo.WebServer): the handlers of requests under
// a path, and the content handlers that serve a folder or a zip file, each through a security
// callback that may add headers or refuse the request.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Galdezo.WebServer
{
	public abstract class RequestHandler
	{
		/// <summary>The path under which the handler serves, such as "/temp/".</summary>
		public string Path { get; }

		protected RequestHandler(string path)
		{
			this.Path = path;
		}

		public abstract void Handle(HttpContext context);

		/// <summary>The request's path below the handler's path.</summary>
		protected string Relative(HttpContext context)
		{
			string path = context.Request.Path;
			return (path.StartsWith(this.Path, StringComparison.OrdinalIgnoreCase) ? path.Substring(this.Path.Length) : path).TrimStart('/');
		}
	}

	public static class RequestSecurity
	{
		/// <summary>What the content is, for the security callback.</summary>
		public class Context
		{
		}

		/// <summary>An HTML page, with the script sources outside this server that it loads.</summary>
		public class HtmlContext : Context
		{
			private static readonly Regex script = new Regex("<script[^>]+src\\s*=\\s*[\"'](https?://[^/\"']+)", RegexOptions.IgnoreCase);

			public string CspScriptSources { get; }

			internal HtmlContext(string html)
			{
				this.CspScriptSources = string.Join(" ", script.Matches(html).Select(m => m.Groups[1].Value).Distinct());
			}
		}

		/// <summary>Validates a request for content; false refuses it with the status.</summary>
		public delegate bool Callback(HttpContext context, MimeType mimeType, Context contentContext, out HttpStatusCode status);
	}

	/// <summary>Serves content; what Read gives for a path below the handler's path.</summary>
	public abstract class RequestContentHandlerBase : RequestHandler
	{
		private readonly RequestSecurity.Callback security;

		protected RequestContentHandlerBase(string path, RequestSecurity.Callback security) : base(path)
		{
			this.security = security;
		}

		protected abstract byte[] Read(string path);

		public override void Handle(HttpContext context)
		{
			string path = Relative(context);
			if (path.Length == 0 || path.EndsWith("/"))
				path += "index.html";
			byte[] body = Read(path);
			if (body == null)
			{
				context.Response.StatusCode = (int)HttpStatusCode.NotFound;
				return;
			}

			MimeType mimeType = MimeType.FromFile(path);
			RequestSecurity.Context contentContext = mimeType.Type == "text/html" ? new RequestSecurity.HtmlContext(Encoding.UTF8.GetString(body)) : new RequestSecurity.Context();
			HttpStatusCode status = HttpStatusCode.OK;
			if (this.security != null && !this.security(context, mimeType, contentContext, out status))
			{
				context.Response.StatusCode = (int)status;
				return;
			}
			context.Response.StatusCode = (int)status;
			context.Response.Write(mimeType.Type, body);
		}
	}

	public class RequestContentHandler : RequestContentHandlerBase
	{
		private readonly string folder;

		public RequestContentHandler(string path, string folder, RequestSecurity.Callback security) : base(path, security)
		{
			this.folder = System.IO.Path.GetFullPath(folder);
		}

		protected override byte[] Read(string path)
		{
			string file = System.IO.Path.GetFullPath(System.IO.Path.Combine(this.folder, path));
			return file.StartsWith(this.folder, StringComparison.Ordinal) && File.Exists(file) ? File.ReadAllBytes(file) : null;
		}
	}

	public class RequestZipContentHandler : RequestContentHandlerBase
	{
		private readonly string zipFile;
		private ZipArchive archive;

		/// <summary>Whether the zip file could be opened.</summary>
		public bool Available { get { return this.archive != null; } }

		public RequestZipContentHandler(string path, string zipFile, RequestSecurity.Callback security) : base(path, security)
		{
			this.zipFile = zipFile;
			Reload();
		}

		/// <summary>Opens the zip file anew, as it is now.</summary>
		public void Reload()
		{
			lock (this)
			{
				this.archive?.Dispose();
				try { this.archive = new ZipArchive(new MemoryStream(File.ReadAllBytes(this.zipFile))); }
				catch (Exception) { this.archive = null; }
			}
		}

		protected override byte[] Read(string path)
		{
			lock (this)
			{
				ZipArchiveEntry entry = this.archive?.GetEntry(path);
				if (entry == null)
					return null;
				using (Stream stream = entry.Open())
				using (MemoryStream memory = new MemoryStream())
				{
					stream.CopyTo(memory);
					return memory.ToArray();
				}
			}
		}
	}
}
