// Stand-in for the maker's REST library (Galdezo.Rest): the web request handler that serves a
// root resource by its attributes. A path walks the resource's RestProperty members and the
// entities of collections by key; GET answers the value as JSON (collections that a resource
// holds are listed only when that resource itself is asked for); the last segment may name a
// RestOperation, a Function called by GET with its arguments in the query, or an Action called
// by POST with its arguments in a JSON body. Errors answer with their status.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Galdezo.Common;
using Galdezo.WebServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galdezo.Rest
{
	public class RestRequestHandler : RequestHandler
	{
		private readonly object root;

		public RestRequestHandler(string path, object root) : base(path)
		{
			this.root = root;
		}

		public override void Handle(HttpContext context)
		{
			string accept = context.Request.Headers["Accept"] ?? "";
			RestRequestContext request = new RestRequestContext(context.Session, accept.Contains("odata.metadata=full", StringComparison.OrdinalIgnoreCase) ? ODataMetadataLevel.Full : ODataMetadataLevel.Minimal);
			RestRequestContext.Current = request;
			try
			{
				if (context.Session is GaldezoException session)
					throw new RestException(session.Status, null, session.Message);
				object result = Walk(context, request, Relative(context).Split('/', StringSplitOptions.RemoveEmptyEntries));
				context.Response.StatusCode = (int)HttpStatusCode.OK;
				context.Response.Write("application/json", Serialize(result, request, 0).ToString(Formatting.None));
			}
			catch (Exception ex)
			{
				Exception error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
				HttpStatusCode status = error is RestException rest ? rest.Status : error is GaldezoException galdezo ? galdezo.Status : HttpStatusCode.InternalServerError;
				context.Response.StatusCode = (int)status;
				context.Response.Write("application/json", new JObject(new JProperty("error", new JObject(new JProperty("code", (int)status), new JProperty("message", error.Message)))).ToString(Formatting.None));
			}
			finally
			{
				RestRequestContext.Current = null;
			}
		}

		private object Walk(HttpContext context, RestRequestContext request, string[] segments)
		{
			object current = this.root;
			for (int i = 0; i < segments.Length; ++i)
			{
				string segment = Uri.UnescapeDataString(segments[i]);
				if (current is IRestReadOnlyEntityCollection collection)
				{
					current = collection.Get(request, segment) ?? throw NotFound(segment);
					continue;
				}

				PropertyInfo property = current.GetType().GetProperty(segment, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
				if (property != null && property.IsDefined(typeof(RestPropertyAttribute), true))
				{
					current = property.GetValue(current) ?? throw NotFound(segment);
					continue;
				}

				MethodInfo method = current.GetType().GetMethods().FirstOrDefault(m => string.Equals(m.Name, segment, StringComparison.OrdinalIgnoreCase) && m.IsDefined(typeof(RestOperationAttribute), true));
				if (method == null || i != segments.Length - 1)
					throw NotFound(segment);
				RestOperationKind kind = method.GetCustomAttribute<RestOperationAttribute>(true).Type;
				if (!string.Equals(context.Request.Method, kind == RestOperationKind.Action ? "POST" : "GET", StringComparison.OrdinalIgnoreCase))
					throw new RestException(HttpStatusCode.MethodNotAllowed, segment, kind + " " + segment + " is called with " + (kind == RestOperationKind.Action ? "POST" : "GET"));
				return method.Invoke(current, Arguments(context, request, method, kind));
			}

			if (!string.Equals(context.Request.Method, "GET", StringComparison.OrdinalIgnoreCase))
				throw new RestException(HttpStatusCode.MethodNotAllowed, null, "Resources are read with GET");
			return current;
		}

		private static object[] Arguments(HttpContext context, RestRequestContext request, MethodInfo method, RestOperationKind kind)
		{
			string body = kind == RestOperationKind.Action ? context.Request.ReadBody() : null;
			JObject json = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
			return method.GetParameters().Select(p =>
			{
				if (p.ParameterType == typeof(RestRequestContext))
					return request;
				JToken value = json.GetValue(p.Name, StringComparison.OrdinalIgnoreCase);
				string query = context.Request.Query(p.Name);
				if (value == null && query != null)
					value = new JValue(query);
				if (value == null)
					return p.HasDefaultValue ? p.DefaultValue : throw new RestException(HttpStatusCode.BadRequest, p.Name, "Missing argument " + p.Name);
				return value.ToObject(p.ParameterType);
			}).ToArray();
		}

		private static RestException NotFound(string segment)
		{
			return new RestException(HttpStatusCode.NotFound, segment, "No resource " + segment);
		}

		/// <summary>A value as JSON: resources by their RestProperty members, with their annotations when asked for.</summary>
		private static JToken Serialize(object value, RestRequestContext request, int depth)
		{
			if (value == null)
				return JValue.CreateNull();
			if (value is IRestReadOnlyEntityCollection collection)
				return new JArray(collection.List(request).Select(e => Serialize(e, request, depth + 1)));
			Type type = value.GetType();
			if (type.IsDefined(typeof(RestResourceAttribute), true) || value is IRestEntity)
			{
				JObject result = new JObject();
				if (request.Metadata == ODataMetadataLevel.Full && value is IRestEntity entity)
					foreach (IRestAnnotation annotation in entity.GetAnnotations(request))
						result["@" + annotation.Name] = JToken.FromObject(annotation.Value);
				foreach (PropertyInfo property in type.GetProperties().Where(p => p.IsDefined(typeof(RestPropertyAttribute), true)))
				{
					object member = property.GetValue(value);
					if (member is IRestReadOnlyEntityCollection && depth > 0)
						continue;
					result[property.Name] = Serialize(member, request, depth + 1);
				}
				return result;
			}
			if (value is IEnumerable list && !(value is string) && !(value is IDictionary))
				return new JArray(list.Cast<object>().Select(e => Serialize(e, request, depth + 1)));
			return JToken.FromObject(value);
		}
	}
}
