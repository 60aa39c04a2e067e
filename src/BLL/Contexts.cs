using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Agent.BLL
{
    /// <summary>A location context of the zone that this device is in.</summary>
    public class Context
    {
        public Guid ID { get; }
        public string Name { get; }
        internal bool Primary { get; }
        internal string ContentLocation { get; }

        internal Context(Guid id, string name, bool primary, string contentLocation)
        {
            this.ID = id;
            this.Name = name;
            this.Primary = primary;
            this.ContentLocation = contentLocation;
        }
    }

    /// <summary>The location contexts of a zone context, as the zone last told them.</summary>
    public class Contexts
    {
        private List<Context> contexts = new List<Context>();

        internal Context Primary
        {
            get { lock (this) return this.contexts.FirstOrDefault(c => c.Primary); }
        }

        internal IEnumerable<Context> List(ZoneContext context)
        {
            lock (this)
                return this.contexts.ToArray();
        }

        internal void Update(IEnumerable<Context> contexts)
        {
            List<Context> list = contexts.ToList();
            lock (this)
                this.contexts = list;
        }
    }
}
