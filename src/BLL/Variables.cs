using System;
using System.IO;
using Galdezo.Deploy;

namespace Galdezo.Agent.BLL
{
    /// <summary>The variables a zone context holds of its own.</summary>
    public class Variables
    {
        private readonly ZoneContext context;
        private readonly VariableSet current = new VariableSet();

        internal VariableSet Current { get { return this.current; } }

        /// <summary>Sets the global variables: the device's name and its common folders.</summary>
        internal static void Initialize()
        {
            GlobalVariables.Set.Set("ComputerName", Environment.MachineName);
            GlobalVariables.Set.Set("Temp", Path.GetTempPath());
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.Windows })
                if (Environment.GetFolderPath(folder).Length > 0)
                    GlobalVariables.Set.Set(folder.ToString(), Environment.GetFolderPath(folder));
        }

        internal Variables(ZoneContext context)
        {
            this.context = context;
        }

        /// <summary>Every variable the context sees: the global ones, its user's and its own.</summary>
        internal VariableSet All()
        {
            return this.context.Variables;
        }
    }
}
