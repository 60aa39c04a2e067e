// Stand-in for the maker's cache library (Galdezo.Cache): the packages of a zone that the agent
// has fetched, served from memory when the zone has no newer one or cannot be reached.
using System;
using System.Collections.Generic;
using Galdezo.Agent;
using Galdezo.API.Server.V2.Agent;

namespace Galdezo.Cache
{
	internal class PackageCache
	{
		private readonly Dictionary<Guid, Package> packages = new Dictionary<Guid, Package>();

		/// <summary>The package in the given version, else in the zone's current one.</summary>
		internal Package Get(ZoneContext context, Guid packageId, Guid? version)
		{
			Package cached;
			lock (this.packages)
				this.packages.TryGetValue(packageId, out cached);
			if (cached != null && version.HasValue && cached.Version == version.Value)
				return cached;

			Galdezo.API.Server.Common.Package fetched;
			try
			{
				fetched = AgentAPI.Package(context, packageId);
			}
			catch (Exception) when (cached != null && !version.HasValue)
			{
				return cached;
			}
			if (cached != null && cached.Version == fetched.versionId)
				return cached;

			Package package = new Package(context.Zone.ID, fetched);
			lock (this.packages)
				this.packages[packageId] = package;
			return package;
		}
	}
}
