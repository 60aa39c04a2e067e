// Stand-in for the maker's API library (Galdezo.API.Common): the fault the zone's API and the
// agent raise, with its code.
using System;

namespace Galdezo.API.Common
{
	public enum FaultCode
	{
		InternalServerError = 500,
		CLIENT_PACKAGE_DISTRIBUTE = 3001,
		CLIENT_PACKAGE_EXECUTE = 3002,
		CLIENT_PACKAGE_LAUNCH = 3003,
		CLIENT_PACKAGE_UNINSTALL = 3004,
		CLIENT_ABORTED = 3006
	}

	public class FaultException : Exception
	{
		public FaultCode Code { get; }

		public FaultException(FaultCode code, string message) : base(message)
		{
			this.Code = code;
		}
	}
}
