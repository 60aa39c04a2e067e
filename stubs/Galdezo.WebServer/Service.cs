// Stand-in for the maker's web server library (Galdezo.WebServer): a web server on Kestrel that
// hands each request to the registered handler with the longest matching path, else to the
// default handler, with a session and the pre- and post-request callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Galdezo.WebServer
{
	public class ServicePrefix
	{
		public IPAddress Address { get; }
		public int Port { get; }

		public ServicePrefix(IPAddress address, int port)
		{
			this.Address = address;
			this.Port = port;
		}
	}

	public class ServiceSecurePrefix : ServicePrefix
	{
		public X509Certificate2 Certificate { get; }

		public ServiceSecurePrefix(IPAddress address, int port, X509Certificate2 certificate) : base(address, port)
		{
			this.Certificate = certificate;
		}
	}

	/// <summary>Leaves the process's signals (Ctrl+C, SIGTERM) to the program that runs the server.</summary>
	internal sealed class ProgramLifetime : IHostLifetime
	{
		public System.Threading.Tasks.Task WaitForStartAsync(System.Threading.CancellationToken cancellationToken)
		{
			return System.Threading.Tasks.Task.CompletedTask;
		}

		public System.Threading.Tasks.Task StopAsync(System.Threading.CancellationToken cancellationToken)
		{
			return System.Threading.Tasks.Task.CompletedTask;
		}
	}

	public class Service
	{
		private readonly List<ServicePrefix> prefixes = new List<ServicePrefix>();
		private readonly List<RequestHandler> handlers = new List<RequestHandler>();
		private RequestHandler defaultHandler;
		private WebApplication application;

		public void AddPrefix(ServicePrefix prefix)
		{
			this.prefixes.Add(prefix);
		}

		public void RegisterHandler(RequestHandler handler)
		{
			lock (this.handlers)
				this.handlers.Add(handler);
		}

		public void SetDefaultHandler(RequestHandler handler)
		{
			this.defaultHandler = handler;
		}

		public void Start()
		{
			WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
			builder.Logging.ClearProviders();
			builder.Services.AddSingleton<IHostLifetime, ProgramLifetime>();
			builder.WebHost.ConfigureKestrel(kestrel =>
			{
				kestrel.AllowSynchronousIO = true;
				foreach (ServicePrefix prefix in this.prefixes)
					kestrel.Listen(prefix.Address, prefix.Port, listen =>
					{
						if (prefix is ServiceSecurePrefix secure)
							listen.UseHttps(secure.Certificate);
					});
			});
			WebApplication application = builder.Build();
			application.Run(request =>
			{
				Dispatch(new HttpContext(request));
				return System.Threading.Tasks.Task.CompletedTask;
			});
			application.StartAsync().GetAwaiter().GetResult();
			this.application = application;
		}

		public void Stop()
		{
			this.application?.StopAsync().GetAwaiter().GetResult();
			this.application = null;
		}

		private void Dispatch(HttpContext context)
		{
			RequestHandler handler;
			lock (this.handlers)
				handler = this.handlers.Where(h => context.Request.Path.StartsWith(h.Path, StringComparison.OrdinalIgnoreCase)).OrderByDescending(h => h.Path.Length).FirstOrDefault() ?? this.defaultHandler;
			if (handler == null)
			{
				context.Response.StatusCode = (int)HttpStatusCode.NotFound;
				return;
			}

			context.Session = GetSession(context, handler);
			BeginRequest(context);
			try
			{
				handler.Handle(context);
			}
			finally
			{
				EndRequest(context);
			}
		}

		/// <summary>Callback to preprocess a web request.</summary>
		protected virtual void BeginRequest(HttpContext context)
		{
		}

		/// <summary>Callback after a web request was handled.</summary>
		protected virtual void EndRequest(HttpContext context)
		{
		}

		/// <summary>The session a request runs in; none by default.</summary>
		public virtual object GetSession(HttpContext context, RequestHandler handler)
		{
			return null;
		}
	}
}
