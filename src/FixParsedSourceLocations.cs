using System;
using System.Collections.Generic;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;
using Boo.Lang.Compiler.TypeSystem.Internal;
using Boo.Lang.Compiler.TypeSystem.Reflection;

using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;

namespace BooUpdater
{
	public class FixParsedSourceLocations : FastDepthFirstVisitor
	{
		protected BooDocument doc;
		
		private readonly int tabSize;
		private readonly Dictionary<string, SourceFile> sources;
		private IAPIUpdaterListener listener;
		
		protected BooBasedLanguageTraits traits = new BooBasedLanguageTraits();
		
		public FixParsedSourceLocations (int tabSize, Dictionary<string, SourceFile> sources, IAPIUpdaterListener listener)
		{
			this.tabSize = tabSize;
			this.sources = sources;
			this.listener = listener;
		}
		
		public override void OnMethodInvocationExpression (MethodInvocationExpression node)
		{
			base.OnMethodInvocationExpression (node);
			// These invocations are skipped. A member reference gets its end from
			// OnMemberReferenceExpression, and builtin Eval/InitValueType calls have no ')' to
			// look for.
			if (node.Target.NodeType == NodeType.MemberReferenceExpression // member reference may be ok (even with out any parameters / with multiple parameters)
			    || node.Target.Entity == BuiltinFunction.Eval                 // code such as ast(var) extension: ast * var goes into here, so don't let that execute
			    || node.Target.Entity == BuiltinFunction.InitValueType   // inlined smart c# initializers (init (new T()))
			    ) return;
			
			EnsureDocumentInitialized (node);
			// find position where expression should have been ended (it's not represented in AST)
			LexicalInfo parenthesisStart = StartPointFor (doc, node);
			// With no start point, the node is marked so later steps do not rewrite it with a
			// wrong range.
			if (parenthesisStart == null) {
				listener.Log (LogLevel.Error, "Could not find position to start search for ')' in expression: '{0} {1}'", new object[]{ node.LexicalInfo.FileName, node.ParentNode.ToString () });
				node.Annotate (BooUpdaterAnnotations.SourceLocationFixFailure);
				return;
			}
			// The closing ')' is the first one after the end of the last argument. Nested calls
			// are already skipped over by the resolver.
			node.EndSourceLocation = doc.FindNext (parenthesisStart, ')');
		}
		
		public override void OnCastExpression (CastExpression node)
		{
			base.OnCastExpression (node);
			FixCastLexicalInfo (node, node.Target.LexicalInfo);
		}
		
		public override void OnTryCastExpression (TryCastExpression node)
		{
			base.OnTryCastExpression (node);
			FixCastLexicalInfo (node, node.Target.LexicalInfo);
		}
		
		public override void OnSimpleTypeReference (SimpleTypeReference node)
		{
			if (node.Entity == null) return; // node has not been bound; it will not be replaced
			
			ExternalType type = node.Entity as ExternalType;
			if (type == null) return; // can only get names out of external type, as we can't point to well-known/primitive types, such as int, in class libraries
			
			EnsureDocumentInitialized (node);
			
			LexicalInfo typeDescriptionStart = node.LexicalInfo;
			SourceLocation end = EndSourceLocationFor(type, typeDescriptionStart);
			if (end == null) { // did not find the name
				return;
			}
			
			node.EndSourceLocation = end;
		}
		
		public override void OnReferenceExpression (ReferenceExpression node)
		{
			if (HandleValueTypeInstantiation (node)) return;
			// End column is inclusive: start column + name length - 1. For "foo" at column 5, the
			// end is column 7.
			node.EndSourceLocation = new SourceLocation (node.LexicalInfo.Line, node.LexicalInfo.Column + node.Name.Length - 1);
		}
		
		public override void OnLocal (Local node)
		{
			base.OnLocal (node);
			
			// Assumes a Local's entity is always an InternalLocal; anything else throws an invalid
			// cast.
			InternalLocal internalLocal = (InternalLocal)node.Entity;
			if (!internalLocal.IsExplicit) return; // only explicitly declared references may change
			ExternalType type = internalLocal.Type as ExternalType;
			if (type == null) return; // again, can only replace external types
			
			EnsureDocumentInitialized (node);
			// try to find position of var's type declaration start (it's not represented in AST, as it seems)
			SourceLocation separatorLocation = doc.TokenSourceLocationFollowing (node.LexicalInfo.OffsetedBy (0, node.Name.Length), traits.VarDeclarationSeparator);
			if (separatorLocation == null) return;
			
			
			// Records the span from the separator to the type's end. The end may be null when the
			// type name is not found.
			node.Annotate (node, new TokenSourceLocation (separatorLocation, EndSourceLocationFor (type, new LexicalInfo (string.Empty, separatorLocation.Line, separatorLocation.Column))));
		}
		
		public override void OnMemberReferenceExpression (MemberReferenceExpression node)
		{
			base.OnMemberReferenceExpression (node);
			node.EndSourceLocation = new SourceLocation (node.LexicalInfo.Line, node.LexicalInfo.Column + node.Name.Length - 1);
		}
		
		public override void OnIntegerLiteralExpression (IntegerLiteralExpression node)
		{
			// The width comes from the value's decimal text, so a literal written another way
			// (hex, suffix, separators) gives a different width than the source.
			node.EndSourceLocation = new SourceLocation (node.LexicalInfo.Line, node.LexicalInfo.Column + node.Value.ToString ().Length - 1);
		}
		
		public override void OnStringLiteralExpression (StringLiteralExpression node)
		{
			// The +2 counts the opening and closing quotes. The value length is the unquoted text,
			// so escapes or triple quotes would make this end come out short.
			node.EndSourceLocation = new SourceLocation (node.LexicalInfo.Line, node.LexicalInfo.Column + node.Value.Length - 1 + 2);
		}
		
		public override void OnNullLiteralExpression (NullLiteralExpression node)
		{
			node.EndSourceLocation = new SourceLocation (node.LexicalInfo.Line, node.LexicalInfo.Column + "null".Length - 1);
		}
		
		public override void OnBoolLiteralExpression (BoolLiteralExpression node)
		{
			// The width comes from the .NET text for the value ("True"/"False"), which has the
			// same length as the source keyword.
			node.EndSourceLocation = new SourceLocation (node.LexicalInfo.Line, node.LexicalInfo.Column + node.Value.ToString ().Length - 1);
		}
		
		public override void OnSelfLiteralExpression (SelfLiteralExpression node)
		{
			base.OnSelfLiteralExpression (node);
			// self is here replacing "this", but in case of property declaration it's the property itself!
			if (node.ParentNode.LexicalInfo != node.LexicalInfo) {
				node.EndSourceLocation = new SourceLocation (node.LexicalInfo.Line, node.LexicalInfo.Column + "self".Length - 1);
			}
		}
		
		public override void OnListLiteralExpression (ListLiteralExpression node)
		{
			base.OnListLiteralExpression (node);
			EnsureDocumentInitialized(node);
			// Searches for ']' from the last item's end. An empty list searches from the list's own
			// start.
			LexicalInfo lastItemEndPosition = node.Items.Last == null ? node.LexicalInfo : new LexicalInfo (string.Empty, node.Items.Last.EndSourceLocation.Line, node.Items.Last.EndSourceLocation.Column);
			node.EndSourceLocation = doc.FindNext (lastItemEndPosition, ']');
		}
		
		public override void OnBinaryExpression (BinaryExpression node)
		{
			base.OnBinaryExpression (node);
			BinaryExpression anyBinary = node;
			BinaryExpression toTheLeft = node;
			// Descends the left spine to the leftmost operand, so the whole chain starts where its
			// first operand starts.
			while (toTheLeft.Left != null) {
				toTheLeft = toTheLeft.Left as BinaryExpression;
				if (toTheLeft == null) break;
				anyBinary = toTheLeft;
			}
			node.LexicalInfo = anyBinary.Left.LexicalInfo;

			anyBinary = node;
			BinaryExpression toTheRight = node;
			// Descends the right spine, so the chain ends where its rightmost operand ends. This
			// relies on the children already having been visited (base call first).
			while (toTheRight.Right != null) {
				toTheRight = toTheRight.Right as BinaryExpression;
				if (toTheRight == null) break;
				anyBinary = toTheRight;
			}
			node.EndSourceLocation = anyBinary.Right.EndSourceLocation;
		}
		
		public override void OnIfStatement (IfStatement node)
		{
			base.OnIfStatement (node);
			
			Block block = node.FalseBlock ?? node.TrueBlock;
			// Line -1 means the block has no end location. Falls back to the end of the statement
			// that contains the last statement.
			node.EndSourceLocation = block.EndSourceLocation.Line == -1 ? block.LastStatement.GetAncestorOrSelf <Statement>().EndSourceLocation : block.EndSourceLocation;
		}
		
		public override void OnForStatement (ForStatement node)
		{
			base.OnForStatement (node);
			Statement last = node.Block.LastStatement;
			// A for loop with an empty body keeps its parsed end location.
			if (last != null) node.EndSourceLocation = last.EndSourceLocation;
		}
		
		#region Private helpers
		
		
		/// <summary>
		/// Whenever we encounter a node that we haven't seen so far, we'll set currentFile and
		/// initialize the parser. This assumes that when a node of particular file comes, another file
		/// is not to be encountered anymore.
		/// </summary>
		protected void EnsureDocumentInitialized (Node targetNode)
		{
			// Keeps one document cached and rebuilds it only when the file changes. Lookup uses
			// FileName while the comparison uses FullPath, so the two must agree.
			if (doc == null || doc.FullPath != targetNode.LexicalInfo.FullPath) doc = new BooDocument (sources[targetNode.LexicalInfo.FileName].Contents, tabSize) { FullPath = targetNode.LexicalInfo.FullPath };
		}
		
		private bool HandleValueTypeInstantiation(ReferenceExpression node)
		{
			ExternalType resolved = node.ValueTypeInstantiation ();
			if (resolved == null) return false;
			
			var nodeColumn = node.LexicalInfo.Column;

			EnsureDocumentInitialized (node);
			var nodeOffset = doc.GetOffset (node.LexicalInfo.Line, node.LexicalInfo.Column);
			if (doc [nodeOffset] == '(') {
				// When the node points at '(', the type name ends on the nearest non-space before
				// it. The start is then found by going back by the simple name's length minus one.
				var start = doc.FirstNonSpaceBefore (nodeOffset - 1) - (resolved.ActualType.Name.Length - 1);
				// The column moves back by the same distance as the offset, so the column and the
				// offset stay in step.
				nodeColumn -= nodeOffset - start;
				nodeOffset = start;
			}
			
			int nodeEnd = nodeOffset;
			string fullName = resolved.ActualType.FullName.NormalizedAsCSharpInnerClassName ();
			int lastNameDelimiter = fullName.LastIndexOf ('.');
			while (nodeOffset > 0 && doc [nodeOffset - 1] == '.') {
				int nextDelimiter = fullName.LastIndexOf ('.', lastNameDelimiter - 1);
				// Walks back one qualifier per '.' in the text: the step is the length of the name
				// segment plus its dot, taken from the full type name. With "A.B.C" written as
				// "B.C", the step from "C" to "B" is 2.
				nodeOffset -= lastNameDelimiter - nextDelimiter;
				lastNameDelimiter = nextDelimiter;
			}

			// set the node start
			node.LexicalInfo = new LexicalInfo (node.LexicalInfo.FileName, node.LexicalInfo.Line, nodeColumn - (nodeEnd - nodeOffset));
			// set its end, too
			node.EndSourceLocation = new SourceLocation (node.LexicalInfo.Line, nodeColumn + resolved.Name.Length - 1); // we've set the start already
			return true;
		}
		
		private void FixCastLexicalInfo (Node node, LexicalInfo toBeFixed)
		{
			// try to fix lexical information of these casts
			MemberReferenceExpression parent = node.ParentNode as MemberReferenceExpression;
			if (parent == null) return;
			
			EnsureDocumentInitialized (node);
			
			// A cast used as a member target is wrapped in parentheses, so its start is moved back
			// to the enclosing '('.
			SourceLocation enclosingParen = doc.FindPrevious (toBeFixed, '(');
			node.LexicalInfo = new LexicalInfo (node.LexicalInfo.FileName, enclosingParen.Line, enclosingParen.Column);
		}
		
		private static LexicalInfo StartPointFor (BooDocument document, MethodInvocationExpression node)
		{
			return LastArgumentPositionResolver.Resolve(document, node);
		}

		private SourceLocation EndSourceLocationFor (ExternalType type, LexicalInfo comparisonStart)
		{
			string fullTypeName = type.ActualType.FullName.NormalizedAsCSharpInnerClassName (); // if type has more than one inner class this fails to proper locate it
			int nextNameDelimiter = - 1;
			// Tries the fully qualified name first, then drops one leading namespace segment per
			// pass. "A.B.C" is tried as "A.B.C", then "B.C", then "C". Returns null when no suffix
			// matches.
			do {
				fullTypeName = fullTypeName.Substring (nextNameDelimiter + 1);
				SourceLocation found = doc.EndSourceLocationFor (comparisonStart, fullTypeName);
				if (found != null) return found;
				nextNameDelimiter = fullTypeName.IndexOf ('.');
			} while (nextNameDelimiter != - 1);
			return null;
		}

		#endregion
	}
	
	/// <summary>
	/// Visits only what is needed to find the text position just past the last argument of an
	/// invocation. The result is exclusive: it is one past the last character.
	/// </summary>
	class LastArgumentPositionResolver : FastDepthFirstVisitor
	{
		public LexicalInfo LexicalInfo { 
			get { return at; } 
			private set { at = value; }
		}
		private LexicalInfo at;
		private readonly BooDocument document;
		
		private LastArgumentPositionResolver (BooDocument document)
		{
			this.document = document;
		}
		
		/// <summary>
		/// Resolves last lexical information based on last argument's lexical information in
		/// <paramref name="node">. If <paramref name="node"> doesn't have arguments, the original
		/// lexical information is used as result.
		/// </summary>
		public static LexicalInfo Resolve (BooDocument document, MethodInvocationExpression node)
		{
			LastArgumentPositionResolver resolver = new LastArgumentPositionResolver (document);
			node.Accept (resolver);
			return resolver.LexicalInfo;
		}
		
		
		public override void OnArrayLiteralExpression (ArrayLiteralExpression node)
		{
			base.OnArrayLiteralExpression (node);
			HandleArrayAndListLiteralExpression (node, node.Items, ')');
			// Array literals are parenthesised in the source, so the position goes one past the
			// closing ')'; for an empty one it is past it already.
			if (node.Items.Count > 0) LexicalInfo = FindPositionAfterClosingParenthesis (LexicalInfo);
		}

		public override void OnListLiteralExpression (ListLiteralExpression node)
		{
			HandleArrayAndListLiteralExpression (node, node.Items, ']');
		}

		public override void OnBoolLiteralExpression (BoolLiteralExpression node)
		{
			LexicalInfo = LiteralEndSourceLocation (node);
		}

		public override void OnStringLiteralExpression (StringLiteralExpression node)
		{
			LexicalInfo = LiteralEndSourceLocation (node);
		}

		public override void OnIntegerLiteralExpression (IntegerLiteralExpression node)
		{
			LexicalInfo = LiteralEndSourceLocation (node);
		}

		public override void OnDoubleLiteralExpression (DoubleLiteralExpression node)
		{
			LexicalInfo = LiteralEndSourceLocation (node);
		}

		public override void OnNullLiteralExpression (NullLiteralExpression node)
		{
			LexicalInfo = node.LexicalInfo.OffsetedBy (0, "null".Length);
		}
		
		public override void OnTypeofExpression (TypeofExpression node)
		{
			LexicalInfo = FindPositionAfterClosingParenthesis (node.LexicalInfo);
		}

		public override void OnSelfLiteralExpression (SelfLiteralExpression node)
		{
			LexicalInfo = node.LexicalInfo.OffsetedBy (0, "self".Length);
		}
		
		public override void OnTimeSpanLiteralExpression (TimeSpanLiteralExpression node)
		{
			LexicalInfo = node.LexicalInfo.OffsetedBy (0, node.ToCodeString ().Length);
		}

		public override void OnMemberReferenceExpression (MemberReferenceExpression node)
		{
			LexicalInfo = node.LexicalInfo.OffsetedBy (0, node.Name.Length);
		}

		public override void OnMethodInvocationExpression (MethodInvocationExpression node)
		{
			// Builtin targets such as quotation evaluation have no ordinary argument list, so the
			// call's own start is used.
			if (node.Arguments.Count == 0  || node.Target.Entity != null && node.Target.Entity.EntityType == EntityType.BuiltinFunction) { // method call with no arguments or evaluation of a quotation: $ast(convert)
				LexicalInfo = node.LexicalInfo;
			}
			else {
				// Only the last argument matters. Visiting it sets the position past its end.
				node.Arguments [node.Arguments.Count - 1].Accept (this);
				if (node.Arguments [node.Arguments.Count - 1] is MethodInvocationExpression) {
					// method call can have nested method calls; therefore last argument may either be nested method invocation or something else, and we just want to know position after the nested method call
					LexicalInfo = FindPositionAfterClosingParenthesis (LexicalInfo);
				}
			}
		}

		public override void OnCastExpression (CastExpression node)
		{
			LexicalInfo = FindPositionAfterClosingParenthesis (node.Type.LexicalInfo);
		}

		public override void OnTryCastExpression (TryCastExpression node)
		{
			LexicalInfo = FindPositionAfterClosingParenthesis (node.Type.LexicalInfo);
		}

		public override void OnReferenceExpression (ReferenceExpression node)
		{
			LexicalInfo = node.LexicalInfo.OffsetedBy (0, node.Name.Length);
		}

		private LexicalInfo FindPositionAfterClosingParenthesis (LexicalInfo start)
		{
			return FindPositionAfter (start, ')');
		}
		
		private LexicalInfo FindPositionAfter (LexicalInfo start, char toBeFound)
		{
			SourceLocation end = document.FindNext (start, toBeFound);
			// Returns the column after the found character, which keeps the exclusive convention
			// used by the other handlers.
			return new LexicalInfo (start.FileName, end.Line, end.Column + 1);
		}
		
		private static LexicalInfo LiteralEndSourceLocation (LiteralExpression node)
		{
			// Uses the literal's .NET string form as its source width. This is exact only when the
			// source spelling matches ToString.
			return node.LexicalInfo.OffsetedBy (0, node.ValueObject.ToString ().Length);
		}
		
		private void HandleArrayAndListLiteralExpression (Node node, ExpressionCollection expressionCollection, char lookFor)
		{
			// An empty collection has no item to measure, so the position goes past the closing
			// bracket found from the literal's start.
			if (expressionCollection.Count > 0) expressionCollection[expressionCollection.Count - 1].Accept (this);
			else LexicalInfo = FindPositionAfter (node.LexicalInfo, lookFor);
		}
		
	}
}
