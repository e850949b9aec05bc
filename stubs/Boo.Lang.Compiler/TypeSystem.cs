// Stand-in for the Boo compiler: the entities that the binder attaches to the syntax tree,
// backed by reflection for referenced assemblies and by the tree for the script's own classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem.Reflection;

namespace Boo.Lang.Compiler.TypeSystem
{
	public enum EntityType { Type, Method, Constructor, Field, Property, Local, Parameter, Namespace, BuiltinFunction, Ambiguous, Error }

	public interface IEntity
	{
		string Name { get; }
		string FullName { get; }
		EntityType EntityType { get; }
	}

	public interface ITypedEntity : IEntity
	{
		IType Type { get; }
	}

	/// <summary>
	/// Only BaseType and ElementType are declared here. Boo's IType also offers members such as
	/// GetMembers and IsAssignableFrom, which code built against this interface cannot call.
	/// </summary>
	public interface IType : IEntity
	{
		IType BaseType { get; }
		/// <summary>The element type of an array, else the type itself.</summary>
		IType ElementType { get; }
	}

	public interface IMember : ITypedEntity
	{
		IType DeclaringType { get; }
		bool IsStatic { get; }
	}

	public interface IProperty : IMember {}

	public interface IParameter : ITypedEntity {}

	public interface IMethod : IMember
	{
		IType ReturnType { get; }
		IParameter[] GetParameters();
	}

	public interface IConstructedMethodInfo
	{
		IMethod GenericDefinition { get; }
	}

	public interface IExternalEntity : IEntity
	{
		MemberInfo MemberInfo { get; }
	}

	public class ExternalProperty : IProperty, IExternalEntity
	{
		readonly PropertyInfo property;

		internal ExternalProperty(PropertyInfo property) { this.property = property; }

		public string Name { get { return property.Name; } }
		public string FullName { get { return DeclaringType.FullName + "." + Name; } }
		public EntityType EntityType { get { return EntityType.Property; } }
		public IType Type { get { return ExternalType.For(property.PropertyType); } }
		public IType DeclaringType { get { return ExternalType.For(property.DeclaringType); } }
		public bool IsStatic { get { return (property.GetMethod ?? property.SetMethod).IsStatic; } }
		public MemberInfo MemberInfo { get { return property; } }
	}

	/// <summary>The entity of a type reference that did not resolve.</summary>
	public class Error : IType
	{
		public static readonly Error Default = new Error();
		public string Name { get { return "error"; } }
		public string FullName { get { return Name; } }
		public EntityType EntityType { get { return EntityType.Error; } }
		public IType BaseType { get { return null; } }
		public IType ElementType { get { return this; } }
	}

	/// <summary>
	/// Only two built-in functions exist in this stub. Boo's BuiltinFunction defines further ones.
	/// </summary>
	public class BuiltinFunction : IEntity
	{
		public static readonly BuiltinFunction Eval = new BuiltinFunction("__eval__");
		public static readonly BuiltinFunction InitValueType = new BuiltinFunction("__initobj__");

		BuiltinFunction(string name) { Name = name; }

		public string Name { get; private set; }
		public string FullName { get { return Name; } }
		public EntityType EntityType { get { return EntityType.BuiltinFunction; } }
	}

	/// <summary>Several entities under one name, such as the overloads of a method that is not called.</summary>
	public class Ambiguous : IEntity
	{
		public Ambiguous(IEnumerable<IEntity> entities) { Entities = entities.ToArray(); }

		public IEntity[] Entities { get; private set; }
		public string Name { get { return Entities[0].Name; } }
		public string FullName { get { return Entities[0].FullName; } }
		public EntityType EntityType { get { return EntityType.Ambiguous; } }
	}

	public class NamespaceEntity : IEntity
	{
		public NamespaceEntity(string fullName) { FullName = fullName; }

		public string Name { get { return FullName.Substring(FullName.LastIndexOf('.') + 1); } }
		public string FullName { get; private set; }
		public EntityType EntityType { get { return EntityType.Namespace; } }
	}

	public static class EntityExtensions
	{
		public static bool IsAmbiguous(this IEntity entity)
		{
			return entity != null && entity.EntityType == EntityType.Ambiguous;
		}
	}
}

namespace Boo.Lang.Compiler.TypeSystem.Reflection
{
	public class ExternalType : IType
	{
		static readonly Dictionary<Type, ExternalType> cache = new Dictionary<Type, ExternalType>();
		static readonly Dictionary<Type, string> primitives = new Dictionary<Type, string>
		{
			{ typeof(object), "object" }, { typeof(string), "string" }, { typeof(bool), "bool" }, { typeof(char), "char" },
			{ typeof(byte), "byte" }, { typeof(short), "short" }, { typeof(int), "int" }, { typeof(long), "long" },
			{ typeof(float), "single" }, { typeof(double), "double" }, { typeof(void), "void" }
		};

		ExternalType(Type type) { ActualType = type; }

		/// <summary>One entity per type, so entities compare by reference.</summary>
		public static ExternalType For(Type type)
		{
			if (type == null) return null;
			lock (cache)
			{
				ExternalType existing;
				if (!cache.TryGetValue(type, out existing)) cache[type] = existing = new ExternalType(type);
				return existing;
			}
		}

		internal static Type PrimitiveNamed(string name)
		{
			return primitives.Where(p => p.Value == name).Select(p => p.Key).FirstOrDefault();
		}

		public Type ActualType { get; private set; }
		public string Name { get { return ActualType.Name; } }
		public string FullName
		{
			get
			{
				string name;
				return primitives.TryGetValue(ActualType, out name) ? name : ActualType.FullName ?? ActualType.Name;
			}
		}
		public EntityType EntityType { get { return EntityType.Type; } }
		public IType BaseType { get { return For(ActualType.BaseType); } }
		public IType ElementType { get { return ActualType.IsArray ? For(ActualType.GetElementType()) : this; } }
		public override string ToString() { return FullName; }
	}

	public class ExternalParameter : IParameter
	{
		readonly ParameterInfo parameter;

		internal ExternalParameter(ParameterInfo parameter) { this.parameter = parameter; }

		public string Name { get { return parameter.Name; } }
		public string FullName { get { return Name; } }
		public EntityType EntityType { get { return EntityType.Parameter; } }
		public IType Type { get { return ExternalType.For(parameter.ParameterType); } }
	}

	public class ExternalMethod : IMethod, IExternalEntity, IConstructedMethodInfo
	{
		internal ExternalMethod(MethodBase method) { Method = method; }

		internal MethodBase Method { get; private set; }
		public string Name { get { return Method.Name; } }
		public string FullName { get { return DeclaringType.FullName + "." + Name; } }
		public virtual EntityType EntityType { get { return EntityType.Method; } }
		public IType DeclaringType { get { return ExternalType.For(Method.DeclaringType); } }
		public bool IsStatic { get { return Method.IsStatic; } }
		public virtual IType ReturnType { get { return ExternalType.For(((MethodInfo)Method).ReturnType); } }
		public IType Type { get { return ReturnType; } }
		public MemberInfo MemberInfo { get { return Method; } }
		public IParameter[] GetParameters() { return Method.GetParameters().Select(p => new ExternalParameter(p)).ToArray(); }

		/// <summary>Set for a constructed generic method: its GenericDefinition is the open method.</summary>
		public IConstructedMethodInfo ConstructedInfo
		{
			get { return Method.IsGenericMethod && !Method.IsGenericMethodDefinition ? this : null; }
		}

		IMethod IConstructedMethodInfo.GenericDefinition
		{
			get { return new ExternalMethod(((MethodInfo)Method).GetGenericMethodDefinition()); }
		}
	}

	public class ExternalConstructor : ExternalMethod
	{
		internal ExternalConstructor(ConstructorInfo constructor) : base(constructor) {}

		public override EntityType EntityType { get { return EntityType.Constructor; } }
		public override IType ReturnType { get { return DeclaringType; } }
	}

	public class ExternalField : IMember, IExternalEntity
	{
		readonly FieldInfo info;

		internal ExternalField(FieldInfo field) { info = field; }

		public string Name { get { return info.Name; } }
		public string FullName { get { return DeclaringType.FullName + "." + Name; } }
		public EntityType EntityType { get { return EntityType.Field; } }
		public IType Type { get { return ExternalType.For(info.FieldType); } }
		public IType DeclaringType { get { return ExternalType.For(info.DeclaringType); } }
		public bool IsStatic { get { return info.IsStatic; } }
		public MemberInfo MemberInfo { get { return info; } }
	}
}

namespace Boo.Lang.Compiler.TypeSystem.Internal
{
	public abstract class AbstractInternalType : IType
	{
		protected AbstractInternalType(TypeDefinition typeDefinition) { TypeDefinition = typeDefinition; }

		public TypeDefinition TypeDefinition { get; private set; }
		public string Name { get { return TypeDefinition.Name; } }
		public string FullName { get { return TypeDefinition.FullName; } }
		public EntityType EntityType { get { return EntityType.Type; } }
		public IType BaseType { get; internal set; }
		public IType ElementType { get { return this; } }
		public override string ToString() { return FullName; }
	}

	public class InternalClass : AbstractInternalType
	{
		internal InternalClass(ClassDefinition node) : base(node) {}
	}

	public class InternalMethod : IMethod
	{
		internal InternalMethod(Method node, IType declaringType)
		{
			Node = node;
			DeclaringType = declaringType;
		}

		public Node Node { get; private set; }
		Method Method { get { return (Method)Node; } }
		public string Name { get { return Method.Name; } }
		public string FullName { get { return DeclaringType.FullName + "." + Name; } }
		public EntityType EntityType { get { return EntityType.Method; } }
		public IType DeclaringType { get; private set; }
		public bool IsStatic { get { return Method.IsStatic; } }
		public IType ReturnType { get { return (IType)Method.ReturnType.Entity; } }
		public IType Type { get { return ReturnType; } }
		public IParameter[] GetParameters() { return Method.Parameters.Select(p => (IParameter)p.Entity).ToArray(); }
	}

	public class InternalField : IMember
	{
		internal InternalField(Field node, IType declaringType)
		{
			Node = node;
			DeclaringType = declaringType;
		}

		public Field Node { get; private set; }
		public string Name { get { return Node.Name; } }
		public string FullName { get { return DeclaringType.FullName + "." + Name; } }
		public EntityType EntityType { get { return EntityType.Field; } }
		public IType DeclaringType { get; private set; }
		public bool IsStatic { get { return Node.IsStatic; } }
		public IType Type { get { return (IType)Node.Type.Entity; } }
		/// <summary>A `static final` field initialised with a literal.</summary>
		public bool IsLiteral { get { return Node.IsStatic && Node.IsFinal && Node.Initializer is LiteralExpression; } }
		public object StaticValue { get { return Node.Initializer; } }
	}

	public class InternalLocal : ITypedEntity
	{
		internal InternalLocal(Local node, bool isExplicit)
		{
			Node = node;
			IsExplicit = isExplicit;
		}

		public Local Node { get; private set; }
		public string Name { get { return Node.Name; } }
		public string FullName { get { return Name; } }
		public EntityType EntityType { get { return EntityType.Local; } }
		/// <summary>Declared with `as T`, not by a first assignment.</summary>
		public bool IsExplicit { get; private set; }
		public IType Type { get; internal set; }
	}

	public class InternalParameter : IParameter
	{
		internal InternalParameter(ParameterDeclaration node) { Node = node; }

		public ParameterDeclaration Node { get; private set; }
		public string Name { get { return Node.Name; } }
		public string FullName { get { return Name; } }
		public EntityType EntityType { get { return EntityType.Parameter; } }
		public IType Type { get { return (IType)Node.Type.Entity; } }
	}
}

namespace Boo.Lang.Compiler.TypeSystem.Generics
{
	/// <summary>A constructed generic method of the script's own; this subset of Boo has none, so the binder makes none.</summary>
	public class GenericConstructedMethod
	{
		/// <summary>
		/// No constructor or setter assigns this, so it stays null. Boo's GenericConstructedMethod
		/// is built from its generic definition and type arguments.
		/// </summary>
		public IMethod GenericDefinition { get; private set; }
	}
}
