/*
 * Tests of deployment filters evaluated on the running device. Make wraps one server-side filter,
 * and Sets groups several filters into sets under an Any or All operator. Refreshed gives a
 * context whose zone answered with the known Location ID and was refreshed once. The tests then
 * check the device's own properties, how sets combine, the comparison operators, and filter data
 * written either as JSON or as property elements.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Xunit;

namespace Galdezo.Agent.Tests
{
	using Common = Galdezo.API.Server.V2.Common;

	public class FilterTests
	{
		/// <summary>
		/// Passed to the zone as its second answered Guid, so Location filters can be compared
		/// against it.
		/// </summary>
		private static readonly Guid Location = Guid.NewGuid();

		private static Filter Make(string type, FilterOperator op, string value = null, string data = null)
		{
			return new Filter(new Common.Filter() { type = type, @operator = op, value = value, data = data });
		}

		/// <summary>
		/// Each Filter's fields are copied back into a Common.Filter, so every set holds the same
		/// values Make was given.
		/// </summary>
		private static Filters Sets(FilterSetOperator op, params Filter[][] sets)
		{
			Common.Filters filters = new Common.Filters() { @operator = op };
			foreach (Filter[] set in sets)
			{
				Common.FilterSet filterSet = new Common.FilterSet();
				foreach (Filter filter in set)
					filterSet.filters.Add(new Common.Filter() { type = filter.type, @operator = filter.@operator, value = filter.value, data = filter.data });
				filters.filterSets.Add(filterSet);
			}
			return new Filters(filters);
		}

		private static ZoneContext Refreshed(TestZone zone)
		{
			zone.Answer(Guid.NewGuid(), Location);
			ZoneContext context = new AgentContext(zone.Uri, true).Context;
			Assert.Null(context.Refresh(ZoneRefreshType.Manual).Exception);
			return context;
		}

		[Fact]
		public void FilterSetsMatchThisDevice()
		{
			using TestZone zone = new TestZone();
			ZoneContext context = Refreshed(zone);
			// SystemManufacturer and SystemModel are expected to exist only where the Linux DMI
			// file exists, and to be absent elsewhere.
			bool dmi = File.Exists("/sys/class/dmi/id/sys_vendor");
			string platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS" : "Linux";
			Filter[] device = new[]
			{
				Make("Agent", FilterOperator.Equal, "True"),
				Make("AgentDeployment", FilterOperator.Equal, Configuration.Deployment.Enabled.ToString()),
				Make("AgentVersion", FilterOperator.Exists),
				Make("DeviceName", FilterOperator.Equal, Environment.MachineName),
				Make("DeviceFQDN", FilterOperator.StartsWith, Environment.MachineName),
				Make("Location", FilterOperator.Equal, Location.ToString()),
				Make("Platform", FilterOperator.Equal, platform),
				Make("PlatformArch", FilterOperator.Equal, RuntimeInformation.OSArchitecture.ToString()),
				Make("PlatformLanguage", FilterOperator.Equal, CultureInfo.InstalledUICulture.Name),
				Make("PlatformVersion", FilterOperator.Equal, Environment.OSVersion.Version.ToString()),
				Make("SystemManufacturer", dmi ? FilterOperator.Exists : FilterOperator.NotExists),
				Make("SystemModel", dmi ? FilterOperator.Exists : FilterOperator.NotExists),
			};
			foreach (Filter filter in device)
				Assert.True(filter.Match(context, context.Variables), filter.type);
			Assert.True(Sets(FilterSetOperator.All, device).Match(context, context.Variables));
		}

		[Fact]
		public void FilterSetsCombineByAnyOrAll()
		{
			using TestZone zone = new TestZone();
			ZoneContext context = Refreshed(zone);
			// On this device yes always matches and no never does, as the first test shows for the
			// Agent filter.
			Filter yes = Make("Agent", FilterOperator.Equal, "True");
			Filter no = Make("Agent", FilterOperator.Equal, "False");

			// Any of the sets, each with all of its filters; or all of the sets, each with any of its filters.
			Assert.False(Sets(FilterSetOperator.Any, new[] { yes, no }, new[] { no, yes }).Match(context, context.Variables));
			Assert.True(Sets(FilterSetOperator.All, new[] { yes, no }, new[] { no, yes }).Match(context, context.Variables));
			Assert.True(Sets(FilterSetOperator.Any, new[] { no }, new[] { yes }).Match(context, context.Variables));
			Assert.False(Sets(FilterSetOperator.All, new[] { no }, new[] { yes }).Match(context, context.Variables));
			// With no sets at all, All matches.
			Assert.True(Sets(FilterSetOperator.All).Match(context, context.Variables));
		}

		[Fact]
		public void OperatorsCompareVersionsNumbersAndText()
		{
			using TestZone zone = new TestZone();
			ZoneContext context = Refreshed(zone);
			string version = DeviceInventory.Get(false).Platform.Version;

			// As versions 0.10 is above 0.9, though as text it sorts below. The platform version
			// is above 0.9 and not below 0.10.
			Assert.True(Make("PlatformVersion", FilterOperator.Greater, "0.9").Match(context, null));
			Assert.False(Make("PlatformVersion", FilterOperator.Less, "0.10").Match(context, null));
			// LessOrEqual holds at the version itself.
			Assert.True(Make("PlatformVersion", FilterOperator.LessOrEqual, version).Match(context, null));
			Assert.True(Make("DeviceName", FilterOperator.NotEqual, "not-" + Environment.MachineName).Match(context, null));
			// The upper-cased tail of the name still matches, so Contains ignores case. The name
			// needs at least one character for Substring(1).
			Assert.True(Make("DeviceName", FilterOperator.Contains, Environment.MachineName.Substring(1).ToUpperInvariant()).Match(context, null));
			// Matches takes a regular expression, anchored here to the whole name.
			Assert.True(Make("DeviceName", FilterOperator.Matches, "^" + Environment.MachineName + "$").Match(context, null));
			Assert.False(Make("DeviceName", FilterOperator.NotContains, Environment.MachineName).Match(context, null));
			// A filter type without a handler does not match.
			Assert.False(Make("NoSuchFilter", FilterOperator.NotExists).Match(context, null));
		}

		[Fact]
		public void FilterDataIsReadFromJsonOrPropertyText()
		{
			using TestZone zone = new TestZone();
			ZoneContext context = Refreshed(zone);
			string other = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Linux" : "Windows";

			// The same data is given as JSON here and as a property element on the next line, and
			// either form is read.
			Assert.True(Make("Location", FilterOperator.Contains, Location.ToString(), "{ \"primary\": false }").Match(context, null));
			Assert.True(Make("Location", FilterOperator.Equal, Location.ToString(), "<property name=\"primary\">false</property>").Match(context, null));
			// The data names another platform, so this device has no PlatformVersion for it and
			// NotExists matches. With this platform's ID, Exists matches instead.
			Assert.True(Make("PlatformVersion", FilterOperator.NotExists, null, "{ \"type\": \"" + other + "\" }").Match(context, null));
			Assert.True(Make("PlatformVersion", FilterOperator.NotExists, null, "<property name=\"type\">" + other + "</property>").Match(context, null));
			Assert.True(Make("PlatformVersion", FilterOperator.Exists, null, "<property name=\"type\">" + DeviceInventory.Get(false).Platform.ID + "</property>").Match(context, null));
		}
	}
}
