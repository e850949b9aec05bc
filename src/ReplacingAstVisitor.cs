/*
 * Base visitor for source updaters. It exposes the shared update context, its collector and its
 * configuration, collects the module's imports, and resolves expressions to entities while logging
 * why a resolution failed.
 */
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler;
using Boo.Lang.Compiler.TypeSystem;
using APIUpdater.Framework;
using APIUpdater.Framework.Log;
using System.Collections.Generic;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Util;

namespace BooUpdater
{
	public abstract class ReplacingAstVisitor : DepthFirstVisitor
	{
		protected ReplacingAstVisitor (BooUpdateContext context)
		{
			Context = context;
		}
		
		public IUpdateCollector<LexicalInfo> UpdateCollector { get { return Context.Collector; } }
		
		protected IConfigurationProvider Configuration { get { return Context.Configuration; } }

		protected BooUpdateContext Context {get; private set; }

		public bool RequiresMorePasses { get; set; }

		internal ISet<string> Imports = new HashSet<string>();

		public override bool EnterModule (Module node)
		{
			// A separate pass runs first so that Imports is complete before any child node is
			// visited; returning true continues the traversal.
			node.Accept (new ImportCollector (Imports));
			return true;
		}

		
		protected T ResolveExpression<T> (Expression expression) where T : class, IEntity
		{
			// The result is null both when nothing resolved and when the entity is of another
			// kind, and both cases trigger the failure report.
			var resolvedEntity = expression.Entity as T;
			if (resolvedEntity == null)
			{
				ReportIfResolutionFailed (expression);
			}
			return resolvedEntity;
		}
		
		protected void Log(string msg, params object[] args)
		{
			Context.Listener.Log(LogLevel.LOGWARNING, msg, args);
		}
	
		void ReportIfResolutionFailed(Expression expression)
		{
			expression.Accept(new ResolutionFailureLogger(Context));
		}
	}
}
