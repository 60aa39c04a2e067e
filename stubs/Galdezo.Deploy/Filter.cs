// Stand-in for the maker's deployment library (Galdezo.Deploy): package filters, the handlers
// that give a filter type its value on this device, and their compare by operator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Galdezo.Deploy
{
	public enum FilterOperator
	{
		Equal,
		NotEqual,
		Contains,
		NotContains,
		StartsWith,
		EndsWith,
		Matches,
		Less,
		LessOrEqual,
		Greater,
		GreaterOrEqual,
		Exists,
		NotExists
	}

	/// <summary>How the filter sets of a package combine; the filters of one set combine the other way.</summary>
	public enum FilterSetOperator
	{
		Any,
		All
	}

	/// <summary>Where a filter runs: for the device, or for the user of a package.</summary>
	public enum FilterContext
	{
		System,
		Package
	}

	public class Filter
	{
		public string type;
		public FilterOperator @operator;
		public string data;
		public string value;
		public List<Content> content = new List<Content>();
	}

	public abstract class FilterHandler
	{
		public abstract FilterContext Context { get; }
		public abstract Type DataType { get; }

		public abstract object Execute(DeployContext context, Filter filter, object data, VariableSet variables);

		/// <summary>Compares the handler's value on this device with the filter's value by the filter's operator.</summary>
		public bool Match(DeployContext context, Filter filter, object data, VariableSet variables)
		{
			object result = Execute(context, filter, data ?? Activator.CreateInstance(this.DataType), variables);
			IEnumerable<string> values = result == null ? new string[0]
				: result is string || !(result is IEnumerable) ? new[] { Convert.ToString(result, CultureInfo.InvariantCulture) }
				: ((IEnumerable)result).Cast<object>().Select(v => Convert.ToString(v, CultureInfo.InvariantCulture));
			string expected = variables != null ? variables.Parse(filter.value) : filter.value;

			switch (filter.@operator)
			{
				case FilterOperator.NotEqual: return !values.Any(v => Compare(v, expected) == 0);
				case FilterOperator.NotContains: return !values.Any(v => v.Contains(expected ?? "", StringComparison.OrdinalIgnoreCase));
				case FilterOperator.Exists: return values.Any();
				case FilterOperator.NotExists: return !values.Any();
			}
			return values.Any(v => Match(filter.@operator, v, expected ?? ""));
		}

		private static bool Match(FilterOperator op, string actual, string expected)
		{
			switch (op)
			{
				case FilterOperator.Equal: return Compare(actual, expected) == 0;
				case FilterOperator.Contains: return actual.Contains(expected, StringComparison.OrdinalIgnoreCase);
				case FilterOperator.StartsWith: return actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
				case FilterOperator.EndsWith: return actual.EndsWith(expected, StringComparison.OrdinalIgnoreCase);
				case FilterOperator.Matches: return Regex.IsMatch(actual, expected, RegexOptions.IgnoreCase);
				case FilterOperator.Less: return Compare(actual, expected) < 0;
				case FilterOperator.LessOrEqual: return Compare(actual, expected) <= 0;
				case FilterOperator.Greater: return Compare(actual, expected) > 0;
				case FilterOperator.GreaterOrEqual: return Compare(actual, expected) >= 0;
			}
			throw new NotSupportedException("Filter operator " + op);
		}

		/// <summary>Compares as versions, else as numbers, else as text without case.</summary>
		private static int Compare(string actual, string expected)
		{
			if (Version.TryParse(actual, out Version a) && Version.TryParse(expected, out Version b))
				return a.CompareTo(b);
			if (double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) && double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
				return x.CompareTo(y);
			return string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
		}
	}

	public abstract class FilterHandler<T> : FilterHandler
	{
		public override Type DataType { get { return typeof(T); } }

		public abstract object Execute(DeployContext context, Filter filter, T data, VariableSet variables);

		public override object Execute(DeployContext context, Filter filter, object data, VariableSet variables)
		{
			return Execute(context, filter, (T)data, variables);
		}
	}

	/// <summary>The filter handlers, by the name of their filter type.</summary>
	public static class FilterHandlers
	{
		private static readonly Dictionary<string, FilterHandler> handlers = new Dictionary<string, FilterHandler>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Registers every filter handler of the assembly under its class name.</summary>
		public static void Register(Assembly assembly)
		{
			foreach (Type type in assembly.GetTypes())
				if (typeof(FilterHandler).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
					lock (handlers)
						handlers[type.Name] = (FilterHandler)Activator.CreateInstance(type);
		}

		public static FilterHandler Get(Filter filter)
		{
			lock (handlers)
				if (handlers.TryGetValue(filter.type ?? "", out FilterHandler handler))
					return handler;
			throw new KeyNotFoundException("No filter handler for filter type " + filter.type);
		}
	}
}
