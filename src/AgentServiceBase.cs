using System;
using System.Collections.Generic;

namespace Galdezo.Agent
{
	/// <summary>The agent's service for the users' desktop sessions: the functions each connected session answers.</summary>
	public static class AgentServiceBase
	{
		/// <summary>The functions of a user's desktop session: dialogs, the launcher and file metadata.</summary>
		public interface IMSMethods
		{
			Dictionary<string, object> GetMetadata(string path);
			string SelectFile(string title, string filter, bool followLinks);
			string SelectIcon(string title, string filter, string initial);
			string SelectPath(string title, bool create);
			void ToggleLauncher(bool show, bool startup);
		}

		private static readonly Dictionary<Guid, IMSMethods> sessions = new Dictionary<Guid, IMSMethods>();

		internal static ICollection<Guid> Sessions
		{
			get { lock (sessions) return new List<Guid>(sessions.Keys); }
		}

		/// <summary>A desktop session connects with its functions.</summary>
		public static void Connect(Guid sessionId, IMSMethods methods)
		{
			lock (sessions)
				sessions[sessionId] = methods;
		}

		internal static IMSMethods Get(Guid sessionId)
		{
			lock (sessions)
				return sessions.TryGetValue(sessionId, out IMSMethods methods) ? methods : null;
		}
	}
}
