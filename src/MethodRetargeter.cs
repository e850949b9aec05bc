/*
 * Retargets method calls by swapping the text of the receiver and the first argument, then
 * renaming the method. Entries come from MethodRetargets instead of the base class's replacement
 * list. MemberReferenceReplacer does the matching and chooses between a simple rename and this
 * edit.
 */
using Boo.Lang.Compiler.Ast;
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Core.Replacements;

namespace BooUpdater
{
    internal class MethodRetargeter : MemberReferenceReplacer
    {
        public MethodRetargeter(BooUpdateContext context)
            : base(context)
        {
        }

        protected override MemberReferenceReplacementConfig ConfigFor(MemberReferenceSpec toBeFound)
        {
            // SingleOrDefault throws when more than one retarget entry matches.
            return Configuration.MethodRetargets.SingleOrDefault(candidate => candidate.Source.Matches(toBeFound));
        }

        protected override void ApplyReplacement(MemberReferenceExpression node, MemberReferenceReplacementConfig replacement)
        {
            // Only invocations can be retargeted; a plain member access is logged and left
            // unchanged.
            var mi = node.ParentNode as MethodInvocationExpression;
            if (mi == null)
            {
                LoggingService.LogInvalidExpressionInMethodRetargeting(Context.Listener, node.ParentNode.ToString(), node.LexicalInfo.ToString(), replacement.ToString());
                return;
            }
            
            var rootExtractor = new RootReferenceExtractor();
            node.Target.Accept(rootExtractor);
            var root = rootExtractor.Root;
            
            // ElementAt(0) requires the call to have at least one argument. The same extractor is
            // reused, so the receiver's root is saved first.
            var arg0 = mi.Arguments.ElementAt(0);
            arg0.Accept(rootExtractor);
            var newTarget = rootExtractor.Root;

            // The two moves swap the receiver and the first argument; the receiver's length runs
            // from its root to a fixed offset before the member's column.
            UpdateCollector.Move(
                root.LexicalInfo.SourceRangeWithLength(node.LexicalInfo.Column - root.LexicalInfo.Column - 2), 
                newTarget.SourcePosition(), 
                root.LexicalInfo
            );
            UpdateCollector.Move(
                newTarget.LexicalInfo.SourceRangeWithLength(arg0.EndSourceLocation.Column - newTarget.LexicalInfo.Column), 
                root.SourcePosition(), 
                newTarget.LexicalInfo
            );
            UpdateCollector.Replace(node.SourceRange(), replacement.Target.MemberName, newTarget.LexicalInfo);
        }
    }
}
