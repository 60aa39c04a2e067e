// Stand-in for the maker's REST library (Galdezo.Rest): the error a REST call answers with.
using System;
using System.Net;

namespace Galdezo.Rest
{
	public class RestException : Exception
	{
		public HttpStatusCode Status { get; }

		public RestException(HttpStatusCode status, string target, string message) : base(message)
		{
			this.Status = status;
		}
	}

	public class RestBadRequestException : RestException
	{
		public RestBadRequestException(string message) : base(HttpStatusCode.BadRequest, null, message)
		{
		}
	}
}
