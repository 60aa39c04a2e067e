// Stand-in for the maker's deployment library (Galdezo.Deploy): the progress of a task, made of
// steps, each of which may have child progresses of its own.
using System;
using System.Collections.Generic;

namespace Galdezo.Deploy
{
	public class Progress
	{
		private readonly List<Progress> children = new List<Progress>();
		private long total;
		private long current;
		private bool complete;

		public string Name { get; set; }
		public bool Hide { get; set; }

		public long Total
		{
			get { return this.total; }
			set { this.total = Math.Max(1, value); }
		}

		/// <summary>Completed share of the steps, with the running child's share of the current step.</summary>
		public int Percentage { get { return (int)(Fraction() * 100); } }

		public Progress(int total, Progress parent)
		{
			this.Total = total;
			if (parent != null)
				parent.Child(this);
		}

		public void Child(Progress progress)
		{
			lock (this.children)
				this.children.Add(progress);
		}

		public void Increment()
		{
			Increase(1);
		}

		public void Increase(long count)
		{
			lock (this.children)
				this.current = Math.Min(this.total, this.current + count);
		}

		public void Complete()
		{
			lock (this.children)
			{
				this.current = this.total;
				this.complete = true;
			}
		}

		private double Fraction()
		{
			lock (this.children)
			{
				if (this.complete)
					return 1;
				Progress running = Running();
				double step = running != null && this.current < this.total ? running.Fraction() : 0;
				return Math.Min(1, (this.current + step) / this.total);
			}
		}

		private Progress Running()
		{
			lock (this.children)
				return this.children.FindLast(c => !c.complete);
		}

		/// <summary>The name of the innermost visible step that is running.</summary>
		public static string Title(Progress progress)
		{
			string title = progress.Hide ? null : progress.Name;
			for (Progress p = progress.Running(); p != null; p = p.Running())
				if (!p.Hide && p.Name != null)
					title = p.Name;
			return title;
		}

		/// <summary>The name of the last visible step that completed.</summary>
		public static string Action(Progress progress)
		{
			string action = progress.complete && !progress.Hide ? progress.Name : null;
			lock (progress.children)
				foreach (Progress child in progress.children)
					action = Action(child) ?? action;
			return action;
		}

		/// <summary>Whether the progress and every step under it is hidden.</summary>
		public static bool Hidden(Progress progress)
		{
			if (!progress.Hide && progress.Name != null)
				return false;
			lock (progress.children)
				return progress.children.TrueForAll(Hidden);
		}
	}
}
