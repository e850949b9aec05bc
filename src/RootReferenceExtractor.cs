/*
 * Finds the leftmost root of an expression or statement and stores it in Root. Member references
 * and invocations descend into their target, so a.b.c(x) goes from c(x) to a.b.c, then a.b, then
 * a, and Root ends as the reference a. Literals, casts, binary expressions and the listed
 * statements end the search at themselves.
 */
using Boo.Lang.Compiler.Ast;

namespace BooUpdater
{
	internal class RootReferenceExtractor: FastDepthFirstVisitor
	{
		public Node Root;

		/// <summary>
		/// Throws a NullReferenceException if no visit has set Root.
		/// </summary>
		public LexicalInfo LexicalInfo { get { return Root.LexicalInfo; } }

		public override void OnMemberReferenceExpression (MemberReferenceExpression node)
		{
			node.Target.Accept (this);
		}

		public override void OnReferenceExpression (ReferenceExpression node)
		{
			Root = node;
		}
		public override void OnSelfLiteralExpression (SelfLiteralExpression node)
		{
			Root = node;
		}
		
		public override void OnMethodInvocationExpression (MethodInvocationExpression node)
		{
			node.Target.Accept(this);
		}
		
		public override void OnTryCastExpression (TryCastExpression node)
		{
			Root = node;
		}
		
		public override void OnCastExpression (CastExpression node)
		{
			Root = node;
		}
		
		public override void OnExpressionStatement (ExpressionStatement node)
		{
			// Set first so that the statement's expression is the result when the visit below
			// finds no narrower root.
			Root = node.Expression;
			node.Expression.Accept(this);
		}	

		public override void OnBinaryExpression (BinaryExpression node)
		{
			Root = node;
		}		
		
		public override void OnReturnStatement (ReturnStatement node)
		{
			Root = node;
		}		
		
		public override void OnYieldStatement (YieldStatement node)
		{
			Root = node;
		}		
		
		public override void OnIfStatement (IfStatement node)
		{
			Root = node;
		}		
		
		public override void OnForStatement (ForStatement node)
		{
			Root = node;
		}	

		public override void OnStringLiteralExpression (StringLiteralExpression node)
		{
			Root = node;
		}
		
		public override void OnIntegerLiteralExpression (IntegerLiteralExpression node)
		{
			Root = node;
		}
		
		public override void OnBoolLiteralExpression (BoolLiteralExpression node)
		{
			Root = node;
		}	
		
		public override void OnNullLiteralExpression (NullLiteralExpression node)
		{
			Root = node;
		}			
		
		public override void OnListLiteralExpression (ListLiteralExpression node)
		{
			Root = node;
		}

		public override void OnSimpleTypeReference(SimpleTypeReference node)
		{
			// A type reference counts only when nothing else has been found.
			if (Root == null)
				Root = node;
		}
	}
}
