/*
 * A base for read-only REST collections that maps the untyped REST interface onto typed Get and
 * List methods. Both take the ZoneContext from the request session. Add and Remove always throw
 * NotSupportedException.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.BLL
{
    [RestResource]
    public abstract class EntityCollection<TID, TEntity> : IRestEntityCollection<TID, TEntity> where TEntity : IRestEntity
    {
        public abstract TEntity Get(ZoneContext context, TID id);
        void IRestEntityCollection.Add(RestRequestContext request, IRestEntity entity) => throw new NotSupportedException();

        IRestEntity IRestReadOnlyEntityCollection.Get(RestRequestContext request, string id) {
            TID p;
             
            // Guid IDs use Guid.Parse, which throws on a malformed string. String IDs pass through
            // unchanged. Other types use Convert.ChangeType, so for an int ID the string "42"
            // becomes 42. A session that is not a ZoneContext reaches Get as null.
            if (typeof(TID) == typeof(Guid)) p = (TID)((object)Guid.Parse(id));
            else if (typeof(TID) == typeof(string)) p = (TID)((object)id);
            else p = (TID)Convert.ChangeType(id, typeof(TID));

            return Get(request.Session as ZoneContext, p);
        }

        public abstract IEnumerable<TEntity> List(ZoneContext context);

        protected IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request, Type type) {
            yield break;
        }

        IEnumerable<IRestAnnotation> IRestReadOnlyEntityCollection.GetAnnotations(RestRequestContext request, Type type) {
            return GetAnnotations(request, type);
        }
        IEnumerable<IRestEntity> IRestReadOnlyEntityCollection.List(RestRequestContext request) {
            // The cast relies on IEnumerable covariance, which applies when TEntity is a reference
            // type.
            return this.List(request.Session as ZoneContext) as IEnumerable<IRestEntity>;
        }

        void IRestEntityCollection.Remove(RestRequestContext request, IRestEntity entity) => throw new NotSupportedException();
    }
}
