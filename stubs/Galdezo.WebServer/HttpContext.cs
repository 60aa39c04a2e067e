// Stand-in for the maker's web server library (Galdezo.WebServer): a request and its response,
// over ASP.NET Core's.
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace Galdezo.WebServer
{
	public class HttpContext
	{
		public HttpRequest Request { get; }
		public HttpResponse Response { get; }
		public object Session { get; internal set; }

		internal HttpContext(Microsoft.AspNetCore.Http.HttpContext context)
		{
			this.Request = new HttpRequest(context.Request);
			this.Response = new HttpResponse(context.Response);
		}
	}

	/// <summary>Headers by name; a missing header reads as null.</summary>
	public class HeaderCollection
	{
		private readonly IHeaderDictionary headers;

		internal HeaderCollection(IHeaderDictionary headers)
		{
			this.headers = headers;
		}

		public string this[string name]
		{
			get { return this.headers.TryGetValue(name, out var value) ? value.ToString() : null; }
			set { this.headers[name] = value; }
		}
	}

	public class HttpRequest
	{
		private readonly Microsoft.AspNetCore.Http.HttpRequest request;

		public string Method { get { return this.request.Method; } }
		public string Path { get { return this.request.Path.Value ?? "/"; } }
		public HeaderCollection Headers { get; }
		public bool IsSecureConnection { get { return this.request.IsHttps; } }

		internal HttpRequest(Microsoft.AspNetCore.Http.HttpRequest request)
		{
			this.request = request;
			this.Headers = new HeaderCollection(request.Headers);
		}

		public string Query(string name)
		{
			return this.request.Query.TryGetValue(name, out var value) ? value.ToString() : null;
		}

		public string ReadBody()
		{
			using (StreamReader reader = new StreamReader(this.request.Body, Encoding.UTF8))
				return reader.ReadToEnd();
		}
	}

	public class HttpResponse
	{
		private readonly Microsoft.AspNetCore.Http.HttpResponse response;

		public HeaderCollection Headers { get; }

		public int StatusCode
		{
			get { return this.response.StatusCode; }
			set { this.response.StatusCode = value; }
		}

		internal HttpResponse(Microsoft.AspNetCore.Http.HttpResponse response)
		{
			this.response = response;
			this.Headers = new HeaderCollection(response.Headers);
		}

		public void AddHeader(string name, string value)
		{
			this.response.Headers.Append(name, value);
		}

		public void Write(string contentType, byte[] body)
		{
			this.response.ContentType = contentType;
			this.response.ContentLength = body.Length;
			this.response.Body.Write(body, 0, body.Length);
		}

		public void Write(string contentType, string body)
		{
			Write(contentType, Encoding.UTF8.GetBytes(body));
		}
	}

	/// <summary>The MIME type of a content file, by its extension.</summary>
	public class MimeType
	{
		public string Type { get; }

		public MimeType(string type)
		{
			this.Type = type;
		}

		public static MimeType FromFile(string path)
		{
			switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
			{
				case ".html": case ".htm": return new MimeType("text/html");
				case ".js": return new MimeType("text/javascript");
				case ".css": return new MimeType("text/css");
				case ".json": return new MimeType("application/json");
				case ".txt": return new MimeType("text/plain");
				case ".svg": return new MimeType("image/svg+xml");
				case ".png": return new MimeType("image/png");
				case ".ico": return new MimeType("image/x-icon");
				default: return new MimeType("application/octet-stream");
			}
		}
	}
}
