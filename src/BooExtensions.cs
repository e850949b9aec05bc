/*
 * Adds Boo AST and type-system helpers that the updater uses to test expressions and to describe
 * types and members as reference specs. These specs are built from runtime Types for external
 * entities and from AST definitions for internal ones. Several converters move between
 * LexicalInfo, SourceLocation, SourceRange and SourcePosition. The AsReferenceSpec overloads call
 * each other: method specs reuse type specs for declaring and return types, and IsSubTypeOf
 * compares the type spec of each base type with a target spec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;
using Boo.Lang.Compiler.TypeSystem.Internal;
using Boo.Lang.Compiler.TypeSystem.Reflection;

namespace BooUpdater
{
	public static partial class BooExtensions
	{
		/// <summary>
		/// Formats "ReturnTypeName DeclaringTypeFullName::Name(ParamTypeFullName
		/// ParamFullName,...)", with parameters comma-joined and no spaces after commas.
		/// </summary>
		public static string FullMethodName(this IMethod method)
		{
			return string.Format("{0} {1}::{2}({3})", method.ReturnType.Name, method.DeclaringType.FullName, 
			                     method.Name, string.Join(",", method.GetParameters().Select(p => p.Type.FullName + " " + p.FullName)));
		}

		#region Expression related stuff
		
		/// <summary>
		/// Only these six literal node types count; any other node type returns false.
		/// </summary>
		public static bool IsLiteralExpression(this Expression expr)
		{
			switch (expr.NodeType)
			{
				case NodeType.BoolLiteralExpression:
				case NodeType.DoubleLiteralExpression:
				case NodeType.IntegerLiteralExpression:
				case NodeType.RELiteralExpression:
				case NodeType.TimeSpanLiteralExpression:
				case NodeType.StringLiteralExpression:
					return true;
				default:
					return false;
			}			
		}

		/// <summary>
		/// Returns the external type of the second argument only when this node is the builtin eval
		/// function, called with exactly two arguments whose second has an external type; otherwise
		/// null.
		/// </summary>
		public static ExternalType ValueTypeInstantiation(this Node node)
		{
			var parent = node.ParentNode as MethodInvocationExpression;
			
			if (!ReferenceEquals(node.Entity, BuiltinFunction.Eval) 
			 || parent == null || parent.Arguments.Count != 2
			 || !(parent.Arguments[1].ExpressionType is ExternalType)) return null;
 
			return parent.Arguments[1].ExpressionType as ExternalType;
		}
		
		public static bool IsInferredElementType(this Node node)
		{
			// A node with a valid end location was written in the source, so it is not inferred.
			if (node.EndSourceLocation.IsValid) return false;

			var method = node.ParentNode as Method;
			// Only a node used as a method return type, field type or property type can count as
			// inferred.
			if (method != null) return method.ReturnType == node;
			
			var field = node.ParentNode as Field;
			if (field != null) return field.Type == node;
			
			var prop = node.ParentNode as Property;
			if (prop != null) return prop.Type == node;
			
			return false;
		}
		
		public static bool IsCtorInvocation(this Node node)
		{
			var inv = node as MethodInvocationExpression;
			if (inv == null) return false;

			// Decides by the entity bound to the invocation target, not by syntax.
			return inv.Target.Entity.EntityType == EntityType.Constructor;
		}
		
		public static Statement FindRootStatement(this Node node)
		{
			return node.FindParent<Statement>();
		}
		
		/// <summary>
		/// Runs a RootReferenceExtractor over the node and returns the Root it records.
		/// </summary>
		public static Node FindExpressionRoot(this Node node)
		{
			var visitor = new RootReferenceExtractor();
			node.Accept(visitor);
			return visitor.Root;
		}
		
		#endregion
		
		#region AsReferenceSpec

		public static TypeReferenceSpec AsReferenceSpec(this IEntity entity)
		{
			var external = entity as ExternalType;
			
			// External types are described from their runtime Type, internal types from their
			// TypeDefinition, and external constructors from their declaring type. Any other
			// entity gives null.
			if (external != null) return AsTypeReference(external.ActualType);
			
			var internalType = entity as AbstractInternalType;
			if (internalType != null) return TypeReferenceSpecFor(internalType.TypeDefinition);
			
			var constructor = entity as ExternalConstructor;
			if (constructor == null) return null;
			
			var et = (ExternalType) constructor.DeclaringType;				
			return AsTypeReference(et.ActualType);
		}

		public static TypeReferenceSpec AsTypeReference(this Type type)
		{
			var tp = new TypeReferenceSpec(null, type.Namespace, TypeNameWithGenericArgsFrom(type));
			// Each pass replaces DeclaringType rather than nesting it, so for C inside B inside A
			// the result is C with DeclaringType A.
			while (type.DeclaringType != null)
			{
				type = type.DeclaringType;
				tp.DeclaringType = new TypeReferenceSpec(null, type.Namespace, TypeNameWithGenericArgsFrom(type));
			}
			return tp;
		}

		private static string TypeNameWithGenericArgsFrom(Type type)
		{
			// Strips the backtick arity and lists the arguments' normalized full names: List`1
			// closed over Int32 becomes "List<" plus the normalized "System.Int32" plus ">".
			if (!type.IsGenericType) return type.Name;
			
			var simpleTypeName = new StringBuilder(type.Name.Remove(type.Name.IndexOf('`')));
			simpleTypeName.Append("<");
			foreach (var genericArg in type.GetGenericArguments())
			{
				simpleTypeName.Append(genericArg.FullName.NormalizedAsILInnerClassName());
				simpleTypeName.Append(",");
			}	
			
			// Drops the comma appended after the last argument.
			simpleTypeName.Remove(simpleTypeName.Length - 1, 1);
			simpleTypeName.Append(">");
			return simpleTypeName.ToString();
		}				

		private static TypeReferenceSpec TypeReferenceSpecFor(TypeDefinition type)
		{			
			// Namespace is null when the definition has no enclosing namespace. The loop climbs
			// only while the declaring node's entity is a type, again keeping just the outermost
			// one.
			var tp = new TypeReferenceSpec(null, type.EnclosingNamespace == null ? null : type.EnclosingNamespace.Name,  type.Name);
			while (type.DeclaringType != null && type.DeclaringType.Entity.EntityType == EntityType.Type)
			{
				type = type.DeclaringType;
				tp.DeclaringType = new TypeReferenceSpec(null, type.EnclosingNamespace == null ? null : type.EnclosingNamespace.Name,  type.Name);
			}
			return tp;
		}		

		public static MemberReferenceSpec AsReferenceSpec(this IExternalEntity entity)
		{
			// Constructors are not described as members and give the Null spec.
			if (entity.EntityType == EntityType.Constructor) return MemberReferenceSpec.Null;
			
			var declaringType = entity.MemberInfo.DeclaringType;
			
			if (entity.EntityType != EntityType.Method)
			{
				// Non-method members are described from the element type of their type, marked as
				// non-methods with an empty parameter list.
				var propertyEntity = (IMember) entity;
				var returnType = propertyEntity.Type.ElementType;
			
				return new MemberReferenceSpec(declaringType.AsTypeReference(), 
				                               entity.MemberInfo.Name, 
				                               AsReferenceSpec(returnType), 
				                               false,
				                               new string[0]);
			}
			
			var method = (MethodInfo) entity.MemberInfo;
			IList<string> genericArguments = null;
			
			if (method.IsGenericMethod)
			{
				var genericMethod = (ExternalMethod) entity;
				// For a constructed generic method, the generic definition supplies both the
				// generic parameter names and the parameter list used below.
				method = (MethodInfo) ((IExternalEntity) genericMethod.ConstructedInfo.GenericDefinition).MemberInfo;
				genericArguments = method.GetGenericArguments().Select(ga => ga.Name).ToList();
			}

            // Array, by-ref and pointer return types are reduced to their element type.
            var actualReturnType = method.ReturnType.HasElementType ? method.ReturnType.GetElementType() : method.ReturnType;

			return new MemberReferenceSpec(declaringType.AsTypeReference(),
			                               entity.MemberInfo.Name,
			                               actualReturnType.IsGenericParameter ? new TypeReferenceSpec(null, null, actualReturnType.Name) : actualReturnType.AsTypeReference(),
                                           true,
			                               method.GetParameters().Select(p => p.ParameterType.IsGenericParameter || p.ParameterType.IsGenericType ? p.ParameterType.Name : p.ParameterType.FullName.NormalizedAsILInnerClassName()).ToArray())
			                               {
			                               	GenericArguments = genericArguments
			                               };
		}

		public static MemberReferenceSpec AsReferenceSpec(this IMethod entity)
		{
			var external = entity as IExternalEntity;
			// External methods take the IExternalEntity path; external constructors fall through
			// to the Null spec at the end.
			if (external != null && entity.EntityType == EntityType.Method)
			{
				return external.AsReferenceSpec();
			}

			var internalMethod = entity as InternalMethod;
			if (internalMethod != null)
			{
				var method = (Method) internalMethod.Node;
				// A return type that failed to resolve gives the Null spec instead of a partial
				// description.
				if (method.ReturnType.Entity is Error) return MemberReferenceSpec.Null;
				// Parameter types are named by the runtime type's full name when external,
				// otherwise by the internal type definition's full name, both normalized.
				Func<IEntity,string> fullNameExtractor = (IEntity e) => (e is ExternalType ? ((ExternalType)e).ActualType.FullName : ((AbstractInternalType) e).TypeDefinition.FullName).NormalizedAsILInnerClassName();
				
				return new MemberReferenceSpec(method.DeclaringType.Entity.AsReferenceSpec(), 
				                               method.Name, 
				                               method.ReturnType.Entity.AsReferenceSpec(), 
				                               true, 
				                               method.Parameters.Select(p => fullNameExtractor(p.Type.Entity)).ToArray());
			}

		    return MemberReferenceSpec.Null;
		}
		
		#endregion
		
		#region LexicalInfo/SourceLocation/SourceRange stuff
		
		public static LexicalInfo AsLexicalInfo(this SourceLocation self, string fileName = null)
		{
			// A missing file name becomes the empty string.
			return new LexicalInfo(fileName  ?? string.Empty, self.Line, self.Column);
		}
		
		internal static SourceLocation OffsetedBy(this SourceLocation self, int lines, int columns)
		{
			return new SourceLocation(self.Line + lines, self.Column + columns);
		}
		internal static LexicalInfo OffsetedBy(this LexicalInfo self, int lines, int columns)
		{
			return new LexicalInfo(self.FileName, self.Line + lines, self.Column + columns);
		}

		internal static LexicalInfo AtColumn(this LexicalInfo self, int column)
		{
			return new LexicalInfo(self.FileName, self.Line, column);
		}

		internal static SourceLocation AsSourceLocation(this LexicalInfo self)
		{
			return new SourceLocation(self.Line, self.Column);
		}
		
		/// <summary>
		/// Spans from the node's start LexicalInfo to its EndSourceLocation.
		/// </summary>
		internal static SourceRange SourceRange(this Node self)
		{
			return new SourceRange(self.LexicalInfo.Line, self.LexicalInfo.Column, self.EndSourceLocation.Line, self.EndSourceLocation.Column);
		}

		/// <summary>
		/// Stays on one line; column 5 with length 3 ends at column 8.
		/// </summary>
		internal static SourceRange SourceRangeWithLength(this LexicalInfo self, int desiredLength)
		{
			return new SourceRange(self.Line, self.Column, self.Line, self.Column + desiredLength);
		}

		internal static SourcePosition SourcePosition(this Node self)
		{
			return SourcePosition(self.LexicalInfo);
		}

		internal static SourcePosition SourcePosition(this LexicalInfo self)
		{
			return new SourcePosition(self.Line, self.Column);
		}

		internal static SourcePosition SourcePosition(this SourceLocation self)
		{
			return new SourcePosition(self.Line, self.Column);
		}
		
		#endregion
		
		#region Type Hierarchy methods
		
		internal static bool IsSubTypeOf(this IType type, TypeReferenceSpec potentialSuperType)
		{
			// Starts with the type itself, so a type counts as its own subtype, then climbs
			// BaseType until null.
			for (IType t = type; t != null; t = t.BaseType)
			{
				if (t.AsReferenceSpec().Matches(potentialSuperType)) return true;
			}
			return false;
		}
		
		#endregion
	}
}
