/*
 * Extends the framework's update context with a replacement collector built from the tab size, a
 * resolver whose assembly list starts empty, and the compile unit being updated, which is set
 * internally later.
 */
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Configuration;
using Boo.Lang.Compiler.Ast;

namespace BooUpdater
{
	public class BooUpdateContext : APIUpdaterContext
	{
		public BooUpdateContext(IConfigurationProvider configuration, int tabSize) : base(configuration)
		{
			Collector = new ReplacementCollector(tabSize);
			Resolver = new Resolver();
		}

		public ReplacementCollector Collector { get; set; }
		public Resolver Resolver { get; private set; }
		internal CompileUnit CompileUnit { get; set; }
	}
}
