// Stand-in for the maker's JSON library (Galdezo.JSON): its attributes and contract, and a
// serializer that hands on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Galdezo.JSON
{
	public enum MemberSerialization
	{
		OptOut,
		OptIn,
		Fields
	}

	public enum IgnoreCondition
	{
		Never,
		IfNull,
		Default
	}

	public enum CallConstructor
	{
		ParameterlessConstructor
	}

	public enum DictionaryFormat
	{
		Object,
		Array
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class JsonObjectAttribute : Attribute
	{
		public MemberSerialization MemberSerialization { get; set; }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class JsonPropertyAttribute : Attribute
	{
		public bool Required { get; set; }
		public IgnoreCondition Ignore { get; set; }
	}

	/// <summary>How a type is read: its public members, through its parameterless constructor.</summary>
	public class JsonObjectContract
	{
		public CallConstructor CallConstructor { get; set; }
		public DictionaryFormat DictionaryFormat { get; set; }
		public MemberSerialization MemberSerialization { get; set; }
	}

	public static class JsonSerializer
	{
		/// <summary>Reads an object of the type from JSON text.</summary>
		public static object FromString(Type type, string json, JsonObjectContract contract)
		{
			return JObject.Parse(json).ToObject(type);
		}

		/// <summary>Reads an object of the type from the members of a dictionary.</summary>
		public static object FromJSON(Type type, Dictionary<string, object> json, JsonObjectContract contract)
		{
			return JObject.FromObject(json).ToObject(type);
		}
	}
}
