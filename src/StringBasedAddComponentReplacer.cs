/*
 * Rewrites calls to a configured string-based method when the call has exactly one argument,
 * recording text edits in UpdateCollector rather than changing the tree. If the call carries a
 * resolved type-name annotation, the whole call is replaced by generic method syntax naming the
 * type. Otherwise the call is redirected through the runtime helper class: the receiver text moves
 * into the argument list (or self/this is inserted for the current object), followed by the root's
 * lexical info as a quoted string.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;

namespace BooUpdater
{
	public class StringBasedAddComponentReplacer : ReplacingAstVisitor
	{
		public StringBasedAddComponentReplacer(BooUpdateContext context)
			: base(context)
		{
		}

		public override void OnMethodInvocationExpression(MethodInvocationExpression node)
		{
			// Visit children first so nested invocations are handled before this one.
			base.OnMethodInvocationExpression(node);
			var config = ConfigFor(node);
			// SingleOrDefault in ConfigFor throws if more than one configured entry matches.
			if (config == null || node.Arguments.Count() != 1)
				return;

			// Falls back to the helper-class rewrite only when no resolved type annotation exists.
			if (UpdateResolvedComponentType(node, config))
				return;

			UpdateUnresolvedComponentType(node);
		}


		private void UpdateUnresolvedComponentType(MethodInvocationExpression node)
		{
			// Falls back to the argument itself when FindExpressionRoot returns null.
			var arg = node.Arguments.Single().FindExpressionRoot() ?? node.Arguments.Single();
			var memberReferenceExpression = node.Target as MemberReferenceExpression;
			var parent = memberReferenceExpression == null ? node.Target : memberReferenceExpression.Target;
			var extractor = new RootReferenceExtractor();
			node.Target.Accept(extractor);
			var root = extractor.Root;
			if (BooUpdater.UpdatingUnityScript && parent.IsCtorInvocation())
			{
				root = root.ParentNode;
			}
			// True only when the receiver is a self literal that is itself the root and sits at
			// the target's own position.
			var currentObject = parent.NodeType == NodeType.SelfLiteralExpression && parent == root && parent.LexicalInfo == node.Target.LexicalInfo;

			// The trailing dot is added only in the current-object case.
			UpdateCollector.Insert(root.SourcePosition(), ScriptUpdatingConstants.RuntimeHelperClass.FullName + (currentObject ? "." : ""), root.LexicalInfo);
			if (currentObject)
			{
				UpdateCollector.Insert(arg.SourcePosition(), BooUpdater.UpdatingUnityScript ? "this" : "self", arg.LexicalInfo);
			}
			else
			{
				// Assumes root and parent share a line; e.g. root at column 5 and parent ending at
				// column 17 moves 12 characters.
				int length = parent.EndSourceLocation.Column - root.LexicalInfo.Column;
				UpdateCollector.Move(root.LexicalInfo.SourceRangeWithLength(length), arg.SourcePosition(), arg.LexicalInfo);
			}

			UpdateCollector.Insert(arg.SourcePosition(), ", \"" + root.LexicalInfo + "\", ", arg.LexicalInfo);
		}

		private bool UpdateResolvedComponentType(MethodInvocationExpression node, StringBasedMethodReplacerConfig config)
		{
			if (!node.ContainsAnnotation(ResolvedTypeNameLiteralAnnotation.Key))
				return false;

			var annotation = (ResolvedTypeNameLiteralAnnotation)node[ResolvedTypeNameLiteralAnnotation.Key];
			var entity = annotation.Entity;
			var typeName = MinimalTypeNameFor(entity);
			var methodName = config.Source.MemberName;
			// Spans from the target start to the end of the call, so the argument list is replaced
			// too; e.g. columns 3 to 30 give 27.
			var length = node.EndSourceLocation.Column - node.Target.LexicalInfo.Column;

			UpdateCollector.Replace(
				node.Target.LexicalInfo.SourceRangeWithLength(length),
				GenericMethodSyntaxFor(methodName, typeName) + "()",
				node.Target.LexicalInfo
			);
			return true;
		}

		private string MinimalTypeNameFor(IEntity entity)
		{
			return entity.Name.QualifyAsRequired(entity.FullName, Imports, Context.CompileUnit);
		}


		/// <summary>
		/// A bare reference and a member reference are matched the same way, through the external
		/// entity's reference spec.
		/// </summary>
		private StringBasedMethodReplacerConfig ConfigFor(MethodInvocationExpression node)
		{
			var memberReferenceExpression = node.Target as MemberReferenceExpression;
			if (memberReferenceExpression == null)
			{
				var targetReference = node.Target as ReferenceExpression;
				if (targetReference == null)
					return null;

				// A reference whose entity is not external matches against
				// MemberReferenceSpec.Null instead.
				var other = (targetReference.Entity as IExternalEntity)?.AsReferenceSpec() ?? MemberReferenceSpec.Null;
				return Configuration.StringBasedMethodsToReplace.SingleOrDefault(
					c => c.Source.Matches(other));
			}

			var candidateTarget = memberReferenceExpression.Entity as IExternalEntity;
			if (candidateTarget == null)
				return null;

			var candidateEntity = candidateTarget.AsReferenceSpec();
			return Configuration.StringBasedMethodsToReplace.SingleOrDefault(
				c => c.Source.Matches(candidateEntity));
		}

		/// <summary>
		/// Virtual so a subclass can emit other generic syntax; the default turns "M" and "T" into
		/// "M[of T]".
		/// </summary>
		protected virtual string GenericMethodSyntaxFor(string methodName, string typeName)
		{
			return methodName + "[of " + typeName + "]";
		}
	}
}
