/*
 * Deletes configured member accesses from Boo source by recording text edits rather than rewriting
 * the tree. MemberReferenceRemover finds each member reference whose external entity matches an
 * entry in MemberReferencesToRemove, and MemberReferenceRemoverVisitor then edits the text around
 * that reference's target. The target and each call argument become statements that assign them to
 * generated variable names. The remover records the argument edits before the visitor's target and
 * member edits. The visitor works through the remover's LanguageTraits and UpdateCollector.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using Boo.Lang.Compiler.Ast;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BooUpdater
{
    /// <summary>
    /// Removes member references listed in the configuration's MemberReferencesToRemove, recording
    /// every edit through the inherited UpdateCollector.
    /// </summary>
    public class MemberReferenceRemover : ReplacingAstVisitor
    {
        private BooBasedLanguageTraits languageTraits;

		public MemberReferenceRemover(BooUpdateContext context)
			: base(context)
		{
			// Traits default to BooBasedLanguageTraits; the internal setter lets other code in the
			// assembly substitute them before visiting.
			this.LanguageTraits = new BooBasedLanguageTraits();
		}

		internal BooBasedLanguageTraits LanguageTraits 
		{ 
			get => languageTraits;
            set => languageTraits = value; 
		}

		public override void OnMemberReferenceExpression(MemberReferenceExpression node)
		{
			base.OnMemberReferenceExpression(node);

            // Only references resolved to an external entity can be matched against configuration,
            // since matching needs their reference spec.
            var external = node.Entity as Boo.Lang.Compiler.TypeSystem.IExternalEntity;

            if (external == null)
                return;

            var resolved = external.AsReferenceSpec();

            // SingleOrDefault throws when more than one configured source matches, so removal
            // entries must not overlap.
            var replacement = Configuration.MemberReferencesToRemove.SingleOrDefault(candidate => candidate.Source.Matches(resolved));
			// References whose parent carries the SourceLocationFixFailure annotation are skipped
			// along with unmatched ones, since the edits below are computed from the parent's
			// source positions.
			if (replacement == null || node.ParentNode.ContainsAnnotation(BooUpdaterAnnotations.SourceLocationFixFailure))
				return;

			// Argument edits come first, so the closing parenthesis removal and the per-argument
			// declarations are recorded before the target and member edits made by the visitor.
			ExpandArgumentsAsNeeded(node);

			LanguageTraits.WrapStatementsInBlockIfNeeded(node, UpdateCollector);

            // This is the invocation's start, or the member's end when it is not called, which the
            // visitor treats as the member's start.
            var memberStartLocation = EndSourceLocationFor(node);

            // The target's variable name is keyed by the member's position, whereas argument names
            // are keyed by each argument's position.
            var varName = UniqueNameProvider.Instance.MakeName(node.Name, node.LexicalInfo.Line, node.LexicalInfo.Column);
            // The length spans from the member's column to memberStartLocation inclusive: a member
            // at column 9 and an invocation start at column 12 give 12 - 9 + 1 = 4. Accept
            // dispatches to the visitor method matching the target's node type.
            node.Target.Accept(new MemberReferenceRemoverVisitor(this, node, memberStartLocation.Column - node.LexicalInfo.Column + 1, varName));
		}

		/// <summary>
		/// The wrapping invocation's start when the member is called, otherwise the member's own end.
		/// </summary>
		private SourceLocation EndSourceLocationFor(MemberReferenceExpression node)
		{
			var wrapping = node.ParentNode as MethodInvocationExpression;

			return wrapping != null ? wrapping.LexicalInfo : node.EndSourceLocation;
        }

		/// <summary>
		/// Does nothing for a member that is not called. For a call it drops the closing
		/// parenthesis, prefixes the first argument with a declaration, and turns the character
		/// after each preceding argument into a separator plus a declaration, so with arguments a,
		/// b, c the edits fall after a and after b.
		/// </summary>
		private void ExpandArgumentsAsNeeded(MemberReferenceExpression node)
		{
			var wrapping = node.ParentNode as MethodInvocationExpression;
            if (wrapping == null)
            {
                return;
            }

            var at = new SourcePosition(wrapping.EndSourceLocation.Line, wrapping.EndSourceLocation.Column);
            // This removes the invocation's closing ')' (a range holds both ends), recorded before
            // any insertions.
            UpdateCollector.Remove(new SourceRange(at, at), node.LexicalInfo);

			var firstArgument = wrapping.Arguments.FirstOrDefault();
            if (firstArgument == null)
            {
                return;
            }

            var varName = UniqueNameProvider.Instance.MakeName(node.Name, firstArgument.LexicalInfo.Line, firstArgument.LexicalInfo.Column);
            // The declaration goes before the root of the first argument's expression when
            // FindExpressionRoot finds one, otherwise before the argument itself.
            UpdateCollector.Insert((firstArgument.FindExpressionRoot() ?? firstArgument).SourcePosition(), LanguageTraits.VarDeclaration + varName + " = ", node.LexicalInfo);

            // Computed once and passed with every argument edit as the start of the expression
            // statement being split.
            var startLocation = ExpressionStatementStartFor(node);
            foreach (var arg in wrapping.Arguments.Skip(1))
			{
                varName = UniqueNameProvider.Instance.MakeName(node.Name, arg.LexicalInfo.Line, arg.LexicalInfo.Column);

				var at2 = new SourcePosition(firstArgument.EndSourceLocation.Line, firstArgument.EndSourceLocation.Column + 1);
				UpdateCollector.Replace(
                    new SourceRange(at2, at2),
                    LanguageTraits.StatementSeparator + LanguageTraits.VarDeclaration + varName + " = ",
                    arg.LexicalInfo,
                    startLocation
                );

				// Advancing the anchor makes each next edit follow the argument just handled
				// rather than the first one.
				firstArgument = arg;
			}
		}

		/// <summary>
		/// For an invocation target, the start is moved left of the called expression's column by
		/// the traits' artificial node length; any other target starts at its own lexical info.
		/// </summary>
		private LexicalInfo ExpressionStatementStartFor(MemberReferenceExpression node)
		{
			var source = node.Target as MethodInvocationExpression;
			return source != null
				? source.LexicalInfo.AtColumn(source.Target.LexicalInfo.Column - LanguageTraits.ArtificialAstNodeLength(source))
				: node.Target.LexicalInfo;
		}

		/// <summary>
		/// Returns contents up to the last occurrence of statementSeparator, provided that
		/// occurrence starts exactly LanguageTraits.StatementSeparator.Length characters before the
		/// end; an absent or earlier occurrence throws.
		/// </summary>
		public virtual string RemoveExtraStatementSeparator(string contents, string statementSeparator)
		{
			var idx = contents.LastIndexOf(statementSeparator);
			if (idx == -1 || idx + LanguageTraits.StatementSeparator.Length != contents.Length)
				throw new Exception(string.Format("Statement separator not found in '{0}'.", contents));

			return contents.Substring(0, idx);
		}
    }

    /// <summary>
    /// Applied only to the removed member's target; none of its overrides call the base visitor, so
    /// nodes nested in the target are not visited and each kind of target is handled in one step.
    /// </summary>
    internal class MemberReferenceRemoverVisitor : DepthFirstVisitor
    {
        /// <summary>
        /// Used to step one column left of a parent node's position to reach the start of the
        /// removed member.
        /// </summary>
        private const int MEMBER_REFERENCE_SEPARATOR_LENGTH = 1;
        private readonly MemberReferenceRemover remover;
        private readonly MemberReferenceExpression toBeRemoved;
        /// <summary>
        /// Number of columns erased for the member, as computed by the remover.
        /// </summary>
        private int memberNameLength;
        private readonly string varName;

        public MemberReferenceRemoverVisitor(MemberReferenceRemover remover, MemberReferenceExpression toBeRemoved, int memberNameLength, string varName)
        {
            this.remover = remover;
            this.toBeRemoved = toBeRemoved;
            this.memberNameLength = memberNameLength;
            this.varName = varName;
        }

        public override void OnMethodInvocationExpression(MethodInvocationExpression node)
        {
            var rootExtractor = new RootReferenceExtractor();

            node.Target.Accept(rootExtractor);

            // The declaration is inserted at the root of the called expression, shifted left by
            // the traits' artificial node length, and erasure starts one column left of the
            // removed member's position.
            RemoveMemberAndAssignTargetToLocalVar(node.LexicalInfo.AtColumn(rootExtractor.LexicalInfo.Column - remover.LanguageTraits.ArtificialAstNodeLength(node)), node.ParentNode.LexicalInfo.OffsetedBy(0, -MEMBER_REFERENCE_SEPARATOR_LENGTH));
        }

        public override void OnMemberReferenceExpression(MemberReferenceExpression node)
        {
            // The declaration goes before the inner target, and erasure of the removed member
            // starts right after this member's name: a name at column 5 with length 4 gives column
            // 9.
            var start = node.Target.LexicalInfo;
            var end = node.LexicalInfo.OffsetedBy(0, node.Name.Length);
            RemoveMemberAndAssignTargetToLocalVar(start, end);
        }

        public override void OnReferenceExpression(ReferenceExpression node)
        {
            // A call with no arguments, or a member that is not called, gets an empty statement in
            // place of the bare reference so that the line stays valid.
            var method = node.ParentNode.ParentNode as MethodInvocationExpression;
            // With call arguments the reference is replaced by nothing, because the argument edits
            // already supply the assigned value; a call without arguments, or an uncalled member,
            // gets EmptyStatement instead.
            var empty = method != null && method.Arguments.Count != 0 ?
                String.Empty :
                remover.LanguageTraits.EmptyStatement;

            // The range runs from the reference's start to memberNameLength - 1 columns past the
            // removed member's column, so the reference and the member go together. Unlike the
            // other cases, no declaration is inserted for a bare reference target.
            remover.UpdateCollector.Replace(
                new SourceRange(node.LexicalInfo.SourcePosition(), new SourcePosition(node.LexicalInfo.Line, node.ParentNode.LexicalInfo.Column + memberNameLength - 1)),
                empty,
                node.LexicalInfo);
        }

        public override void OnTryCastExpression(TryCastExpression node)
        {
            OnCastExpressionInternal(node);
        }

        public override void OnCastExpression(CastExpression node)
        {
            OnCastExpressionInternal(node);
        }

        private void OnCastExpressionInternal(Expression node)
        {
            // Casts use their own start as the declaration point, and the removed member's column
            // minus the separator width as the erase start.
            RemoveMemberAndAssignTargetToLocalVar(node.LexicalInfo, node.ParentNode.LexicalInfo.OffsetedBy(0, -MEMBER_REFERENCE_SEPARATOR_LENGTH));
        }

        /// <summary>
        /// With call arguments, the erased member becomes a statement separator that ends the
        /// target's declaration before the argument declarations; otherwise the member text is only
        /// removed. The declaration is then inserted at the target's start.
        /// </summary>
        private void RemoveMemberAndAssignTargetToLocalVar(LexicalInfo targetExpressionStartLocation, LexicalInfo memberStartLocation)
        {
            var invocation = toBeRemoved.ParentNode as MethodInvocationExpression;
            if (invocation != null && invocation.Arguments.Count > 0)
            {
                remover.UpdateCollector.Replace(memberStartLocation.SourceRangeWithLength(memberNameLength), remover.LanguageTraits.StatementSeparator, memberStartLocation, targetExpressionStartLocation);
            }
            else
            {
                remover.UpdateCollector.Remove(memberStartLocation.SourceRangeWithLength(memberNameLength), memberStartLocation);
            }

            var varDeclaration = remover.LanguageTraits.VarDeclaration + varName + " = ";
            remover.UpdateCollector.Insert(targetExpressionStartLocation.SourcePosition(), varDeclaration, targetExpressionStartLocation);
        }
    }
}
