// Stand-in for the maker's deployment library (Galdezo.Deploy): named variables, layered over
// other sets, that expand %name% references in text (Parse) and put them back (Resolve).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Galdezo.Deploy
{
	public class VariableSet
	{
		private static readonly Regex reference = new Regex("%([^%\\s]+)%", RegexOptions.Compiled);

		private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly VariableSet[] sets;

		/// <summary>The number of distinct variables this set and the sets under it hold.</summary>
		public int Count { get { return List().Count(); } }

		public VariableSet()
		{
			this.sets = new VariableSet[0];
		}

		/// <summary>A set over the given sets; a later set overrides an earlier one.</summary>
		public VariableSet(VariableSet[] sets)
		{
			this.sets = sets.Where(s => s != null).ToArray();
		}

		public VariableSet(VariableSet first, VariableSet second) : this(new VariableSet[] { first, second })
		{
		}

		public void Set(string name, string value)
		{
			lock (this.values)
				this.values[name] = value;
		}

		public string Get(string name)
		{
			lock (this.values)
				if (this.values.TryGetValue(name, out string value))
					return value;
			for (int i = this.sets.Length - 1; i >= 0; --i)
			{
				string value = this.sets[i].Get(name);
				if (value != null)
					return value;
			}
			return null;
		}

		public IEnumerable<KeyValuePair<string, string>> List()
		{
			var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (VariableSet set in this.sets)
				foreach (var item in set.List())
					all[item.Key] = item.Value;
			lock (this.values)
				foreach (var item in this.values)
					all[item.Key] = item.Value;
			return all;
		}

		/// <summary>Expands the %name% references of known variables; others stay as they are.</summary>
		public string Parse(string text)
		{
			if (text == null)
				return null;
			return reference.Replace(text, m => Get(m.Groups[1].Value) ?? m.Value);
		}

		/// <summary>Replaces the values of variables in the text by their %name% references, the longest value first.</summary>
		public string Resolve(string text)
		{
			if (string.IsNullOrEmpty(text))
				return text;
			var items = List().Where(v => !string.IsNullOrEmpty(v.Value)).OrderByDescending(v => v.Value.Length).ToList();
			if (items.Count == 0)
				return text;
			string pattern = string.Join("|", items.Select(v => Regex.Escape(v.Value)));
			return Regex.Replace(text, pattern, m => "%" + items.First(v => string.Equals(v.Value, m.Value, StringComparison.OrdinalIgnoreCase)).Key + "%", RegexOptions.IgnoreCase);
		}
	}

	/// <summary>The variables every context sees.</summary>
	public static class GlobalVariables
	{
		public static readonly VariableSet Set = new VariableSet();
	}
}
