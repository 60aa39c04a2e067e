// Stand-in for the maker's REST library (Galdezo.Rest): the attributes and interfaces by which
// the agent's classes form its REST API, the request a REST call runs in, and the REST form of
// an agent task.
using System;
using System.Collections.Generic;
using System.Threading;
using Galdezo.Agent;

namespace Galdezo.Rest
{
	/// <summary>A class whose RestProperty members and RestOperation methods the REST API serves.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RestResourceAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class RestPropertyAttribute : Attribute
	{
	}

	public enum RestOperationKind
	{
		/// <summary>Called by GET; answers a value.</summary>
		Function,
		/// <summary>Called by POST with its arguments in a JSON body.</summary>
		Action
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class RestOperationAttribute : Attribute
	{
		public RestOperationKind Type { get; set; }
	}

	public enum ODataMetadataLevel
	{
		None,
		Minimal,
		Full
	}

	public interface IRestAnnotation
	{
		string Name { get; }
		object Value { get; }
	}

	/// <summary>An entity of a collection; its key is its ID property.</summary>
	public interface IRestEntity
	{
		IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request);
	}

	public interface IRestReadOnlyEntityCollection
	{
		IRestEntity Get(RestRequestContext request, string id);
		IEnumerable<IRestEntity> List(RestRequestContext request);
		IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request, Type type);
	}

	public interface IRestEntityCollection : IRestReadOnlyEntityCollection
	{
		void Add(RestRequestContext request, IRestEntity entity);
		void Remove(RestRequestContext request, IRestEntity entity);
	}

	public interface IRestEntityCollection<TID, TEntity> : IRestEntityCollection where TEntity : IRestEntity
	{
	}

	/// <summary>The REST call being served: its session and the metadata it asks for.</summary>
	public class RestRequestContext
	{
		private static readonly AsyncLocal<RestRequestContext> current = new AsyncLocal<RestRequestContext>();

		public static RestRequestContext Current
		{
			get { return current.Value; }
			internal set { current.Value = value; }
		}

		public object Session { get; }
		public ODataMetadataLevel Metadata { get; }

		public RestRequestContext(object session, ODataMetadataLevel metadata = ODataMetadataLevel.Minimal)
		{
			this.Session = session;
			this.Metadata = metadata;
		}
	}

	/// <summary>An agent task, as the REST API shows it.</summary>
	[RestResource]
	public class Task : IRestEntity
	{
		private readonly TaskHandler handler;

		[RestProperty]
		public Guid ID { get { return this.handler.Tag; } }
		[RestProperty]
		public string Name { get { return this.handler.Name; } }
		[RestProperty]
		public string Text { get { return this.handler.Done ? this.handler.TextComplete : this.handler.TextActive; } }
		[RestProperty]
		public int Percentage { get { return this.handler.Percentage; } }
		[RestProperty]
		public bool Done { get { return this.handler.Done; } }
		[RestProperty]
		public string Error { get { return this.handler.Exception?.Message; } }

		internal Task(TaskHandler handler)
		{
			this.handler = handler;
		}

		IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request)
		{
			return new IRestAnnotation[0];
		}
	}
}

namespace Galdezo.Rest.Annotations
{
	public class RestBooleanAnnotation : IRestAnnotation
	{
		public string Name { get; }
		public object Value { get; }

		public RestBooleanAnnotation(string name, bool value)
		{
			this.Name = name;
			this.Value = value;
		}
	}
}
