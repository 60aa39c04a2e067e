using System;
using System.Threading;

namespace Galdezo.Agent.BLL
{
    /// <summary>Runs the calls within it in a token: the token is the current one until the scope ends.</summary>
    public sealed class EnvironmentScope : IDisposable
    {
        private static readonly AsyncLocal<EnvironmentContextToken> current = new AsyncLocal<EnvironmentContextToken>();
        private readonly EnvironmentContextToken previous;

        internal static EnvironmentContextToken Current { get { return current.Value; } }

        internal EnvironmentScope(EnvironmentContextToken token)
        {
            this.previous = current.Value;
            current.Value = token;
        }

        public void Dispose()
        {
            current.Value = this.previous;
        }
    }
}
