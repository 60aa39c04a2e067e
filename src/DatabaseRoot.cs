/*
 * Defines the XML shape of a package database for XmlSerializer, plus a REST-visible entity
 * reference that carries a name. The root holds a list of package entries. Each package is keyed
 * by an ID and a version GUID, written as attributes, and keeps three lists of entity entries
 * under Distributed, Installed and Launched. Each entity entry pairs an entity string with an
 * access time.
 */
using Galdezo.Deploy;
using Galdezo.Logger;
using Galdezo.Rest;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Galdezo.Agent {
	public class NamedEntityRef : EntityRef {
		readonly string name;
		[RestProperty]
		public string Name { get { return this.name; } }
		internal NamedEntityRef(Guid id, EntityType type, string name) : base(id, type) {
			this.name = name;
		}
	}

	[XmlRoot("Database")]
	public class DatabaseRoot {
		[XmlArray("Packages")]
		[XmlArrayItem("Package", typeof(DatabasePackageEntry))]
		public List<DatabasePackageEntry> packages = new List<DatabasePackageEntry>();
	}

	public class DatabaseEntityEntry {
		private string entity;
		private DateTime accessed;

		[XmlElement]
		public String Entity {
			get {
				return this.entity;
			}
			set {
				this.entity = value;
			}
		}
		[XmlElement]
		public DateTime Accessed {
			get {
				return this.accessed;
			}
			set {
				this.accessed = value;
			}
		}

		/// <summary>
		/// XmlSerializer needs this public parameterless constructor to rebuild entries. Entity
		/// stays null and Accessed stays DateTime.MinValue until the XML supplies them.
		/// </summary>
		public DatabaseEntityEntry() {
		}
		public DatabaseEntityEntry(String entity) {
				this.Entity = entity;
			// The timestamp is UTC and is taken when the entry is constructed in code, not when it
			// is serialized.
			Accessed = DateTime.UtcNow;
		}
	}

	public class DatabasePackageEntry {
		private Guid id;
		private Guid version;

		[XmlAttribute]
		public Guid ID {
			get {
				return this.id;
			}
			set {
				this.id = value;
			}
		}
		[XmlAttribute]
		public Guid Version {
			get {
				return this.version;
			}
			set {
				this.version = value;
			}
		}

		[XmlArray("Distributed")]
		[XmlArrayItem("Entity", typeof(DatabaseEntityEntry))]
		public List<DatabaseEntityEntry> distributed = new List<DatabaseEntityEntry>();
		[XmlArray("Installed")]
		[XmlArrayItem("Entity", typeof(DatabaseEntityEntry))]
		public List<DatabaseEntityEntry> installed = new List<DatabaseEntityEntry>();
		[XmlArray("Launched")]
		[XmlArrayItem("Entity", typeof(DatabaseEntityEntry))]
		public List<DatabaseEntityEntry> launched = new List<DatabaseEntityEntry>();

		public DatabasePackageEntry() {
		}
		public DatabasePackageEntry(Guid packageId, Guid version) {
			ID = packageId;
			Version = version;
		}
	}
}
