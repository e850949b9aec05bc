/*
 * Walks a syntax tree, adding each import's namespace to the caller's shared set, which it never
 * clears.
 */
using System.Collections.Generic;
using Boo.Lang.Compiler.Ast;

namespace BooUpdater
{
	public class ImportCollector : DepthFirstVisitor
	{
		readonly ISet<string> _imports;

		public ImportCollector (ISet<string> imports)
		{
			_imports = imports;
		}
		
		public override void OnImport (Import node)
		{
			_imports.Add (node.Namespace);
		}	
	}
}
