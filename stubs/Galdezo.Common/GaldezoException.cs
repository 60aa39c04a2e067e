// Stand-in for the maker's common library (Galdezo.Common): an error with the HTTP status it
// answers a request with.
using System;
using System.Net;

namespace Galdezo.Common
{
	public class GaldezoException : Exception
	{
		public HttpStatusCode Status { get; }

		public GaldezoException(HttpStatusCode status, string message) : base(message)
		{
			this.Status = status;
		}
	}
}
