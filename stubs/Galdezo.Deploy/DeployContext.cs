// Stand-in for the maker's deployment library (Galdezo.Deploy): the context a deployment runs in,
// with the user and the desktop session it runs for.
using System;

namespace Galdezo.Deploy
{
	public class DeployContext
	{
		private readonly UserContext user;
		private readonly SessionContext session;

		public UserContext User { get { return this.user; } }
		public SessionContext Session { get { return this.session; } }

		public DeployContext(object config, UserContext user, SessionContext session)
		{
			this.user = user;
			this.session = session;
		}
	}

	public class UserContext
	{
		public string UserName { get; }
		public Guid SessionID { get; }

		public UserContext(string userName, Guid sessionId)
		{
			this.UserName = userName;
			this.SessionID = sessionId;
		}
	}

	public class SessionContext
	{
		public Guid ID { get; }
		public bool HasRefreshed { get; set; }

		public SessionContext(Guid id)
		{
			this.ID = id;
		}
	}

	/// <summary>Events a refresh notifies its subscribers of.</summary>
	public enum EventType
	{
		None,
		Completed
	}

	/// <summary>Kinds of zone refresh; a refresher of a kind serves requests of the same or an earlier kind.</summary>
	public enum ZoneRefreshType
	{
		Undefined = 0,
		Zero = 1,
		Insonsequential = 2,
		Notification = 3,
		Normal = 4,
		Manual = 5,
		PongAndStatusRefresh = 100,
		PongAndIntroduce = 101
	}

	public enum ResumeAction
	{
		None,
		Quit,
		QuitAgent
	}

	public class DeployException : Exception
	{
		public ResumeAction ResumeAction { get; }

		public DeployException(string message, ResumeAction resumeAction) : base(message)
		{
			this.ResumeAction = resumeAction;
		}
	}
}
