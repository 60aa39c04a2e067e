/*
 * Repairs one package stage for a zone context by resolving the package lazily, skipping the work
 * when ace returns true, building execution variables and running acu under a child progress. A
 * DeployException is handled by its ResumeAction. Fail ends quietly. Skip and Abandon end quietly
 * unless ContinueOnSkip is set, and any other action is logged and rethrown. A missing package is
 * logged as an error and returns without throwing.
 */
namespace Galdezo.Agent.TaskHandlers
{
	using Galdezo.Agent.BLL;
	using Galdezo.Deploy;
	using Galdezo.Logger;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	public class PackageRepair : TaskHandler
	{
		private Package cachedPackage;
		private Guid packageId;
		private PackageStage stage;
		private string stageName;
		private bool force;
		private VariableSet variables;
		private ExecuteContext executeContext;
		private bool continueOnSkip;

		/// <summary>
		/// Looked up by PackageId and Stage on first access. A null result is not kept, so each
		/// later access queries again.
		/// </summary>
		internal Package Package => cachedPackage ?? (cachedPackage = Context.WorkspaceManager.Packages.Get(PackageId, Stage));
		internal Guid PackageId                  { get => packageId; private set => packageId = value; }
		internal PackageStage Stage              { get => stage; private set => stage = value; }
		internal string StageName                { get => stageName; set => stageName = value; }
		internal bool Force                      { get => force; set => force = value; }
		internal VariableSet Variables           { get => variables; set => variables = value; }
		internal ExecuteContext ExecuteContext   { get => executeContext; set => executeContext = value; }
		internal bool ContinueOnSkip             { get => continueOnSkip; set => continueOnSkip = value; }

		internal PackageRepair(ZoneContext context, Guid packageId, PackageStage stage, Progress progress = null) : base(context, progress)
		{
			PackageId = packageId;
			Stage = stage;
		}

		internal override void Handle()
		{
			LogManager.Write(LogLevel.Info, "Starting Repairing package {0} stage: {1}", PackageId, Stage);

			var package = Package;
			if (package == null)
			{
				LogManager.Write(LogLevel.Error, "Could not find required package {0} not found", PackageId);
				return;
			}

			LogManager.Write(LogLevel.Info, "Repairing package {0} stage: {1}", PackageId, package.Stage);
			
			if (progress != null)
			{
				progress.Name = "Repairing package: " + package.Name;
			}

			if (package.ace(Context))
			{
				LogManager.Write(LogLevel.Info, "No repair needed for package: {0}, {1}, {2} stage: {3}", package.Name, package.ID, package.Version, StageName);
				return;
			}

			// The caller's variables are the base, and the package id, version and a per-run temp
			// path are set on top of them.
			var set = new VariableSet(Variables);
			set.Set($"$package_id", package.ID.ToString());
			set.Set($"$package_version", package.Version.ToString());
			// Each run gets a new GUID-named folder under $local_path, so separate repairs get
			// distinct temp paths.
			set.Set($"$package_temp", Path.Combine(Context.ConfigurationManager.Get("$local_path"), Guid.NewGuid().ToString()));

			LogManager.Write(LogLevel.Info, "Starting Repairing package: {0}, {1}, {2} stage: {3}", package.Name, package.ID, package.Version, StageName);
			// The variable dump is built only when debug logging is on.
			if (LogManager.HasLogLevel(LogLevel.Debug))
			{
				foreach (var i in set.List())
				{
					LogManager.Write(LogLevel.Debug, "Execute Variable {0} = {1}", i.Key, i.Value);
				}
			}

			try
			{
				package.acu(Context, new Progress(2, progress), set, StageName, ExecuteContext);
			}
			catch (DeployException ex)
			{
				// Fail returns without logging or rethrowing, so the caller sees a normal return.
				if (ex.ResumeAction == ResumeAction.Fail)
				{
					return;
				}
				else if (ex.ResumeAction == ResumeAction.Skip)
				{
					LogManager.Write(LogLevel.Info, "Skipping Repairing package: {0}, {1}, {2} stage: {3}", package.Name, package.ID, package.Version, StageName);
					// With ContinueOnSkip true, the skip falls through to the rethrow below
					// instead of being swallowed.
					if (ContinueOnSkip == false)
					{
						return;
					}
				}
				else if (ex.ResumeAction == ResumeAction.Abandon)
				{
					LogManager.Write(LogLevel.Info, "Abandoning Repairing package: {0}, {1}, {2} stage: {3}", package.Name, package.ID, package.Version, StageName);
					if (ContinueOnSkip == false)
					{
						return;
					}
				}
				else
				{
					// Any other ResumeAction is logged and then rethrown.
					LogManager.Write(LogLevel.Info, "Failed Repairing package: {0}, {1}, {2} stage: {3}", package.Name, package.ID, package.Version, StageName);
				}
				throw;
			}
			
			LogManager.Write(LogLevel.Info, "Completed Repairing package: {0}, {1}, {2} stage: {3}", package.Name, package.ID, package.Version, StageName);
		}
	}
}
