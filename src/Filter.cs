/*
 * Builds agent-side filters from the server's filter definitions and evaluates them against a zone
 * context. Filters.Match calls FilterSet.Match for each set, and FilterSet.Match calls
 * Filter.Match for each filter. Filter.Match looks up the registered FilterHandler and either runs
 * it itself or hands the filter to the user's identity. Sets and the filters inside them are
 * combined with opposite operators.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Common;
using FilterT = Galdezo.Deploy.Filter;
using Galdezo.Agent.BLL;
using Galdezo.Deploy;
using Galdezo.JSON;
using Galdezo.Logger;

namespace Galdezo.Agent
{
	using Common = Galdezo.API.Server.V2.Common;

	[JsonObject(MemberSerialization = MemberSerialization.Fields)]
	internal class Filter : FilterT
	{
		/// <summary>
		/// Runs before the first Filter is created or used, so this assembly's handlers are
		/// registered before FilterHandlers.Get needs them.
		/// </summary>
		static Filter()
		{
			FilterHandlers.Register(typeof(Filter).Assembly);
		}

		internal Filter() { }

		internal Filter(Common.Filter filter)
		{
			type = filter.type;
			@operator = filter.@operator;
			data = filter.data;
			value = filter.value;

			// Only file attributes with both a link and an entity become Content entries, with the
			// link as content id. The file name comes from the attribute's own data when that
			// holds a non-null File value, otherwise from the entity.
			if (filter.attributes != null)
				foreach (EntityAttribute attribute in filter.attributes)
					if (attribute.type == EntityAttributeType.File && attribute.link != null && attribute.entity != null)
					{
						Content file = new Content()
						{
							contentId = (long)attribute.link,
							name = attribute.name
						};

						object obj;
						if (attribute.data != null && attribute.data.TryGetValue("File", out obj) && obj != null)
							file.filename = obj.ToString();
						else if (attribute.entity.TryGetValue("File", out obj) && obj != null)
							file.filename = obj.ToString();

						if (attribute.entity.TryGetValue("FileHash", out obj) && obj != null)
							file.hash = obj.ToString();

						if (attribute.entity.TryGetValue("FileSize", out obj) && obj != null)
							file.size = Convert.ToInt64(obj);

						if (attribute.data != null && attribute.data.TryGetValue("OnDemand", out obj) && obj != null)
							file.onDemand = Convert.ToBoolean(obj);

						content.Add(file);
					}
		}

		internal bool Match(ZoneContext context, VariableSet variables)
		{
			LogManager.Write(LogLevel.Notice, "FS: Matching filter [Type: {0}, Data: {1}, Operator: {2}, Value: {3}]", type, data, @operator, value);

			try
			{
				FilterHandler fh = FilterHandlers.Get(this);
				bool result = false;

				// Data is parsed into the handler's declared type before either path runs; if
				// parsing throws, the catch below turns it into a non-match.
				object d = Package.ParseData(fh.DataType, data);

				// With a user present, package-context handlers are handed to the identity;
				// otherwise the handler's own Match decides.
				if (fh.Context == FilterContext.Package && context.User != null)
				{
					result = context.Identity.ExecuteFilter(context, this, d, variables);
				}
				else
				{
					result = fh.Match(context, this, d, variables);
				}

				LogManager.Write(LogLevel.Notice, "FS: Matched filter [Type: {0}, Data: {1}, Operator: {2}, Value: {3}, Result: {4}]", type, data, @operator, value, result.ToString());

				return result;
			}
			catch (Exception ex)
			{
				LogManager.Write(LogLevel.Error, "FS: Filter failed with exception [Type: {0}, Data: {1}, Operator: {2}, Value: {3}, Result: {4}]", type, data, @operator, value, ex.ToString());
				// A failing filter is logged and counts as not matching instead of propagating out
				// of the set's evaluation.
				return false;
			}
		}
	}

	[JsonObject(MemberSerialization = MemberSerialization.Fields)]
	internal class Filters
	{
		[JsonProperty(Required = true)]
		private List<FilterSet> filterSets;

		[JsonProperty(Ignore = IgnoreCondition.Default)]
		private FilterSetOperator @operator;

		internal bool Empty { get { return this.filterSets.Count == 0; } }

		internal Filters() { }

		internal Filters(Common.Filters filters)
		{
			// A null definition gives an empty list, so Empty is true and Match returns true.
			if (filters == null)
			{
				this.filterSets = new List<FilterSet>();
				return;
			}

			this.@operator = filters.@operator;
			this.filterSets = new List<FilterSet>(filters.filterSets.Count);

			// Since empty sets are dropped, a definition whose sets are all empty matches
			// everything.
			foreach (Common.FilterSet set in filters.filterSets)
				// Ignore empty filter sets
				if (set.filters != null && set.filters.Count > 0)
					this.filterSets.Add(new FilterSet(set));
		}

		internal bool Match(ZoneContext context, VariableSet variables)
		{
			// With Any, each set must match all its filters and one matching set suffices;
			// otherwise each set needs one matching filter and every set must match. For example,
			// Any over sets {f1, f2} and {f3} matches when (f1 and f2) or f3.
			FilterSetOperator o = @operator == FilterSetOperator.Any ? FilterSetOperator.All : FilterSetOperator.Any;
			if (filterSets.Count == 0)
				return true;

			foreach (FilterSet filterSet in filterSets)
			{
				bool partial = filterSet.Match(context, o, variables);
				if (@operator == FilterSetOperator.Any)
				{
					if (partial) return true;
				}
				else
				{
					if (!partial) return false;
				}
			}

			// No short-circuit fired: under Any no set matched, under All every set did.
			return (@operator == FilterSetOperator.All);
		}
	}

	[JsonObject(MemberSerialization = MemberSerialization.Fields)]
	internal class FilterSet
	{
		[JsonProperty(Required = true)]
		private List<Filter> filters;

		internal FilterSet() { }

		internal FilterSet(Common.FilterSet filterSet)
		{
			this.filters = new List<Filter>(filterSet.filters.Count);

			foreach (Common.Filter item in filterSet.filters)
				this.filters.Add(new Filter(item));
		}

		internal bool Match(ZoneContext context, FilterSetOperator filterSetOperator, VariableSet variables)
		{
			// An empty set matches under either operator.
			if (filters.Count == 0)
				return true;

			foreach (Filter filter in filters)
			{
				bool partial = filter.Match(context, variables);
				if (filterSetOperator == FilterSetOperator.Any)
				{
					if (partial) return true;
				}
				else
				{
					if (!partial) return false;
				}
			}

			return (filterSetOperator == FilterSetOperator.All);
		}
	}
}
