// Stand-in for the maker's logging library (Galdezo.Logger): writes to the console and to log
// files, with rotation by count and size. Only the members the agent calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Galdezo.Logger
{
	public enum LogLevel
	{
		None = 0,
		Fatal = 1,
		Error = 2,
		ERROR = Error,
		Warning = 3,
		WARNING = Warning,
		Info = 4,
		Notice = 5,
		Debug = 6,
		DIAGNOSTICS = Debug
	}

	public static class LogManager
	{
		private sealed class Target
		{
			internal LogLevel Level;
			internal bool Timestamp;
			internal bool LevelName;
			internal string Path;
			internal int RotateCount;
			internal long RotateSize;
			internal FileStream File;
		}

		private static readonly List<Target> targets = new List<Target>();

		/// <summary>Adds the console as a log target.</summary>
		public static void Add(LogLevel level, bool timestamp, bool levelName)
		{
			lock (targets)
				targets.Add(new Target() { Level = level, Timestamp = timestamp, LevelName = levelName });
		}

		/// <summary>Adds a log file, opened for this process alone, rotated by count and size.</summary>
		public static void Add(string path, LogLevel level, bool timestamp, bool levelName, int rotateCount, long rotateSize)
		{
			path = System.IO.Path.GetFullPath(path);
			lock (targets)
			{
				Target target = targets.Find(t => string.Equals(t.Path, path, StringComparison.Ordinal));
				if (target == null)
					targets.Add(target = new Target() { Path = path, File = Open(path) });
				target.Level = level;
				target.Timestamp = timestamp;
				target.LevelName = levelName;
				target.RotateCount = rotateCount;
				target.RotateSize = rotateSize;
			}
		}

		/// <summary>Sets the level of every target.</summary>
		public static void Set(LogLevel level)
		{
			lock (targets)
				foreach (Target target in targets)
					target.Level = level;
		}

		public static void Write(LogLevel level, string format, params object[] args)
		{
			string message = format ?? string.Empty;
			if (args != null && args.Length > 0)
			{
				try { message = string.Format(message, args); }
				catch (FormatException) { }
				if (message == format)
					message += ": " + string.Join(", ", args);
			}

			lock (targets)
				foreach (Target target in targets)
				{
					if (level > target.Level || level == LogLevel.None)
						continue;
					string line = (target.Timestamp ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") : "") + (target.LevelName ? "[" + level + "] " : "") + message;
					if (target.File == null)
						Console.WriteLine(line);
					else
						WriteFile(target, line);
				}
		}

		private static FileStream Open(string path)
		{
			return new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
		}

		private static void WriteFile(Target target, string line)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(line + Environment.NewLine);
			if (target.RotateSize > 0 && target.File.Length > 0 && target.File.Length + bytes.Length > target.RotateSize)
			{
				target.File.Dispose();
				// Keep RotateCount older files: path.1 is the newest, path.N the oldest.
				System.IO.File.Delete(target.Path + "." + target.RotateCount);
				for (int i = target.RotateCount - 1; i >= 1; --i)
					if (System.IO.File.Exists(target.Path + "." + i))
						System.IO.File.Move(target.Path + "." + i, target.Path + "." + (i + 1));
				if (target.RotateCount > 0)
					System.IO.File.Move(target.Path, target.Path + ".1");
				else
					System.IO.File.Delete(target.Path);
				target.File = Open(target.Path);
			}
			target.File.Write(bytes, 0, bytes.Length);
			target.File.Flush();
		}
	}
}
