using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
    /// <summary>An entity of the agent's REST API, known by its ID.</summary>
    [RestResource]
    public abstract class Entity<T> : IRestEntity
    {
        public abstract T ID { get; }

        protected virtual IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            return new IRestAnnotation[0];
        }

        IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request)
        {
            return GetAnnotations(request);
        }
    }
}
