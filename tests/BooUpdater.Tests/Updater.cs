using System;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Util;
using Xunit;

// The updater logs to the console, which the tests capture, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BooUpdater.Tests
{
	/// <summary>
	/// Runs the updater as the example host does, on one script against the engine stand-in.
	/// </summary>
	static class Updater
	{
		static readonly string[] engine = { typeof(UnityEngine.Object).Assembly.Location };

		/// <summary>
		/// "Ns.Type::Name", a method when parameter types are given or isMethod is set.
		/// </summary>
		public static MemberReferenceSpec Member(string member, bool isMethod = false, params string[] parameterTypes)
		{
			var parts = member.Split("::");
			return new MemberReferenceSpec(parts[0].ParseType(), parts[1], null, isMethod || parameterTypes.Length > 0, parameterTypes);
		}

		/// <summary>
		/// The updated script (null when unchanged), what was logged, and whether another pass was asked for.
		/// </summary>
		public static (string Text, string Log, bool MorePasses) Run(IConfigurationProvider configuration, string script)
		{
			var log = new StringWriter();
			var console = Console.Out;
			Console.SetOut(log);
			try
			{
				var updater = new BooUpdater(configuration);
				var changed = updater.Update(new[] { new SourceFile("Test.boo", script) }, new string[0], engine).SingleOrDefault();
				return (changed?.Contents, log.ToString(), updater.RequiresMorePasses);
			}
			finally
			{
				Console.SetOut(console);
			}
		}
	}
}
