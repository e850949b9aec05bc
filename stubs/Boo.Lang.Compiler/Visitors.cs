// Stand-in for the Boo compiler: the syntax tree visitors. Each On method visits the node's
// children in source order; overriders call the base method to go on below.
using System.Collections.Generic;
using System.Linq;

namespace Boo.Lang.Compiler.Ast
{
	public class FastDepthFirstVisitor : IAstVisitor
	{
		public void Visit(Node node)
		{
			if (node != null) node.Accept(this);
		}

		protected void Visit(IEnumerable<Node> nodes)
		{
			foreach (var node in nodes.ToList()) Visit(node);
		}

		protected void VisitChildren(Node node) { Visit(node.Children); }

		public virtual void Dispatch(Node node)
		{
			switch (node)
			{
				case CompileUnit n: OnCompileUnit(n); break;
				case Module n: OnModule(n); break;
				case Import n: OnImport(n); break;
				case ClassDefinition n: OnClassDefinition(n); break;
				case Field n: OnField(n); break;
				case Property n: OnProperty(n); break;
				case Method n: OnMethod(n); break;
				case ParameterDeclaration n: OnParameterDeclaration(n); break;
				case Local n: OnLocal(n); break;
				case SimpleTypeReference n: OnSimpleTypeReference(n); break;
				case Block n: OnBlock(n); break;
				case ExpressionStatement n: OnExpressionStatement(n); break;
				case Declaration n: OnDeclaration(n); break;
				case DeclarationStatement n: OnDeclarationStatement(n); break;
				case IfStatement n: OnIfStatement(n); break;
				case ForStatement n: OnForStatement(n); break;
				case ReturnStatement n: OnReturnStatement(n); break;
				case YieldStatement n: OnYieldStatement(n); break;
				case MemberReferenceExpression n: OnMemberReferenceExpression(n); break;
				case ReferenceExpression n: OnReferenceExpression(n); break;
				case GenericReferenceExpression n: OnGenericReferenceExpression(n); break;
				case MethodInvocationExpression n: OnMethodInvocationExpression(n); break;
				case UnaryExpression n: OnUnaryExpression(n); break;
				case BinaryExpression n: OnBinaryExpression(n); break;
				case CastExpression n: OnCastExpression(n); break;
				case TryCastExpression n: OnTryCastExpression(n); break;
				case TypeofExpression n: OnTypeofExpression(n); break;
				case BoolLiteralExpression n: OnBoolLiteralExpression(n); break;
				case IntegerLiteralExpression n: OnIntegerLiteralExpression(n); break;
				case DoubleLiteralExpression n: OnDoubleLiteralExpression(n); break;
				case StringLiteralExpression n: OnStringLiteralExpression(n); break;
				case TimeSpanLiteralExpression n: OnTimeSpanLiteralExpression(n); break;
				case NullLiteralExpression n: OnNullLiteralExpression(n); break;
				case SelfLiteralExpression n: OnSelfLiteralExpression(n); break;
				case ArrayLiteralExpression n: OnArrayLiteralExpression(n); break;
				case ListLiteralExpression n: OnListLiteralExpression(n); break;
				default: VisitChildren(node); break;
			}
		}

		public virtual void OnCompileUnit(CompileUnit node) { VisitChildren(node); }
		public virtual void OnModule(Module node) { VisitChildren(node); }
		public virtual void OnImport(Import node) { VisitChildren(node); }
		public virtual void OnClassDefinition(ClassDefinition node) { VisitChildren(node); }
		public virtual void OnField(Field node) { VisitChildren(node); }
		public virtual void OnProperty(Property node) { VisitChildren(node); }
		public virtual void OnMethod(Method node) { VisitChildren(node); }
		public virtual void OnParameterDeclaration(ParameterDeclaration node) { VisitChildren(node); }
		public virtual void OnLocal(Local node) { VisitChildren(node); }
		public virtual void OnSimpleTypeReference(SimpleTypeReference node) { VisitChildren(node); }
		public virtual void OnBlock(Block node) { VisitChildren(node); }
		public virtual void OnExpressionStatement(ExpressionStatement node) { VisitChildren(node); }
		public virtual void OnDeclaration(Declaration node) { VisitChildren(node); }
		public virtual void OnDeclarationStatement(DeclarationStatement node) { VisitChildren(node); }
		public virtual void OnIfStatement(IfStatement node) { VisitChildren(node); }
		public virtual void OnForStatement(ForStatement node) { VisitChildren(node); }
		public virtual void OnReturnStatement(ReturnStatement node) { VisitChildren(node); }
		public virtual void OnYieldStatement(YieldStatement node) { VisitChildren(node); }
		public virtual void OnMemberReferenceExpression(MemberReferenceExpression node) { VisitChildren(node); }
		public virtual void OnReferenceExpression(ReferenceExpression node) { VisitChildren(node); }
		public virtual void OnGenericReferenceExpression(GenericReferenceExpression node) { VisitChildren(node); }
		public virtual void OnMethodInvocationExpression(MethodInvocationExpression node) { VisitChildren(node); }
		public virtual void OnUnaryExpression(UnaryExpression node) { VisitChildren(node); }
		public virtual void OnBinaryExpression(BinaryExpression node) { VisitChildren(node); }
		public virtual void OnCastExpression(CastExpression node) { VisitChildren(node); }
		public virtual void OnTryCastExpression(TryCastExpression node) { VisitChildren(node); }
		public virtual void OnTypeofExpression(TypeofExpression node) { VisitChildren(node); }
		public virtual void OnBoolLiteralExpression(BoolLiteralExpression node) { VisitChildren(node); }
		public virtual void OnIntegerLiteralExpression(IntegerLiteralExpression node) { VisitChildren(node); }
		public virtual void OnDoubleLiteralExpression(DoubleLiteralExpression node) { VisitChildren(node); }
		public virtual void OnStringLiteralExpression(StringLiteralExpression node) { VisitChildren(node); }
		public virtual void OnTimeSpanLiteralExpression(TimeSpanLiteralExpression node) { VisitChildren(node); }
		public virtual void OnNullLiteralExpression(NullLiteralExpression node) { VisitChildren(node); }
		public virtual void OnSelfLiteralExpression(SelfLiteralExpression node) { VisitChildren(node); }
		public virtual void OnListLiteralExpression(ListLiteralExpression node) { VisitChildren(node); }
		public virtual void OnArrayLiteralExpression(ArrayLiteralExpression node) { VisitChildren(node); }
	}

	/// <summary>Like FastDepthFirstVisitor, and EnterModule decides whether a module's children are visited.</summary>
	public class DepthFirstVisitor : FastDepthFirstVisitor
	{
		/// <summary>
		/// Only modules get an Enter hook in this stub, and there is no LeaveModule. Boo's
		/// DepthFirstVisitor offers Enter and Leave hooks for its node types.
		/// </summary>
		public virtual bool EnterModule(Module node) { return true; }

		public override void OnModule(Module node)
		{
			if (EnterModule(node)) base.OnModule(node);
		}
	}
}
