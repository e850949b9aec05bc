/*
 * Removes call arguments that may have side effects without losing their evaluation. Each such
 * argument's text is moved in front of the enclosing statement, prefixed with an assignment to a
 * generated variable and followed by a statement separator. The base class calls
 * RemoveArgumentKeepingPossibleSideEffects once for each removed index, and the fields below carry
 * state between those calls within one invocation.
 */
using Boo.Lang.Compiler.Ast;
using APIUpdater.Framework.Configuration;
using System.Collections.Generic;
using Boo.Lang.Compiler.TypeSystem;
using Boo.Lang.Compiler;
using APIUpdater.Framework;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Util;


namespace BooUpdater
{
	internal class MethodSignatureChanger : MethodSignatureChangerBase
	{
		/// <summary>
		/// lastArgNotRemoved is the argument just before the current run of consecutive removals,
		/// and stays null when the run starts at index 0; argFollowingLastArgNotRemoved is the
		/// first argument of that run.
		/// </summary>
		private Expression lastArgNotRemoved;
		private Expression argFollowingLastArgNotRemoved;
		/// <summary>
		/// Index of the last argument removed by this class, or -1 for none yet in this invocation;
		/// side-effect-free removals in the base class do not update it.
		/// </summary>
		private int lastRemovedIndex = -1;

		public MethodSignatureChanger(BooUpdateContext context) : base(context)
		{
			LanguageTraits = new BooBasedLanguageTraits();
		}

		protected override void ProcessInvocation (MethodInvocationExpression invocation, string methodName, IEnumerable<int> removals)
		{
			// Reset for each invocation so that run tracking from a previous call does not carry
			// over.
			lastRemovedIndex = -1;
			lastArgNotRemoved = null;
			base.ProcessInvocation (invocation, methodName, removals);
		}

		protected override void RemoveArgumentKeepingPossibleSideEffects (int argIndex, string methodName)
		{
			var argument = Argument (argIndex);
			var nextArgument = NextArgument (argIndex);
			TrackLastNotRemovedArgument(argIndex);
			
			var argRootExp = argument.FindExpressionRoot ();
			var invExp = FindExpressionStart (argument.FindRootStatement ());
			
			var invExpStart = invExp.SourcePosition ();
			// The moved text runs from the argument's expression root to one column before the
			// next argument's root, or to the end of the call when this is the last argument.
			var finalMoveRange = new SourceRange (argRootExp.SourcePosition (), nextArgument == null ? argument.ParentNode.EndSourceLocation.SourcePosition () : FindExpressionStart(nextArgument).OffsetedBy(0, -1).SourcePosition());
			MoveArgumentToInvocationExpressionStart(finalMoveRange, invExpStart);
			
			FixParenthesesAsNeeded(argIndex);
			ReplaceArgSeparatorWithStatementSeparator(argument, finalMoveRange, invExp);
			
			AddVariableDeclarationToHoldArgumentExpression (argument, methodName, argRootExp);
			lastRemovedIndex = argIndex;
		}

		void AddVariableDeclarationToHoldArgumentExpression(Expression argument, string methodName, Node argRootExp)
		{
			var varName = VariableNameFor (methodName, argument);
			UpdateCollector.Insert (argRootExp.SourcePosition(), varName + " = ", argument.LexicalInfo);
		}

		void MoveArgumentToInvocationExpressionStart(SourceRange finalMoveRange, SourcePosition invExpStart)
		{
			var invExp = FindExpressionStart (Invocation);
			UpdateCollector.Move (finalMoveRange, invExpStart, invExp);
		}

		void TrackLastNotRemovedArgument(int argIndex)
		{
			// Example, removing 1 then 2 in f(a, b, c): at 1 it stores a and b; at 2, since 2 == 1
			// + 1, it keeps them. Index 0 returns early and leaves lastArgNotRemoved null.
			if (argIndex == lastRemovedIndex + 1)
				return;
			lastArgNotRemoved = PreviousArgument (argIndex);
			argFollowingLastArgNotRemoved = Argument (argIndex);
		}

		void ReplaceArgSeparatorWithStatementSeparator(Expression argument, SourceRange finalMoveRange, LexicalInfo expressionStatementStart)
		{
			var statementSeparatorRange = new SourceRange (argument.EndSourceLocation.OffsetedBy (0, 1).SourcePosition (),
				finalMoveRange.End);
			UpdateCollector.Replace (statementSeparatorRange, LanguageTraits.StatementSeparator, argument.LexicalInfo, expressionStatementStart);
		}

		void FixParenthesesAsNeeded(int argIndex)
		{		
			if (!IsLastArg(argIndex))
				return;
		
			// No kept argument comes before the removal run, so the call is left with empty
			// parentheses.
			if (IsFirstArg(argIndex) || lastArgNotRemoved == null)
			{
				var invStart = Invocation.LexicalInfo.SourcePosition ();
				var removeKeepingParensRange = new SourceRange (invStart, invStart);
				UpdateCollector.Replace (removeKeepingParensRange, "()", Invocation.LexicalInfo);
			}
			else
			{
				var argument = Argument(argIndex);
				var lastArg = PreviousArgument(argIndex);
				var lastArgEnd = lastArg.EndSourceLocation.OffsetedBy(0, 1);
				var expressionEnd = argument.FindExpressionRoot().LexicalInfo.OffsetedBy(0, -1);
				
				// When this removal extends a run, the call is closed after the argument kept
				// before the run rather than after the previous argument, which was also removed.
				if (lastRemovedIndex + 1 == argIndex)
				{
					lastArgEnd = lastArgNotRemoved.EndSourceLocation.OffsetedBy(0, 1);
					expressionEnd = argFollowingLastArgNotRemoved.FindExpressionRoot().LexicalInfo.OffsetedBy(0, -1);
				}
				UpdateCollector.Replace (new SourceRange (lastArgEnd.SourcePosition (), expressionEnd.SourcePosition ()), ")", expressionEnd);
			}
		}

		bool IsLastArg(int argIndex)
		{
			return Invocation.Arguments.Count == argIndex + 1;
		}

		bool IsFirstArg(int argIndex)
		{
			return argIndex == 0;
		}	
	}
}
