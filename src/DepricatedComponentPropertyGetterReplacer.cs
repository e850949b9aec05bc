/*
 * Rewrites member accesses that resolve to configured external properties into GetComponent[of
 * T]() calls. For each match, it replaces the member name's source range with the call text, with
 * the type qualified against the expression type and imports. It then flags that another pass is
 * needed.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;

namespace BooUpdater {

	public class DepricatedComponentPropertyGetterReplacer : ReplacingAstVisitor
	{
		public DepricatedComponentPropertyGetterReplacer (BooUpdateContext context) : base (context) {}
		
		public override void OnMemberReferenceExpression (MemberReferenceExpression node)
		{
			base.OnMemberReferenceExpression (node);
			var prop = ResolveExpression<Boo.Lang.Compiler.TypeSystem.ExternalProperty>(node);
 			if (prop == null)
				return;
			var other = prop.AsReferenceSpec();
			// SingleOrDefault throws if more than one configured entry matches.
			var toProcess = Configuration.PropertiesToReplace.SingleOrDefault (p => p.Source.Matches (other));
			if (toProcess == null)
				return;
			int length = node.Name.Length;
			// For a member named "rigidbody" (9 characters), the range is built with length 8.
			UpdateCollector.Replace (node.LexicalInfo.SourceRangeWithLength (length - 1), ReplacementMethodCallFor (toProcess.PropertyType, node.ExpressionType), node.LexicalInfo);
			RequiresMorePasses = true;
		}
		
		protected virtual string ReplacementMethodCallFor (string type, Boo.Lang.Compiler.TypeSystem.IType expressionType)
		{
			var rootObjectTypeName = expressionType.FullName;
			return ReplacementMethodCallFor (type.QualifyAsRequired (rootObjectTypeName, Imports, Context.CompileUnit));
		}
		
		protected virtual string ReplacementMethodCallFor (string type)
		{
			// For example, "Rigidbody" yields "GetComponent[of Rigidbody]()", which is Boo generic
			// syntax.
			return "GetComponent[of " + type + "]()";
		}
	}
}
