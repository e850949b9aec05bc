// Stand-in for the Boo compiler (no package registry serves Boo): the syntax tree of the subset
// of Boo that BooUpdater reads, with the members BooUpdater and this stand-in's parser and binder use.
using System;
using System.Collections.Generic;
using System.Linq;
using Boo.Lang.Compiler.TypeSystem;

namespace Boo.Lang.Compiler.Ast
{
	public class SourceLocation
	{
		public SourceLocation(int line, int column)
		{
			Line = line;
			Column = column;
		}

		public int Line { get; private set; }
		public int Column { get; private set; }
		public bool IsValid { get { return Line > 0 && Column > 0; } }
		public override string ToString() { return "(" + Line + "," + Column + ")"; }
	}

	public class LexicalInfo : SourceLocation
	{
		public LexicalInfo(string fileName, int line, int column) : base(line, column)
		{
			FileName = fileName;
		}

		public LexicalInfo(string fileName) : this(fileName, -1, -1) {}

		public string FileName { get; private set; }
		/// <summary>
		/// Returns the name as given, unlike Boo, where FullPath is the file name resolved to a
		/// full path.
		/// </summary>
		public string FullPath { get { return FileName; } }
		public override string ToString() { return FileName + base.ToString(); }
	}

	public enum NodeType
	{
		CompileUnit, Module, Import, NamespaceDeclaration, ClassDefinition, Field, Property, Method, ParameterDeclaration, Local,
		SimpleTypeReference, Block, ExpressionStatement, DeclarationStatement, Declaration, IfStatement, ForStatement, ReturnStatement, YieldStatement,
		ReferenceExpression, MemberReferenceExpression, GenericReferenceExpression, MethodInvocationExpression, UnaryExpression, BinaryExpression,
		CastExpression, TryCastExpression, TypeofExpression, BoolLiteralExpression, IntegerLiteralExpression, DoubleLiteralExpression,
		StringLiteralExpression, NullLiteralExpression, SelfLiteralExpression, TimeSpanLiteralExpression, RELiteralExpression,
		ListLiteralExpression, ArrayLiteralExpression
	}

	/// <summary>Dispatches a node to the visitor's On method for its kind.</summary>
	public interface IAstVisitor
	{
		/// <summary>
		/// Boo's IAstVisitor declares one On method per node kind, and each node's Accept calls its
		/// own. Here every node goes through this single Dispatch.
		/// </summary>
		void Dispatch(Node node);
	}

	public abstract class Node
	{
		Dictionary<object, object> annotations;

		public LexicalInfo LexicalInfo { get; set; }
		/// <summary>The node's last character; invalid (line -1) until the parser or a fix-up sets it.</summary>
		public SourceLocation EndSourceLocation { get; set; } = new SourceLocation(-1, -1);
		/// <summary>
		/// Set only by SetParents. In Boo, assigning a child to a node's property or collection
		/// sets its parent at once.
		/// </summary>
		public Node ParentNode { get; internal set; }
		public IEntity Entity { get; set; }
		public NodeType NodeType { get { return Enum.Parse<NodeType>(GetType().Name); } }
		/// <summary>The code as written, set by the parser (or the binder for the nodes it makes).</summary>
		internal string Code;

		/// <summary>The child nodes in source order; nulls are skipped by the visitors.</summary>
		internal virtual IEnumerable<Node> Children { get { return Enumerable.Empty<Node>(); } }

		public object this[object key]
		{
			get
			{
				object value = null;
				if (annotations != null) annotations.TryGetValue(key, out value);
				return value;
			}
		}

		public void Annotate(object key) { Annotate(key, key); }

		public void Annotate(object key, object value)
		{
			if (annotations == null) annotations = new Dictionary<object, object>();
			annotations[key] = value;
		}

		public bool ContainsAnnotation(object key) { return annotations != null && annotations.ContainsKey(key); }

		public void Accept(IAstVisitor visitor) { visitor.Dispatch(this); }

		/// <summary>
		/// Gives the stored source text or the type name. Boo's ToCodeString, and ToString with it,
		/// print the node from the tree instead.
		/// </summary>
		public string ToCodeString() { return ToString(); }

		public override string ToString() { return Code ?? GetType().Name; }

		/// <summary>Sets ParentNode on every node below root.</summary>
		internal static void SetParents(Node root)
		{
			foreach (var child in root.Children)
			{
				if (child == null) continue;
				child.ParentNode = root;
				SetParents(child);
			}
		}

		internal static IEnumerable<Node> Join(params object[] parts)
		{
			foreach (var part in parts)
			{
				if (part is Node node) yield return node;
				else if (part is IEnumerable<Node> nodes) foreach (var n in nodes) yield return n;
			}
		}
	}

	public class CompileUnit : Node
	{
		public List<Module> Modules { get; } = new List<Module>();
		internal override IEnumerable<Node> Children { get { return Modules; } }
	}

	public class Module : Node
	{
		public string FileName { get; set; }
		public List<Import> Imports { get; } = new List<Import>();
		public List<TypeDefinition> Members { get; } = new List<TypeDefinition>();
		internal override IEnumerable<Node> Children { get { return Join(Imports, Members); } }
	}

	public class Import : Node
	{
		public string Namespace { get; set; }
	}

	public class NamespaceDeclaration : Node
	{
		public string Name { get; set; }
	}

	public abstract class TypeMember : Node
	{
		public string Name { get; set; }
		public TypeDefinition DeclaringType { get; set; }
		public bool IsStatic { get; set; }
	}

	public abstract class TypeDefinition : TypeMember
	{
		public NamespaceDeclaration EnclosingNamespace { get; set; }
		/// <summary>
		/// Joins only the names of enclosing types. Boo's TypeDefinition.FullName also prefixes the
		/// enclosing namespace.
		/// </summary>
		public string FullName { get { return DeclaringType == null ? Name : DeclaringType.FullName + "." + Name; } }
		public List<TypeReference> BaseTypes { get; } = new List<TypeReference>();
		public List<TypeMember> Members { get; } = new List<TypeMember>();
		internal override IEnumerable<Node> Children { get { return Join(BaseTypes, Members); } }
	}

	public class ClassDefinition : TypeDefinition {}

	public class Field : TypeMember
	{
		public TypeReference Type { get; set; }
		public Expression Initializer { get; set; }
		public bool IsFinal { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Type, Initializer); } }
	}

	public class Property : TypeMember
	{
		public TypeReference Type { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Type); } }
	}

	public class Method : TypeMember
	{
		public List<ParameterDeclaration> Parameters { get; } = new List<ParameterDeclaration>();
		public TypeReference ReturnType { get; set; }
		public Block Body { get; set; }
		public List<Local> Locals { get; } = new List<Local>();
		internal override IEnumerable<Node> Children { get { return Join(Parameters, ReturnType, Body, Locals); } }
	}

	public class ParameterDeclaration : Node
	{
		public string Name { get; set; }
		public TypeReference Type { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Type); } }
	}

	public class Local : Node
	{
		public string Name { get; set; }
	}

	public abstract class TypeReference : Node {}

	/// <summary>A type written by name, possibly qualified: `int`, `GUIText`, `UnityEngine.UI.Text`.</summary>
	public class SimpleTypeReference : TypeReference
	{
		public string Name { get; set; }
	}

	public abstract class Statement : Node {}

	public class Block : Statement
	{
		public List<Statement> Statements { get; } = new List<Statement>();
		public Statement LastStatement { get { return Statements.LastOrDefault(); } }
		internal override IEnumerable<Node> Children { get { return Statements; } }
	}

	public class ExpressionStatement : Statement
	{
		public Expression Expression { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Expression); } }
	}

	/// <summary>A name with an optional type: the variable of a `for`, or of a local declaration.</summary>
	public class Declaration : Node
	{
		public string Name { get; set; }
		public TypeReference Type { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Type); } }
	}

	/// <summary>`x as T [= e]`, as parsed; the binder turns it into a Local and an assignment.</summary>
	public class DeclarationStatement : Statement
	{
		public Declaration Declaration { get; set; }
		public Expression Initializer { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Declaration, Initializer); } }
	}

	public class IfStatement : Statement
	{
		public Expression Condition { get; set; }
		public Block TrueBlock { get; set; }
		public Block FalseBlock { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Condition, TrueBlock, FalseBlock); } }
	}

	public class ForStatement : Statement
	{
		public Declaration Declaration { get; set; }
		public Expression Iterator { get; set; }
		public Block Block { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Declaration, Iterator, Block); } }
	}

	public class ReturnStatement : Statement
	{
		public Expression Expression { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Expression); } }
	}

	public class YieldStatement : Statement
	{
		public Expression Expression { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Expression); } }
	}

	public abstract class Expression : Node
	{
		public IType ExpressionType { get; set; }
	}

	public class ExpressionCollection : List<Expression>
	{
		public Expression Last { get { return Count == 0 ? null : this[Count - 1]; } }
	}

	public class ReferenceExpression : Expression
	{
		public string Name { get; set; }
	}

	public class MemberReferenceExpression : ReferenceExpression
	{
		public Expression Target { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Target); } }
	}

	/// <summary>`Target[of T, ...]`.</summary>
	public class GenericReferenceExpression : Expression
	{
		public Expression Target { get; set; }
		public List<TypeReference> GenericArguments { get; } = new List<TypeReference>();
		internal override IEnumerable<Node> Children { get { return Join(Target, GenericArguments); } }
	}

	public class MethodInvocationExpression : Expression
	{
		public Expression Target { get; set; }
		public ExpressionCollection Arguments { get; } = new ExpressionCollection();
		internal override IEnumerable<Node> Children { get { return Join(Target, Arguments); } }
	}

	/// <summary>`-e`, `not e`, `!e`, `~e`.</summary>
	public class UnaryExpression : Expression
	{
		public string Operator { get; set; }
		public Expression Operand { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Operand); } }
	}

	/// <summary>Operators as written (`+`, `==`, `and`, ...); `=` and the compound assignments included.</summary>
	public class BinaryExpression : Expression
	{
		public string Operator { get; set; }
		public Expression Left { get; set; }
		public Expression Right { get; set; }
		public bool IsAssignment { get { return Operator == "=" || Operator.Length == 2 && Operator[1] == '=' && "+-*/%".IndexOf(Operator[0]) >= 0; } }
		internal override IEnumerable<Node> Children { get { return Join(Left, Right); } }
	}

	/// <summary>`cast(Type, Target)`.</summary>
	public class CastExpression : Expression
	{
		public TypeReference Type { get; set; }
		public Expression Target { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Type, Target); } }
	}

	/// <summary>`Target as Type`.</summary>
	public class TryCastExpression : Expression
	{
		public Expression Target { get; set; }
		public TypeReference Type { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Target, Type); } }
	}

	public class TypeofExpression : Expression
	{
		public TypeReference Type { get; set; }
		internal override IEnumerable<Node> Children { get { return Join(Type); } }
	}

	public abstract class LiteralExpression : Expression
	{
		public virtual object ValueObject { get { return null; } }
	}

	public class BoolLiteralExpression : LiteralExpression
	{
		public bool Value { get; set; }
		public override object ValueObject { get { return Value; } }
	}

	public class IntegerLiteralExpression : LiteralExpression
	{
		public long Value { get; set; }
		public override object ValueObject { get { return Value; } }
	}

	public class DoubleLiteralExpression : LiteralExpression
	{
		public double Value { get; set; }
		public bool IsSingle { get; set; }
		public override object ValueObject { get { return Value; } }
	}

	public class StringLiteralExpression : LiteralExpression
	{
		public string Value { get; set; }
		public override object ValueObject { get { return Value; } }
	}

	public class TimeSpanLiteralExpression : LiteralExpression
	{
		public TimeSpan Value { get; set; }
		public override object ValueObject { get { return Value; } }
	}

	public class NullLiteralExpression : LiteralExpression {}

	public class SelfLiteralExpression : LiteralExpression {}

	/// <summary>`[a, b]`.</summary>
	public class ListLiteralExpression : LiteralExpression
	{
		public ExpressionCollection Items { get; } = new ExpressionCollection();
		internal override IEnumerable<Node> Children { get { return Items; } }
	}

	/// <summary>`(a, b)`.</summary>
	public class ArrayLiteralExpression : ListLiteralExpression {}
}
