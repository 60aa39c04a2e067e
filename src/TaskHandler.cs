/*
 * Base for agent work items that run Handle on their own task while tracking timing, progress and
 * outcome. The constructor creates the task unstarted, hangs this handler's progress under an
 * optional parent and records the start time. Begin or Enqueue then starts the task, and Wait,
 * WaitAll or Done observe it. Handler stores any exception in Exception instead of letting the
 * task fault, and completes progress only on success.
 */
using System;
using Galdezo.API.Common;
using Galdezo.Deploy;
using Galdezo.Logger;
using Galdezo.Rest;
using RestException = Galdezo.Rest.RestException;
using ThreadingTask = System.Threading.Tasks.Task;

namespace Galdezo.Agent
{
	public abstract class TaskHandler
	{
		private ZoneContext context;

		internal ZoneContext Context { get { return this.context; } private set { this.context = value; } }

		internal string Name { get { return this.name; } }
		internal string NameText { get { return this.progress.Name; } }
		internal string TextActive { get { return Progress.Title(this.progress); } }
		internal string TextComplete { get { return Progress.Action(this.progress); } }
		internal bool Hidden { get { return Progress.Hidden(this.progress); } }

		internal DateTime Start { get { return this.start; } private set { this.start = value; } }
		internal DateTime Finish { get { return this.finish; } private set { this.finish = value; } }

		internal Guid Tag { get { return this.tag; } private set { this.tag = value; } }

		internal Progress Progress { get { return this.progress; } }
		internal int Percentage { get { return this.progress.Percentage; } }

		internal Exception Exception { get { return this.exception; } set { this.exception = value; } }
		internal bool Done { get { return this.task.IsCompleted; } }

		protected readonly Progress progress = new Progress(1, null);

		internal TaskHandler(ZoneContext agentContext, Progress p = null)
		{
			this.Tag = Guid.NewGuid();
			this.Context = agentContext;
			this.Exception = null;

			// LongRunning hints that Handle may block for a long time; the task stays unstarted
			// until Begin, and starting it a second time throws.
			this.task = new ThreadingTask(Run, System.Threading.Tasks.TaskCreationOptions.LongRunning);
			// Start records construction time, which can be earlier than when Begin runs the task.
			this.Start = DateTime.UtcNow;

			// Add progress if specified
			if (p != null)
				p.Child(this.progress);

			this.name = GetType().Name.ToLower();
		}

		internal void Begin()
		{
			this.task.Start();
		}

		internal void Wait()
		{
			this.task.Wait();
		}

		/// <summary>Tracks the task where the agent keeps its tasks and starts it; waits for it, and throws its error, if asked.</summary>
		internal void Enqueue(bool wait, bool rethrow)
		{
			BLL.Tasks.Add(this);
			Begin();
			if (!wait)
				return;
			Wait();
			if (rethrow && this.exception != null)
				throw this.exception;
		}

		/// <summary>
		/// Blocks until every handler's task ends; a task never begun does not end, so each handler
		/// should be started first.
		/// </summary>
		internal static void WaitAll(System.Collections.Generic.ICollection<TaskHandler> list)
		{
			ThreadingTask[] tasks = new ThreadingTask[list.Count];
			int c = 0;
			foreach (TaskHandler handler in list)
				tasks[c++] = handler.task;
			ThreadingTask.WaitAll(tasks);
		}

		private readonly ThreadingTask task;
		private readonly string name;
		private DateTime start;
		private DateTime finish;
		private Guid tag;
		private Exception exception;

		internal abstract void Handle();

		private void Handler()
		{
			bool retry = true;

			try
			{
				Handle();

				this.progress.Complete();
				this.exception = null;
			}
			catch (FaultException fex)
			{
				this.exception = fex;
			}
			catch (DeployException dex)
			{
				this.exception = dex;
				// Quit and QuitAgent suppress the error log below; the exception is still stored.
				if (dex.ResumeAction == ResumeAction.Quit || dex.ResumeAction == ResumeAction.QuitAgent)
					retry = false;
			}
			catch (RestException rex)
			{
				this.exception = rex;
			}
			catch (Exception ex)
			{
				// Other exception types are wrapped as an internal-server-error fault carrying the
				// full exception text.
				this.exception = new FaultException(FaultCode.InternalServerError, ex.ToString());
			}

			if (this.exception != null && retry)
				LogManager.Write(LogLevel.Error, this.exception.ToString());

			// Set after success or failure; ZoneContext.Refresh compares it to decide whether a
			// recent result can be reused.
			this.Finish = DateTime.UtcNow;
		}

		private void Run()
		{
			Handler();
		}
	}
}
