/*
 * Defines the log levels and the listener interface updaters report through. A console listener
 * prints messages that reach its minimum level, and a helper words the warning for an expression
 * that could not be retargeted.
 */
using System;

namespace APIUpdater.Framework.Log
{
	public enum LogLevel
	{
		Detail,
		Info,
		/// <summary>
		/// The aliases share values with the names before them, so the distinct values are 0 to 3
		/// and index LevelNames directly.
		/// </summary>
		Information = Info,
		LOGWARNING,
		Error,
		LOGERROR = Error
	}

	public interface IAPIUpdaterListener
	{
		void Log(LogLevel level, string format, params object[] args);
	}

	/// <summary>
	/// Writes every message at or above its minimum level to the console, one line each, as
	/// "name [Level]: message".
	/// </summary>
	public class ConsoleUpdateListener : IAPIUpdaterListener
	{
		private readonly LogLevel _minimumLevel;
		private readonly string _name;

		public ConsoleUpdateListener(LogLevel minimumLevel, string name)
		{
			_minimumLevel = minimumLevel;
			_name = name;
		}

		public void Log(LogLevel level, string format, params object[] args)
		{
			// Compares by numeric order: with a minimum of LOGWARNING, Detail and Info messages
			// are dropped.
			if (level < _minimumLevel)
				return;
			// Without arguments the format is printed as is, so braces in it are not parsed.
			var message = args == null || args.Length == 0 ? format : string.Format(format, args);
			Console.Out.WriteLine("{0} [{1}]: {2}", _name, LevelNames[(int)level], message);
		}

		private static readonly string[] LevelNames = { "Detail", "Info", "Warning", "Error" };
	}

	public static class LoggingService
	{
		public static void LogInvalidExpressionInMethodRetargeting(IAPIUpdaterListener listener, string expression, string location, string replacement)
		{
			listener?.Log(LogLevel.LOGWARNING, "Expression '{0}' at {1} is not a method invocation and could not be retargeted to '{2}'.", expression, location, replacement);
		}
	}
}
