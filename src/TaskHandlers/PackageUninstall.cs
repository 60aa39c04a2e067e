namespace Galdezo.Agent.TaskHandlers
{
    /// <summary>
    /// Implements the package uninstallation task.
    /// </summary>
    public class PackageUninstall : TaskHandler
    {
        private Galdezo.Agent.BLL.Package package;

        private System.Guid deploymentID;

        private Galdezo.Agent.BLL.PackageStage targetStage;

        private Galdezo.Deploy.VariableSet variables;

        private Galdezo.Deploy.ExecuteContext executeContext;

        private bool force;

        internal Galdezo.Agent.BLL.Package
        Package
        {
            get
            {
                if ( package == null )
                {
                    package = Context.Zone.Packages.Get( DeploymentID, TargetStage );
                }

                return package;
            }
        }

        /// <summary>
        /// Gets the identifier of the deployment to become uninstalled.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        internal System.Guid
        DeploymentID
        {
            get { return deploymentID; }
            private set { deploymentID = value; }
        }

        /// <summary>
        /// Gets the target stage that indicates that the package shall be installed
        /// or be uninstalled.
        /// </summary>
        /// <value>
        /// The target stage.
        /// </value>
        internal Galdezo.Agent.BLL.PackageStage
        TargetStage
        {
            get { return targetStage; }
            private set { targetStage = value; }
        }

        /// <summary>
        /// Gets or sets the variables.
        /// </summary>
        /// <value>
        /// The variables.
        /// </value>
        internal Galdezo.Deploy.VariableSet
        Variables
        {
            get { return variables; }
            set { variables = value; }
        }

        /// <summary>
        /// Gets or sets the execute context.
        /// </summary>
        /// <value>
        /// The execute context.
        /// </value>
        internal Galdezo.Deploy.ExecuteContext
        ExecuteContext
        {
            get { return executeContext; }
            set { executeContext = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to restart even if the package
        /// stage has changed to uninstall.
        /// </summary>
        /// <value>
        /// <c>true</c> if force; otherwise, <c>false</c>.
        /// </value>
        internal bool
        Force
        {
            get { return force; }
            set { force = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageUninstall"/> class.
        /// </summary>
        /// <param name="context">The zone context.</param>
        /// <param name="deploymentID">The deployment identifier.</param>
        /// <param name="targetStage">The target stage.</param>
        /// <param name="progress">The progress.</param>
        internal PackageUninstall(ZoneContext context, System.Guid deploymentID, Galdezo.Agent.BLL.PackageStage targetStage, Galdezo.Deploy.Progress progress = null ) : base( context, progress)
        {
            DeploymentID = deploymentID;
            TargetStage = targetStage;
        }

        /// <summary>
        /// Executes the task.
        /// </summary>
        internal override void Handle( )
        {
            // Log event
            Galdezo.Logger.LogManager.Write( Galdezo.Logger.LogLevel.Information, StringTable.Get( "", 58561), new object[] { DeploymentID, TargetStage } );

            // Resolve package
            Galdezo.Agent.BLL.Package
            current = Package;

            if ( current == null )
            {
                Galdezo.Logger.LogManager.Write( Galdezo.Logger.LogLevel.Error, StringTable.Get( "", 57442), new object[] { DeploymentID } );
                return;
            }

            // Log event
            Galdezo.Logger.LogManager.Write( Galdezo.Logger.LogLevel.Information, StringTable.Get( "", 61611), new object[] { DeploymentID, current.Stage } );

            if ( progress != null )
            {
                progress.Name = StringTable.Get( "", 62626) + current.Name;
            }

            // Create variables
            Galdezo.Deploy.VariableSet
            set = new Galdezo.Deploy.VariableSet( Variables );
            set.Set( StringTable.Get( "", 59996), current.ID.ToString() );
            set.Set( StringTable.Get( "", 60709), current.Version.ToString() );
            set.Set( StringTable.Get( "", 61526), System.IO.Path.Combine( Context.Variables.Get( StringTable.Get( "", 61767) ), System.Guid.NewGuid().ToString() ) );

            Galdezo.Logger.LogManager.Write( Galdezo.Logger.LogLevel.Information, StringTable.Get( "", 58779), new object[] { current.Name, current.ID, current.Version } );

            // Log event
            if ( Galdezo.Logger.LogManager.HasLogLevel( Galdezo.Logger.LogLevel.Debug ) )
            {
                foreach ( System.Collections.Generic.KeyValuePair<string, string>
                variable in set.List() )
                {
                    Galdezo.Logger.LogManager.Write( Galdezo.Logger.LogLevel.Debug, StringTable.Get("", 58885), new object[] { variable.Key, variable.Value } );
                }
            }

            // Uninstall package
            try
            {
                current.Uninstall( Context, progress, set, ExecuteContext );
            }
            catch ( Galdezo.Deploy.DeployException
            ex )
            {
                // Check fail
                if ( ex.ResumeAction == Galdezo.Deploy.ResumeAction.Fail )
                {
                    return;
                }
                // Check resume
                else if ( ex.ResumeAction == Galdezo.Deploy.ResumeAction.Resume )
                {
                    // Log event
                    Galdezo.Logger.LogManager.Write( Galdezo.Logger.LogLevel.Information, StringTable.Get( "", 60739), new object[] { current.Name, current.ID, current.Version } );

                    // Test if forcing the usage of restart
                    if ( !Force ) return;
                }
                // Check reinstall
                else if ( ex.ResumeAction == Galdezo.Deploy.ResumeAction.Retry )
                {
                    // Log event
                    Galdezo.Logger.LogManager.Write( Galdezo.Logger.LogLevel.Information, StringTable.Get( "", 60688), new object[] { current.Name, current.ID, current.Version } );

                    // Test if forcing the usage of restart
                    if ( !Force ) return;
                }
                else
                {
                    // Log event
                    Galdezo.Logger.LogManager.Write( Galdezo.Logger.LogLevel.Information, StringTable.Get( "", 61176), new object[] { current.Name, current.ID, current.Version } );
                }

                // Rethrow
                throw;
            }

            // Log event
            Galdezo.Logger.LogManager.Write( Galdezo.Logger.LogLevel.Information, StringTable.Get( "", 63557), new object[] { current.Name, current.ID, current.Version } );
        }
    }
}
