// Stand-in for the maker's JSON database (Galdezo.JSON.DB): a collection of entries kept in one
// JSON file, queried by "[{}].field" paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galdezo.JSON.DB
{
	public class JsonQuery
	{
		private readonly Func<JObject, bool> match;

		private JsonQuery(Func<JObject, bool> match)
		{
			this.match = match;
		}

		internal bool Match(JObject entry)
		{
			return this.match(entry);
		}

		public static JsonQuery And(params JsonQuery[] queries)
		{
			return new JsonQuery(e => queries.All(q => q.Match(e)));
		}

		/// <summary>The field holds one of the values.</summary>
		public static JsonQuery Contains(string path, params object[] values)
		{
			return new JsonQuery(e => values.Any(v => Same(Field(e, path), v)));
		}

		public static JsonQuery Equal(string path, object value)
		{
			return new JsonQuery(e => Same(Field(e, path), value));
		}

		private static JToken Field(JObject entry, string path)
		{
			const string each = "[{}].";
			return entry[path.StartsWith(each, StringComparison.Ordinal) ? path.Substring(each.Length) : path];
		}

		private static bool Same(JToken token, object value)
		{
			bool none = token == null || token.Type == JTokenType.Null;
			if (value == null || none)
				return value == null && none;
			return string.Equals(token.ToString(), JToken.FromObject(value).ToString(), StringComparison.OrdinalIgnoreCase);
		}
	}

	public class JsonCollection<T>
	{
		private static readonly Dictionary<string, JsonCollection<T>> open = new Dictionary<string, JsonCollection<T>>();

		private readonly string path;
		private readonly List<JObject> entries;

		private JsonCollection(string path)
		{
			this.path = path;
			this.entries = File.Exists(path) ? JArray.Parse(File.ReadAllText(path)).Cast<JObject>().ToList() : new List<JObject>();
		}

		/// <summary>The collection kept in the file, opened once for the process.</summary>
		public static JsonCollection<T> Open(string path)
		{
			lock (open)
			{
				if (!open.TryGetValue(path, out JsonCollection<T> collection))
					open.Add(path, collection = new JsonCollection<T>(path));
				return collection;
			}
		}

		public List<T> List()
		{
			lock (this.entries)
				return this.entries.Select(e => e.ToObject<T>()).ToList();
		}

		public T FirstOrDefault(JsonQuery query)
		{
			lock (this.entries)
			{
				JObject entry = this.entries.FirstOrDefault(query.Match);
				return entry == null ? default(T) : entry.ToObject<T>();
			}
		}

		/// <summary>Replaces the entries the query matches.</summary>
		public int Update(T item, JsonQuery query)
		{
			lock (this.entries)
			{
				int count = 0;
				for (int i = 0; i < this.entries.Count; ++i)
					if (query.Match(this.entries[i]))
					{
						this.entries[i] = JObject.FromObject(item);
						++count;
					}
				Save();
				return count;
			}
		}

		/// <summary>Replaces the entries the query matches, or adds the item when it matches none.</summary>
		public void Upsert(T item, JsonQuery query)
		{
			lock (this.entries)
				if (Update(item, query) == 0)
				{
					this.entries.Add(JObject.FromObject(item));
					Save();
				}
		}

		public int Remove(JsonQuery query)
		{
			lock (this.entries)
			{
				int count = this.entries.RemoveAll(query.Match);
				Save();
				return count;
			}
		}

		private void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(this.path));
			string temp = this.path + ".tmp";
			File.WriteAllText(temp, new JArray(this.entries).ToString(Formatting.Indented));
			File.Move(temp, this.path, true);
		}
	}
}
