using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Galdezo.Agent.Shared
{
	public static class CertificateStore
	{
		public enum StoreType
		{
			Machine,
			User
		}

		/// <summary>
		/// Adds a certificate to the trusted roots. On Windows the machine's or the user's store; elsewhere
		/// .NET keeps the machine's roots read-only, so the roots go to the store of the agent's account.
		/// </summary>
		public static void AddTrustedRoot(StoreType type, X509Certificate2 certificate)
		{
			StoreLocation location = type == StoreType.Machine && RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
			using (X509Store store = new X509Store(StoreName.Root, location))
			{
				store.Open(OpenFlags.ReadWrite);
				if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
					store.Add(certificate);
			}
		}
	}
}
