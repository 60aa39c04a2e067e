// Stand-in for the zone's API types (Galdezo.API.Server.*): the packages, filters, deployments
// and inventory the zone and the agent exchange, as the zone folder holds them in JSON.
using System;
using System.Collections.Generic;
using Galdezo.Deploy;

namespace Galdezo.API.Common
{
	public enum EventMessageType
	{
		PackageDistributeSuccess,
		PackageDistributeFailed,
		PackageInstallSuccess,
		PackageInstallFailed,
		PackageLaunchSuccess,
		PackageLaunchFailed,
		PackageUninstallSuccess,
		PackageUninstallFailed
	}
}

namespace Galdezo.API.Server.Common
{
	public class Package
	{
		public Guid packageId;
		public string name;
		public Guid versionId;
		public PackageType type;
		public Guid? icon;
		public PackageVariables variables;
		public V2.Common.Filters filters;
		public ActionSet distribute;
		public ActionSet install;
		public ActionSet launch;
		public ActionSet uninstall;
	}

	public class PackageVariables
	{
		public Dictionary<string, string> variables;
	}

	public class ActionSet
	{
		public ActionSetFrequency frequency;
		public List<Action> actions = new List<Action>();
	}

	/// <summary>One step of an action set: a command, and the content files it works on.</summary>
	public class Action
	{
		public Guid actionId;
		public string name;
		public string command;
		public List<Galdezo.Deploy.Content> contents = new List<Galdezo.Deploy.Content>();
	}
}

namespace Galdezo.API.Server.V2.Common
{
	public class Filters
	{
		public FilterSetOperator @operator;
		public List<FilterSet> filterSets = new List<FilterSet>();
	}

	public class FilterSet
	{
		public List<Filter> filters = new List<Filter>();
	}

	public class Filter
	{
		public string type;
		public FilterOperator @operator;
		public string data;
		public string value;
		public List<EntityAttribute> attributes;
	}

	public enum IdentityType
	{
		User,
		Group
	}

	public enum EntityAttributeType
	{
		Text,
		File
	}

	public class EntityAttribute
	{
		public EntityAttributeType type;
		public string name;
		public long? link;
		public Dictionary<string, object> entity;
		public Dictionary<string, object> data;
	}
}

namespace Galdezo.API.Server.V2.Agent
{
	public class RefreshDeploymentResponse
	{
		public Guid packageId;
		public string name;
		public PackageStage stage;
		public string description;
	}
}

namespace Galdezo.API.Server.V2.Inventory
{
	public class Inventory
	{
		public string Name;
		public InventoryNetwork Network = new InventoryNetwork();
		public InventoryPlatform Platform = new InventoryPlatform();
		public InventoryHardware Hardware = new InventoryHardware();
	}

	public class InventoryNetwork
	{
		public string FQDN;
	}

	/// <summary>The operating system; Type is 1 for a server edition, else 0.</summary>
	public class InventoryPlatform
	{
		public string ID;
		public int Type;
		public string Version;
		public string Architecture;
		public string Language;
	}

	public class InventoryHardware
	{
		public string Manufacturer;
		public string Model;
	}
}
