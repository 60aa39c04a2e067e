/*
 * Hooks both platform network-change events to one handler, which refreshes the primary zone only
 * when a zone exists and a network interface is available. Each call to Initialize adds another
 * pair of handlers.
 */
using System.Net.NetworkInformation;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent
{
	/// <summary>Refreshes the primary zone when this device's network changes and is available.</summary>
	internal static class NetworkObserver
	{
		internal static void Initialize()
		{
			NetworkChange.NetworkAddressChanged += (sender, e) => Changed();
			NetworkChange.NetworkAvailabilityChanged += (sender, e) => Changed();
		}

		private static void Changed()
		{
			Zone zone = Zones.Primary;
			if (zone == null || !NetworkInterface.GetIsNetworkAvailable())
				return;
			LogManager.Write(LogLevel.Info, "Network changed, refreshing zone {0}", zone.Uri);
			zone.SystemContext.Refresh(ZoneRefreshType.Insonsequential, EventType.None, false);
		}
	}
}
