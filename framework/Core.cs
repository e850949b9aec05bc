using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework
{
	public static class Utils
	{
		/// <summary>
		/// Start of the run of removed indexes that ends at the last argument; argumentCount when
		/// the last argument is kept. E.g. 3 arguments, removals {1, 2}: 1; {0, 2}: 2; {0, 1}: 3.
		/// </summary>
		public static int StartIndexForSequentialArgumentsRemoval(int argumentCount, IEnumerable<int> removals)
		{
			var removed = new HashSet<int>(removals ?? Enumerable.Empty<int>());
			var start = argumentCount;
			while (start > 0 && removed.Contains(start - 1))
				start--;
			return start;
		}
	}
}

namespace APIUpdater.Framework.Core
{
	public class SourceFile
	{
		public SourceFile(string fileName, string contents)
		{
			FileName = fileName;
			Contents = contents;
		}

		public string FileName { get; }
		public string Contents { get; set; }
	}

	public class APIUpdaterContext
	{
		public APIUpdaterContext(IConfigurationProvider configuration)
		{
			Configuration = configuration;
		}

		public IConfigurationProvider Configuration { get; }
		public IAPIUpdaterListener Listener { get; set; }
	}

	public abstract class APIUpdaterBase
	{
		/// <summary>
		/// Set by an update whose result may itself need updating; the host then calls Update again
		/// with the returned contents.
		/// </summary>
		public bool RequiresMorePasses { get; protected set; }

		public IEnumerable<SourceFile> Update(SourceFile[] inputs, IEnumerable<string> defines, IEnumerable<string> references)
		{
			RequiresMorePasses = false;
			return RunUpdater(inputs, defines, references);
		}

		protected abstract IEnumerable<SourceFile> RunUpdater(SourceFile[] inputs, IEnumerable<string> defines, IEnumerable<string> references);
	}
}
