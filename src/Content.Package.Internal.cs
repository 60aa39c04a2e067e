/*
 * Represents one deployment package: its identity, optional filters and up to four optional action
 * sets (distribute, install, launch, uninstall), built either from a server package description or
 * from its opt-in JSON fields. Launch first calls Install, which first calls Distribute, so each
 * later step repeats the earlier ones before running its own actions. Install, launch and
 * uninstall actions run under a lock keyed by user name or by an empty string, and distribution
 * always uses the empty-string lock. Each step reports success or failure to the zone and rewraps
 * failures as a FaultException, except client aborts. GetState, UpdateState and ResetState read
 * and write Agent.packageStates entries keyed by zone, identity and package to decide whether an
 * action set should run and where it resumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Galdezo.JSON;
using Galdezo.JSON.DB;
using Galdezo.Logger;

using Galdezo.API.Common;
using Galdezo.API.Server;
using Galdezo.Deploy;
using Content = Galdezo.Deploy.Content;

namespace Galdezo.Agent
{
	/// <summary>
	/// Only fields marked JsonProperty are serialized, so the lock table and the static helpers
	/// never enter the stored form.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	internal class Package
	{
		/// <summary>
		/// Used only by ParseData: target types are built with their parameterless constructor and,
		/// being opt-out, have all members filled unless excluded.
		/// </summary>
		private static readonly JsonObjectContract contract = new JsonObjectContract()
		{
			CallConstructor = CallConstructor.ParameterlessConstructor,
			DictionaryFormat = DictionaryFormat.Array,
			MemberSerialization = MemberSerialization.OptOut
		};

		/// <summary>
		/// Matches lines shaped like &lt;property name="Path" ...&gt;C:\x&lt;/property&gt;, with
		/// group 1 giving "Path" and group 2 giving "C:\x". Multiline anchors ^ and $ at each line,
		/// and without Singleline the value cannot span lines, so each property must sit on its own
		/// line.
		/// </summary>
		private static readonly Regex regex = new Regex(
			pattern: "^\\s*<property\\s+name=\"([^\"]*?)\"[^>]*>(.*?)</property>\\s*$",
			options: RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

		/// <summary>
		/// One monitor object per identity, compared case-insensitively so "Alice" and "alice"
		/// share a lock; entries are created on demand by GetLock and kept for the life of the
		/// package.
		/// </summary>
		private readonly Dictionary<string,object> locks =
			new Dictionary<string,object>( StringComparer.OrdinalIgnoreCase );

		/*******************************************************************
		 * PROPERTIES
		 *******************************************************************/


		[JsonProperty( Required = true )]
		private Guid packageId;

		[JsonProperty( Required = true )]
		private Guid zoneId;

		[JsonProperty( Required = true )]
		private string name;

		[JsonProperty( Required = true )]
		private Guid version;
		
		[JsonProperty( Required = true )]
		private PackageType type;

		[JsonProperty( Ignore = IgnoreCondition.IfNull )]
		private Guid? icon;
		

		[JsonProperty( Ignore = IgnoreCondition.IfNull )]
		private Dictionary<string,string> variables;

		/// <summary>
		/// Null when the server sent no filter sets; Filterable and Filter treat null as "no
		/// filtering".
		/// </summary>
		[JsonProperty( Ignore = IgnoreCondition.IfNull )]
		private Filters filters;

		/// <summary>
		/// Each action set is null when the server sent none or an empty action list, so the null
		/// checks below mean "nothing to run".
		/// </summary>
		[JsonProperty( Ignore = IgnoreCondition.IfNull )]
		private ActionSet distribute;

		[JsonProperty( Ignore = IgnoreCondition.IfNull )]
		private ActionSet install;

		[JsonProperty( Ignore = IgnoreCondition.IfNull )]
		private ActionSet launch;

		[JsonProperty( Ignore = IgnoreCondition.IfNull )]
		private ActionSet uninstall;
		

		internal Guid ID
		{
			get { return this.packageId; }
		}
		internal Guid ZoneID
		{
			get { return this.zoneId; }
		}

		internal string Name
		{
			get { return this.name; }
		}

		internal Guid Version
		{
			get { return this.version; }
		}

		internal Guid? Icon
		{
			get { return this.icon; }
		}

		internal PackageType Type
		{
			get { return this.type; }
		}

		internal bool Filterable
		{
			// True only when the constructor or deserialization produced at least one filter set.
			get { return this.filters != null; }
		}

		public bool Installable
		{
			get { return this.install != null; }
		}

		/*******************************************************************
		 * METHODS
		 *******************************************************************/

		private ICollection<Content> Content()
		{
			// Content from every present action set is merged by Guid, so an item referenced by
			// several sets is fetched once; 32 is only the starting capacity.
			var contents = new Dictionary<Guid,Content>(32);
			foreach (var actionSet in new[] { this.distribute, this.install, this.launch, this.uninstall })
				if (actionSet != null)
					actionSet.Content(contents);

			return contents.Values.ToList();
		}

		/*******************************************************************
		 * METHODS
		 *******************************************************************/

		public Package()
		{
		}

		/// <summary>
		/// Empty filter sets and empty action lists are turned into null here, which keeps later
		/// null checks equivalent to "nothing configured".
		/// </summary>
		internal Package(Guid zoneId, API.Server.Common.Package package)
		{
			this.packageId = package.packageId;
			this.zoneId    = zoneId;
			this.name      = package.name;
			this.version   = package.versionId;
			this.type      = package.type;
			this.icon      = package.icon;
			this.variables = package.variables?.variables;
			this.filters   = package.filters != null && package.filters.filterSets.Count != 0 ? new Filters( package.filters )                   : null;
			this.distribute  = package.distribute  != null && package.distribute.actions.Count  != 0 ? new ActionSet( package.distribute, ActionSetType.DISTRIBUTE ) : null;
			this.install   = package.install   != null && package.install.actions.Count   != 0 ? new ActionSet( package.install, ActionSetType.INSTALL )       : null;
			this.launch    = package.launch    != null && package.launch.actions.Count    != 0 ? new ActionSet( package.launch, ActionSetType.LAUNCH )            : null;
			this.uninstall = package.uninstall != null && package.uninstall.actions.Count != 0 ? new ActionSet( package.uninstall, ActionSetType.UNINSTALL )  : null;
		}

		/// <summary>
		/// Returns true when the package should be excluded: filters exist and do not match the
		/// context. A package without filters is never excluded.
		/// </summary>
		internal bool Filter(ZoneContext context)
		{
			if (this.filters == null)
				return false;
			return !this.filters.Match(context, context.Variables);
		}

		/// <summary>
		/// An object target type or empty data yields null. Data starting with '{' is read as JSON;
		/// anything else, including JSON with leading whitespace, goes through the property-line
		/// regex, where a repeated name keeps its last value.
		/// </summary>
		internal static object ParseData(Type type, string data)
		{
			if (type == typeof(object) || String.IsNullOrEmpty(data))
				return null;
			if (data[0] == '{')
				return JsonSerializer.FromString(type, data, contract);

			var dict = new Dictionary<string,object>( StringComparer.OrdinalIgnoreCase );
			foreach (Match m in regex.Matches(data))
				dict[ m.Groups[1].Value ] = m.Groups[2].Value;
			return JsonSerializer.FromJSON(type, dict, contract);
		}

		private object GetLock(string identity)
		{
			// Locking the table makes concurrent callers with the same identity receive the same
			// monitor object.
			lock (this.locks)
			{
				object o;
				if (!this.locks.TryGetValue(identity, out o))
					this.locks.Add(identity, o = new object());
				return o;
			}
		}

		/// <summary>
		/// Returns true when the requested action set should run, setting continueAt when a
		/// previous run stopped partway. NEVER always runs. USER frequency is scoped to the user
		/// name, other frequencies and all distribution to null (machine-wide). The lookup includes
		/// the version, so a newer version finds no entry and runs.
		/// </summary>
		internal bool GetState(ZoneContext context, ActionSetFrequency frequency, ActionSetType type, out Guid? continueAt)
		{
			continueAt = null;
			if (frequency == ActionSetFrequency.NEVER)
				return true;
				
			var scopeUser = frequency == ActionSetFrequency.USER? context.User?.UserName : null;
			if (type == ActionSetType.DISTRIBUTE)
				scopeUser = null;

			Agent.AgentPackageStateEntry entry = Agent.packageStates.FirstOrDefault(
				JsonQuery.And(
					JsonQuery.Contains("[{}].zoneId", context.Zone.ID, null),
					JsonQuery.Equal("[{}].identity", scopeUser),
					JsonQuery.Equal("[{}].packageId", this.packageId),
					JsonQuery.Equal("[{}].version", this.version)
				)
			);
			if (entry == null)
				return true;
			
			// A stored entry of the same type with a continuation point means that step was
			// interrupted, so it resumes there.
			if (entry.type == type && entry.continueAt != null)
			{
				continueAt = entry.continueAt;
				return true;
			}

			// An entry of any other kind means distribution already finished for this version.
			if (type == ActionSetType.DISTRIBUTE)
				return false;

			// Install runs only when the last completed step is distribution. For example, an
			// entry {INSTALL, continueAt null} makes INSTALL return false but LAUNCH return true.
			if (type == ActionSetType.INSTALL)
				return entry.type == ActionSetType.DISTRIBUTE && entry.continueAt == null;

			if( type == ActionSetType.LAUNCH )
				return ( entry.type == ActionSetType.DISTRIBUTE || entry.type == ActionSetType.INSTALL ) && entry.continueAt == null;

			// Uninstall is always allowed once any entry exists.
			if( type == ActionSetType.UNINSTALL )
				return true;

			return false;
		}

		/// <summary>
		/// Installed means GetState would not run the install set again; a NEVER-frequency install
		/// set counts as installed as soon as it exists.
		/// </summary>
		internal bool IsInstalled(ZoneContext context)
		{
			var install = this.install;
			if( install == null )
				return false;

			if( this.install.Frequency != ActionSetFrequency.NEVER )
				return !GetState( context, this.install.Frequency, ActionSetType.INSTALL, out Guid? continueAt );

			return true;
		}

		/// <summary>
		/// For a machine-wide install, rewinds the stored entry to "distribution completed" so the
		/// next GetState for INSTALL returns true. The match omits the version, so an entry of any
		/// version is replaced.
		/// </summary>
		internal void ResetState(ZoneContext context, ActionSetFrequency frequency, ActionSetType type)
		{
			string identity = frequency == ActionSetFrequency.USER && context.User != null ? context.User.UserName : null;
			if (type == ActionSetType.INSTALL && identity == null)
			{
				Agent.packageStates.Update(
					new Agent.AgentPackageStateEntry()
					{
						packageId  = this.packageId,
						version    = this.version,
						zoneId     = context.Zone.ID,
						identity   = identity,
						continueAt = null,
						type       = ActionSetType.DISTRIBUTE
					},
					JsonQuery.And(
						JsonQuery.Contains("[{}].zoneId", context.Zone.ID, null),
						JsonQuery.Equal("[{}].identity", identity),
						JsonQuery.Equal("[{}].packageId", this.packageId)
					)
				);
				return;
			}

			// User-scoped state or distribution state is removed entirely, for every version;
			// other machine-wide types leave the store untouched.
			if (identity != null || type == ActionSetType.DISTRIBUTE)
				Agent.packageStates.Remove(
					JsonQuery.And(
						JsonQuery.Contains("[{}].zoneId", context.Zone.ID, null),
						JsonQuery.Equal("[{}].packageId", this.packageId),
						JsonQuery.Equal("[{}].identity", identity)
					)
				);
		}

		/// <summary>
		/// Records the step just executed. A finished uninstall (no continuation) deletes matching
		/// entries, and an interrupted one records nothing. NEVER-frequency steps are not tracked.
		/// </summary>
		internal void UpdateState(ZoneContext context, ActionSetFrequency frequency, ActionSetType type, Guid? continueAt)
		{
			string identity = frequency == ActionSetFrequency.USER && context.User != null ? context.User.UserName : null;
			if (type == ActionSetType.UNINSTALL)
			{
				if (continueAt == null)
					Agent.packageStates.Remove(
						JsonQuery.And(
							JsonQuery.Contains("[{}].zoneId", context.Zone.ID, null),
							JsonQuery.Equal("[{}].packageId", this.packageId),
							JsonQuery.Contains("[{}].identity", identity, null)
						)
					);
				return;
			}

			if (frequency == ActionSetFrequency.NEVER)
				return;

			if (type == ActionSetType.DISTRIBUTE)
				identity = null;

			// Matching on zone, identity and package without version keeps one entry per scope,
			// overwritten with the current version and step.
			Agent.packageStates.Upsert(
				new Agent.AgentPackageStateEntry()
				{
					packageId = this.packageId,
					version = this.version,
					zoneId = context.Zone.ID,
					identity = identity,
					continueAt = continueAt,
					type = type
				},
				JsonQuery.And(
					JsonQuery.Contains("[{}].zoneId", context.Zone.ID, null),
					JsonQuery.Equal("[{}].identity", identity),
					JsonQuery.Equal("[{}].packageId", this.packageId)
				)
			);
		}

		/// <summary>
		/// Fetches all referenced content and then runs the distribute actions, both under the
		/// empty-string lock shared with machine-wide install and launch.
		/// </summary>
		internal void Distribute(ZoneContext context, Progress progress, VariableSet variables, bool force)
		{
			ICollection<Content> contents = this.Content();
			if (this.distribute == null && contents.Count == 0)
			{
				LogManager.Write(LogLevel.Info, "Skip distribution of package {0} ({1}:{2}) as there appear to be no actions and content that need distributing.", new object[] { this.Name, this.packageId, this.version });
				return;
			}

			LogManager.Write(LogLevel.Info, "Initiating distribution of package {0} ({1}:{2}).", new object[] { this.Name, this.packageId, this.version });
			if (progress != null)
			{
				progress.Name = "Preparing " + this.Name;
				progress.Hide = false;
			}

			lock (this.GetLock(""))
			{
				// Caller-supplied variables are layered over the zone's variables for this run
				// only.
				var vars = variables != null ? new VariableSet(context.Variables, variables) : context.Variables;
				try
				{
					if (contents.Count > 0)
					{
						// With both content and actions, the outer progress is split into two
						// halves. For example, with 3 content items the inner progress counts 3
						// fetches, then the outer half is incremented before the actions run.
						if (this.distribute != null)
							progress = new Progress(2, progress);

						var contentProgress = new Progress(contents.Count, progress);
						foreach (var content in contents)
						{
							new Tasks.ContentFetchTask(context, content, ContentType.FILE).Enqueue(true, true);
							contentProgress.Increment();
						}
						if (this.distribute != null)
							progress.Increment();
					}

					if (this.distribute != null)
						this.distribute.Execute(this, context, progress, vars, force);
				}
				catch (Exception e)
				{
					// Client aborts propagate unchanged; any other error is sent to the zone with
					// its full text and rethrown as a distribution fault that carries only the
					// message.
					var exception = e as FaultException;
					if (exception != null && exception.Code == FaultCode.CLIENT_ABORTED)
						throw;
					context.Zone.Send(EventMessageType.PackageDistributeFailed, e.ToString(), new Guid[] { this.ID });
					throw new FaultException(FaultCode.CLIENT_PACKAGE_DISTRIBUTE, e.Message);
				}
			}
			// Success is reported after the lock is released and only if no exception escaped.
			context.Zone.Send(EventMessageType.PackageDistributeSuccess, null, new Guid[] { this.ID });

			LogManager.Write(LogLevel.Info, "Distribution of package {0} ({1}:{2}) completed.", new object[] { this.Name, this.packageId, this.version });
		}

		internal void Install(ZoneContext context, Progress progress, VariableSet variables, bool force)
		{
			// Distribution runs first on every install; progress must be non-null here because it
			// is dereferenced unconditionally after that call.
			this.Distribute(context, progress, variables, force);
			progress.Increment();

			if (this.install == null)
			{
				LogManager.Write(LogLevel.Info, "Skip installation of package {0} ({1}:{2}) as there appear to be no actions to be performed.", new object[] { this.Name, this.packageId, this.version });
				return;
			}

			LogManager.Write(LogLevel.Info, "Initiating installation of package {0} ({1}:{2}).", new object[] { this.Name, this.packageId, this.version });

			progress.Name = "Installing " + this.Name;
			progress.Hide = false;

			// Machine-wide installs use the empty-string key, the same lock Distribute takes.
			// NEVER frequency skips locking altogether.
			string identity = context.User != null && this.install.Frequency == ActionSetFrequency.USER ? context.User.UserName : "";
			object syncLock = this.install.Frequency == ActionSetFrequency.NEVER ? null : this.GetLock(identity);
			if (syncLock != null)
				Monitor.Enter(syncLock);
			try
			{
				var vars = variables != null ? new VariableSet(context.Variables, variables) : context.Variables;
				try
				{
					this.install.Execute(this, context, progress, vars, force);
				}
				catch (Exception e)
				{
					var exception = e as FaultException;
					if (exception != null && exception.Code == FaultCode.CLIENT_ABORTED)
						throw;
					context.Zone.Send(EventMessageType.PackageInstallFailed, e.ToString(), new Guid[] { this.ID });
					throw new FaultException(FaultCode.CLIENT_PACKAGE_EXECUTE, e.Message);
				}
			}
			finally
			{
				if (syncLock != null)
					Monitor.Exit(syncLock);
			}
			context.Zone.Send(EventMessageType.PackageInstallSuccess, null, new Guid[] { this.ID });

			LogManager.Write(LogLevel.Info, "Installation of package {0} ({1}:{2}) completed.", new object[] { this.Name, this.packageId, this.version });
		}

		internal void Launch(ZoneContext context, Progress progress, VariableSet variables, bool force)
		{
			// Launching repeats Install and therefore Distribute before any launch actions run.
			this.Install(context, progress, variables, force);
			progress.Increment();

			if (this.launch == null)
			{
				LogManager.Write(LogLevel.Info, "Skip launch of package {0} ({1}:{2}) as there appear to be no actions to be performed.", new object[] { this.Name, this.packageId, this.version });
				return;
			}

			LogManager.Write(LogLevel.Info, "Initiating launch of package {0} ({1}:{2}).", new object[] { this.Name, this.packageId, this.version });
			
			progress.Name = "Launching " + this.Name;
			// Unlike the other steps, the progress display is hidden while launch actions run.
			progress.Hide = true;

			string identity = context.User != null && this.launch.Frequency == ActionSetFrequency.USER ? context.User.UserName : "";
			object syncLock = this.launch.Frequency == ActionSetFrequency.NEVER ? null : this.GetLock(identity);
			if (syncLock != null)
				Monitor.Enter(syncLock);
			try
			{
				var vars = variables != null ? new VariableSet(context.Variables, variables) : context.Variables;
				try
				{
					this.launch.Execute(this, context, progress, vars, force);
				}
				catch (Exception e)
				{
					var exception = e as FaultException;
					if (exception != null && exception.Code == FaultCode.CLIENT_ABORTED)
						throw;
					context.Zone.Send(EventMessageType.PackageLaunchFailed, e.ToString(), new Guid[] { this.ID });
					throw new FaultException(FaultCode.CLIENT_PACKAGE_LAUNCH, e.Message);
				}
			}
			finally
			{
				if (syncLock != null)
					Monitor.Exit(syncLock);
			}
			context.Zone.Send(EventMessageType.PackageLaunchSuccess, null, new Guid[] { this.ID });

			LogManager.Write(LogLevel.Info, "Launch of package {0} ({1}:{2}) completed.", new object[] { this.Name, this.packageId, this.version });
		}

		internal void Uninstall(ZoneContext context, Progress progress, VariableSet variables)
		{
			// Uninstalling requires an install set, and unlike the other steps it does not
			// distribute first.
			if (this.install == null)
			{
				LogManager.Write(LogLevel.Info, "Skip uninstallation of package {0} ({1}:{2}) as there appear to be no installation.", new object[] { this.Name, this.packageId, this.version });
				return;
			}

			if (this.uninstall == null)
			{
				LogManager.Write(LogLevel.Info, "Skip uninstallation of package {0} ({1}:{2}) as there appear to be no actions to be performed.", new object[] { this.Name, this.packageId, this.version });
				return;
			}

			LogManager.Write(LogLevel.Info, "Initiating uninstallation of package {0} ({1}:{2}).", new object[] { this.Name, this.packageId, this.version });

			if (progress != null)
			{
				progress.Name = "Uninstalling " + this.Name;
				progress.Hide = false;
			}

			// The lock key follows the install set's frequency, so uninstall contends with the
			// same lock as install, and it locks even for NEVER frequency.
			string identity = context.User != null && this.install.Frequency == ActionSetFrequency.USER ? context.User.UserName : "";
			object syncLock = this.GetLock(identity);
			if (syncLock != null)
				Monitor.Enter(syncLock);
			try
			{
				var vars = variables != null ? new VariableSet(context.Variables, variables) : context.Variables;
				try
				{
					// Uninstall actions always run with force set to false.
					this.uninstall.Execute(this, context, progress, vars, false);
				}
				catch (Exception e)
				{
					var exception = e as FaultException;
					if (exception != null && exception.Code == FaultCode.CLIENT_ABORTED)
						throw;
					context.Zone.Send(EventMessageType.PackageUninstallFailed, e.ToString(), new Guid[] { this.ID });
					throw new FaultException(FaultCode.CLIENT_PACKAGE_UNINSTALL, e.Message);
				}
			}
			finally
			{
				if (syncLock != null)
					Monitor.Exit(syncLock);
			}
			context.Zone.Send(EventMessageType.PackageUninstallSuccess, null, new Guid[] { this.ID });

			LogManager.Write(LogLevel.Info, "Uninstallation of package {0} ({1}:{2}) completed.", new object[] { this.Name, this.packageId, this.version });
		}
	}
}
