using System;

namespace BugsHandler
{
	public enum LogInfoLevel
	{
		TRACE,
		INFO
	}

	/// <summary>
	/// Writes the program's log, one line an entry, to standard error.
	/// </summary>
	public class BugsHandler
	{
		private static BugsHandler instance = new BugsHandler();

		private BugsHandler()
		{
		}

		public static BugsHandler Instance
		{
			get {return instance;}
		}

		public void Log(Exception e, string source)
		{
			Console.Error.WriteLine("ERROR " + source + ": " + e.GetType().Name + ": " + e.Message);
		}

		public void Log(LogInfoLevel level, string message, string source)
		{
			Console.Error.WriteLine(level.ToString() + " " + source + ": " + message);
		}
	}
}
