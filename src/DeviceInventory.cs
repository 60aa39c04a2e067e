/*
 * Builds a description of this device into an Inventory and caches it in a static field, so Get
 * reads the system only on its first call or when refresh is true. Read fills in the machine and
 * host names, the OS name, version, architecture and UI language, then the hardware vendor and
 * model. On Windows the vendor and model come from the registry, elsewhere from the DMI files
 * under /sys. A failed DNS lookup or file read falls back to a value instead of stopping the read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using Galdezo.API.Server.V2.Inventory;
using Microsoft.Win32;

namespace Galdezo.Agent
{
	/// <summary>What this device is: its name, network, operating system and hardware, read where the OS exposes them.</summary>
	internal static class DeviceInventory
	{
		private static Inventory inventory;

		internal static Inventory Get(bool refresh)
		{
			if (inventory == null || refresh)
				inventory = Read();
			return inventory;
		}

		private static Inventory Read()
		{
			bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
			Inventory result = new Inventory();
			result.Name = Environment.MachineName;
			// If the DNS lookup fails, the fully qualified name falls back to the plain machine
			// name.
			try { result.Network.FQDN = Dns.GetHostEntry(result.Name).HostName; }
			catch (Exception) { result.Network.FQDN = result.Name; }

			// The platform checks run in order, and an OS that matches none is named by its full
			// description string.
			result.Platform.ID = windows ? "Windows" : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS" : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" : RuntimeInformation.OSDescription;
			result.Platform.Version = Environment.OSVersion.Version.ToString();
			result.Platform.Architecture = RuntimeInformation.OSArchitecture.ToString();
			result.Platform.Language = CultureInfo.InstalledUICulture.Name;

			if (windows)
			{
				string productType = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", null) as string;
				// A product type other than WinNT, the workstation value, marks a server edition
				// as 1, and a missing value gives 0.
				result.Platform.Type = productType != null && !productType.Equals("WinNT", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
				result.Hardware.Manufacturer = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", null) as string;
				result.Hardware.Model = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", null) as string;
			}
			else
			{
				// On macOS these /sys files do not exist, so ReadLine returns null for both.
				result.Hardware.Manufacturer = ReadLine("/sys/class/dmi/id/sys_vendor");
				result.Hardware.Model = ReadLine("/sys/class/dmi/id/product_name");
			}
			return result;
		}

		private static string ReadLine(string path)
		{
			// Any read error gives null, and Trim drops the trailing newline the kernel writes.
			try { return File.ReadAllText(path).Trim(); }
			catch (Exception) { return null; }
		}
	}
}
