/*
 * Finds calls to methods that the configuration lists as signature changes and removes the
 * configured argument positions from their source text. OnMethodInvocationExpression resolves the
 * call target and matches it against the configuration. It then hands the call to
 * ProcessInvocation, which stores it in Invocation for the argument helpers and removes each index
 * in turn. Literals and method or local references are cut out along with their separator, while
 * other arguments go to the subclass so their side effects are kept. Any other reference to a
 * configured method is only logged.
 */
using System;
using Boo.Lang.Compiler.Ast;
using APIUpdater.Framework.Configuration;
using System.Collections.Generic;
using Boo.Lang.Compiler.TypeSystem;
using System.Linq;
using APIUpdater.Framework.Util;
using APIUpdater.Framework;
using APIUpdater.Framework.Core.Replacements;

namespace BooUpdater
{
	public abstract class MethodSignatureChangerBase : ReplacingAstVisitor
	{	
		public override void OnMemberReferenceExpression (MemberReferenceExpression node)
		{
			base.OnMemberReferenceExpression (node);
			// Invocations are handled in OnMethodInvocationExpression. Any other reference to a
			// configured method, such as a call's argument, is a delegate and can only be reported.
			var mie = node.ParentNode as MethodInvocationExpression;
			if (mie != null && mie.Target == node)
				return;
			IMethod resolvedMethod;
			var conf = ConfiguredUpdateFor (node, out resolvedMethod);
			if (conf == null)
				return;
			Log ("{0}: delegates to method '{1}' cannot be automatically updated (signature change). Please, fix this manually.", node.LexicalInfo, resolvedMethod.FullMethodName());
		}
		
		public override void OnMethodInvocationExpression (MethodInvocationExpression node)
		{		
			base.OnMethodInvocationExpression (node);
			IMethod resolvedMethod;
			var conf = ConfiguredUpdateFor (node.Target, out resolvedMethod);
			if (conf == null)
				return;
			ProcessInvocation (node, resolvedMethod.Name, conf.Removals);
		}
		
		MethodSignatureChangeConfig ConfiguredUpdateFor(Expression node, out IMethod resolvedMethod)
		{
			resolvedMethod = ResolveExpression<IMethod> (node);
			if (resolvedMethod == null)
				return null;
			var candidate = resolvedMethod.AsReferenceSpec();
			// SingleOrDefault throws if more than one configured change matches the same method.
			return Configuration.MethodSignatureChanges.SingleOrDefault (signatureChange => signatureChange.Source.Matches(candidate));
		}

		protected MethodSignatureChangerBase(BooUpdateContext context) : base(context)
		{
		}

		internal BooBasedLanguageTraits LanguageTraits { get; set; }
		
		protected Expression NextArgument (int index)
		{
			return Argument (index + 1);
		}

		protected Expression PreviousArgument (int index)
		{
			return Argument (index - 1);
		}
			
		/// <summary>
		/// ElementAtOrDefault yields null outside the argument list, including index -1, which is
		/// how callers detect a missing previous or next argument.
		/// </summary>
		protected Expression Argument (int index)
		{
			return Invocation.Arguments.ElementAtOrDefault (index);
		}

		protected MethodInvocationExpression Invocation { get; private set; }
		
		protected int RemovingAllArgsStartingAt { get; private set; }

		protected virtual void ProcessInvocation (MethodInvocationExpression invocation, string methodName, IEnumerable<int> removals)
		{
			int startIndex = Utils.StartIndexForSequentialArgumentsRemoval(invocation.Arguments.Count, removals);
			RemovingAllArgsStartingAt = startIndex;
			Invocation = invocation;
			// The cast assumes the call target is a member reference and throws otherwise.
			WrapStatementsInBlockIfNeeded(invocation);
			
			var invExp = FindExpressionStart (invocation);
			
			// The AST is not modified here, so each index keeps referring to the original argument
			// list.
			foreach (var argIndex in removals)
			{
				RemoveArgument (invExp, argIndex, methodName);
			}
		}

		void WrapStatementsInBlockIfNeeded(MethodInvocationExpression mie)
		{
			var mre = (MemberReferenceExpression)mie.Target;
			LanguageTraits.WrapStatementsInBlockIfNeeded(mre, UpdateCollector);
		}
	
		void RemoveArgument(LexicalInfo insertLocation, int argIndexToRemove, string methodName)
		{
			if (HasNonSideEffect (Invocation.Arguments[argIndexToRemove]))
			{
				RemoveSideEffectFreeArgument(argIndexToRemove);
			}
			else
				RemoveArgumentKeepingPossibleSideEffects(argIndexToRemove, methodName);
		}

		protected abstract void RemoveArgumentKeepingPossibleSideEffects(int argIndexToRemove, string methodName);

		void RemoveSideEffectFreeArgument (int argIndexToRemove)
		{
			var argument = Argument (argIndexToRemove);
			var nextArgument = NextArgument (argIndexToRemove);
			var lastArgument = PreviousArgument (argIndexToRemove);
						
			// Example, f(a, b, c): removing b spans from b to one column before c, which takes "b,
			// "; removing c spans from just after b to the end of c, which takes ", c"; removing a
			// sole argument takes only that argument.
			var removedRangeStart = (lastArgument != null && nextArgument == null ? lastArgument.EndSourceLocation.OffsetedBy(0, 1) : argument.LexicalInfo).SourcePosition ();
			var removedRangeEnd = (nextArgument == null ? argument.EndSourceLocation : nextArgument.LexicalInfo.OffsetedBy (0, -1)).SourcePosition();
			UpdateCollector.Remove(new SourceRange (removedRangeStart, removedRangeEnd), argument.LexicalInfo);
		}

		bool HasNonSideEffect (Expression argument)
		{
			// Literals and references to methods or locals count as free of side effects, and an
			// unresolved entity counts as possibly having them.
			if (argument.IsLiteralExpression())
				return true;
			if (argument.Entity == null)
				return false;
			return argument.Entity.EntityType == EntityType.Method ||
			       argument.Entity.EntityType == EntityType.Local;
		}

		protected static LexicalInfo FindExpressionStart (Node node)
		{
			var expressionRoot = node.FindExpressionRoot ();
			return expressionRoot.LexicalInfo;
		}

		protected string VariableNameFor (string methodName, Expression argument)
		{
			// The name is made unique from the method name and the argument's line and column.
			return UniqueNameProvider.Instance.MakeName (methodName, argument.LexicalInfo.Line, argument.LexicalInfo.Column);
		}
	}
}
