// Stand-in for the Boo compiler: name resolution and binding. Attaches entities and expression
// types to the parsed tree, reporting what does not resolve as compiler errors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem.Internal;
using Boo.Lang.Compiler.TypeSystem.Reflection;
using Module = Boo.Lang.Compiler.Ast.Module;

namespace Boo.Lang.Compiler.TypeSystem
{
	/// <summary>Finds types and namespaces among the script's classes, the references and the core library.</summary>
	public class NameResolutionService
	{
		readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
		readonly HashSet<string> namespaces = new HashSet<string>();
		internal readonly Dictionary<string, AbstractInternalType> UserTypes = new Dictionary<string, AbstractInternalType>();

		internal NameResolutionService(IEnumerable<Assembly> references)
		{
			foreach (var assembly in references.Concat(new[] { typeof(object).Assembly }))
			{
				foreach (var type in assembly.GetExportedTypes())
				{
					if (!types.ContainsKey(type.FullName)) types[type.FullName] = type;
					for (var ns = type.Namespace; !string.IsNullOrEmpty(ns); ns = ns.Contains('.') ? ns.Substring(0, ns.LastIndexOf('.')) : null)
						namespaces.Add(ns);
				}
			}
		}

		/// <summary>A type by its full name, or null.</summary>
		public IEntity ResolveQualifiedName(string fullName)
		{
			AbstractInternalType userType;
			if (UserTypes.TryGetValue(fullName, out userType)) return userType;
			Type type;
			return types.TryGetValue(fullName, out type) ? ExternalType.For(type) : null;
		}

		/// <summary>A type or namespace written as `name` in a module with the given imports, or null.</summary>
		internal IEntity Resolve(string name, IEnumerable<string> imports)
		{
			var primitive = ExternalType.PrimitiveNamed(name);
			if (primitive != null) return ExternalType.For(primitive);
			var found = ResolveQualifiedName(name) ?? imports.Select(ns => ResolveQualifiedName(ns + "." + name)).FirstOrDefault(e => e != null);
			if (found != null) return found;
			return namespaces.Contains(name) ? new NamespaceEntity(name) : null;
		}

		internal IEntity ResolveMember(NamespaceEntity ns, string name)
		{
			return Resolve(ns.FullName + "." + name, Enumerable.Empty<string>());
		}
	}

	/// <summary>Binds a compile unit: classes first, then member signatures, then bodies.</summary>
	internal class Binder
	{
		const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
		readonly CompilerContext context;
		readonly NameResolutionService names;
		List<string> imports;
		AbstractInternalType currentType;
		Method currentMethod;
		Dictionary<string, ITypedEntity> scope;

		internal Binder(CompilerContext context)
		{
			this.context = context;
			names = context.NameResolutionService;
		}

		internal void Run()
		{
			var modules = context.CompileUnit.Modules;
			foreach (var cd in modules.SelectMany(m => m.Members).OfType<ClassDefinition>())
				names.UserTypes[cd.FullName] = (AbstractInternalType)(cd.Entity = new InternalClass(cd));
			foreach (var module in modules) ForEachClass(module, BindSignatures);
			foreach (var module in modules) ForEachClass(module, BindBodies);
			Node.SetParents(context.CompileUnit);
		}

		void ForEachClass(Module module, Action<TypeDefinition> action)
		{
			imports = module.Imports.Select(i => i.Namespace).ToList();
			foreach (var type in module.Members)
			{
				currentType = (AbstractInternalType)type.Entity;
				action(type);
			}
		}

		void BindSignatures(TypeDefinition type)
		{
			foreach (var baseType in type.BaseTypes) ResolveType(baseType);
			currentType.BaseType = type.BaseTypes.Select(t => t.Entity).OfType<IType>().FirstOrDefault(t => !(t is Error)) ?? ExternalType.For(typeof(object));
			foreach (var field in type.Members.OfType<Field>())
			{
				field.Entity = new InternalField(field, currentType);
				if (field.Type != null) ResolveType(field.Type);
			}
			foreach (var method in type.Members.OfType<Method>())
			{
				method.Entity = new InternalMethod(method, currentType);
				foreach (var parameter in method.Parameters)
				{
					parameter.Entity = new InternalParameter(parameter);
					if (parameter.Type == null) parameter.Type = Inferred(parameter, typeof(object));
					else ResolveType(parameter.Type);
				}
				if (method.ReturnType != null) ResolveType(method.ReturnType);
				else method.ReturnType = Inferred(method, ReturnsValue(method.Body) ? typeof(object) : typeof(void));
			}
		}

		void BindBodies(TypeDefinition type)
		{
			scope = new Dictionary<string, ITypedEntity>();
			currentMethod = null;
			foreach (var field in type.Members.OfType<Field>().Where(f => f.Initializer != null))
			{
				field.Initializer = Bind(field.Initializer);
				if (field.Type == null) field.Type = Inferred(field, field.Initializer.ExpressionType);
			}
			foreach (var method in type.Members.OfType<Method>())
			{
				currentMethod = method;
				scope = method.Parameters.ToDictionary(p => p.Name, p => (ITypedEntity)p.Entity);
				BindBlock(method.Body);
				// Only the first return with a value, found depth first, sets an inferred return
				// type here; Boo's compiler weighs every return statement.
				var returned = FindReturn(method.Body);
				if (!method.ReturnType.EndSourceLocation.IsValid && returned != null && returned.ExpressionType != null)
					method.ReturnType.Entity = returned.ExpressionType;
			}
		}

		static bool ReturnsValue(Node node)
		{
			return node is ReturnStatement r && r.Expression != null || node is YieldStatement || node.Children.Any(c => c != null && ReturnsValue(c));
		}

		static Expression FindReturn(Node node)
		{
			if (node is ReturnStatement r && r.Expression != null) return r.Expression;
			return node.Children.Where(c => c != null).Select(FindReturn).FirstOrDefault(e => e != null);
		}

		/// <summary>A type the script does not write: it has no end location.</summary>
		static SimpleTypeReference Inferred(Node owner, object type)
		{
			var entity = type as IType ?? ExternalType.For(type as Type ?? typeof(object));
			return new SimpleTypeReference { Name = entity.FullName, Entity = entity, LexicalInfo = owner.LexicalInfo, Code = entity.FullName };
		}

		void ResolveType(TypeReference reference)
		{
			var simple = (SimpleTypeReference)reference;
			var entity = names.Resolve(simple.Name, imports) as IType;
			if (entity == null) ReportError(reference, "The type '" + simple.Name + "' could not be resolved.");
			else CheckObsolete(reference, entity);
			reference.Entity = entity ?? Error.Default;
		}

		void ReportError(Node node, string message)
		{
			context.Errors.Add(new CompilerError(node.LexicalInfo, message));
		}

		void CheckObsolete(Node node, IEntity entity)
		{
			var member = entity is ExternalType t ? t.ActualType : (entity as IExternalEntity)?.MemberInfo;
			var obsolete = member?.GetCustomAttribute<ObsoleteAttribute>(false);
			// An obsolete member whose attribute is not an error passes without any report here;
			// Boo's compiler reports it as a warning.
			if (obsolete != null && obsolete.IsError) ReportError(node, "'" + entity.FullName + "' is obsolete. " + obsolete.Message);
		}

		#region Statements

		void BindBlock(Block block)
		{
			if (block == null) return;
			var statements = block.Statements;
			for (int i = 0; i < statements.Count; i++)
			{
				var declaration = statements[i] as DeclarationStatement;
				if (declaration == null)
				{
					BindStatement(statements[i]);
					continue;
				}
				var assignment = DeclareExplicitLocal(declaration);
				if (assignment == null) statements.RemoveAt(i--);
				else statements[i] = assignment;
			}
		}

		void BindStatement(Statement statement)
		{
			switch (statement)
			{
				case ExpressionStatement s: s.Expression = Bind(s.Expression); break;
				case ReturnStatement s: if (s.Expression != null) s.Expression = Bind(s.Expression); break;
				case YieldStatement s: if (s.Expression != null) s.Expression = Bind(s.Expression); break;
				case IfStatement s:
					s.Condition = Bind(s.Condition);
					BindBlock(s.TrueBlock);
					BindBlock(s.FalseBlock);
					break;
				case ForStatement s:
					s.Iterator = Bind(s.Iterator);
					var local = DeclareLocal(s.Declaration.Name, s.Declaration.LexicalInfo, false, ElementTypeOf(s.Iterator.ExpressionType));
					s.Declaration.Entity = local;
					BindBlock(s.Block);
					break;
			}
		}

		/// <summary>`x as T [= e]` becomes a Local of the method and, with an initializer, the statement `x = e`.</summary>
		Statement DeclareExplicitLocal(DeclarationStatement statement)
		{
			var declaration = statement.Declaration;
			ResolveType(declaration.Type);
			var local = DeclareLocal(declaration.Name, declaration.LexicalInfo, true, (IType)declaration.Type.Entity);
			if (statement.Initializer == null) return null;
			var name = new ReferenceExpression { Name = declaration.Name, LexicalInfo = declaration.LexicalInfo, Code = declaration.Name, Entity = local, ExpressionType = local.Type,
				EndSourceLocation = new SourceLocation(declaration.LexicalInfo.Line, declaration.LexicalInfo.Column + declaration.Name.Length - 1) };
			var assignment = new BinaryExpression { Operator = "=", Left = name, Right = Bind(statement.Initializer), LexicalInfo = statement.Initializer.LexicalInfo,
				EndSourceLocation = statement.EndSourceLocation, Code = statement.Code };
			assignment.ExpressionType = local.Type;
			return new ExpressionStatement { Expression = assignment, LexicalInfo = statement.LexicalInfo, EndSourceLocation = statement.EndSourceLocation, Code = statement.Code };
		}

		InternalLocal DeclareLocal(string name, LexicalInfo at, bool isExplicit, IType type)
		{
			var node = new Local { Name = name, LexicalInfo = at, Code = name };
			var local = new InternalLocal(node, isExplicit) { Type = type };
			node.Entity = local;
			currentMethod.Locals.Add(node);
			scope[name] = local;
			return local;
		}

		static IType ElementTypeOf(IType type)
		{
			var external = type as ExternalType;
			if (external == null) return ExternalType.For(typeof(object));
			if (external.ActualType.IsArray) return external.ElementType;
			var enumerable = external.ActualType.GetInterfaces().Concat(new[] { external.ActualType })
				.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
			return ExternalType.For(enumerable == null ? typeof(object) : enumerable.GetGenericArguments()[0]);
		}

		#endregion

		#region Expressions

		Expression Bind(Expression expression)
		{
			switch (expression)
			{
				case MemberReferenceExpression e: BindMemberReference(e); break;
				case ReferenceExpression e: return BindName(e);
				case MethodInvocationExpression e: BindInvocation(e); break;
				case GenericReferenceExpression e: BindGenericReference(e, null); break;
				case BinaryExpression e: BindBinary(e); break;
				case UnaryExpression e:
					e.Operand = Bind(e.Operand);
					e.ExpressionType = e.Operator == "not" || e.Operator == "!" ? Type(typeof(bool)) : e.Operand.ExpressionType;
					break;
				case CastExpression e:
					ResolveType(e.Type);
					e.Target = Bind(e.Target);
					e.ExpressionType = e.Type.Entity as IType;
					break;
				case TryCastExpression e:
					e.Target = Bind(e.Target);
					ResolveType(e.Type);
					e.ExpressionType = e.Type.Entity as IType;
					break;
				case TypeofExpression e:
					ResolveType(e.Type);
					e.ExpressionType = Type(typeof(Type));
					break;
				case ListLiteralExpression e:
					for (int i = 0; i < e.Items.Count; i++) e.Items[i] = Bind(e.Items[i]);
					var itemTypes = e.Items.Select(item => item.ExpressionType).Distinct().ToList();
					var itemType = itemTypes.Count == 1 && itemTypes[0] is ExternalType single ? single.ActualType : typeof(object);
					// A list literal is typed List<object> here, whereas Boo gives it the type
					// Boo.Lang.List.
					e.ExpressionType = Type(e is ArrayLiteralExpression ? itemType.MakeArrayType() : typeof(List<object>));
					break;
				case SelfLiteralExpression e: e.ExpressionType = currentType; break;
				case StringLiteralExpression e: e.ExpressionType = Type(typeof(string)); break;
				case BoolLiteralExpression e: e.ExpressionType = Type(typeof(bool)); break;
				case IntegerLiteralExpression e: e.ExpressionType = Type(e.Value > int.MaxValue || e.Value < int.MinValue ? typeof(long) : typeof(int)); break;
				case DoubleLiteralExpression e: e.ExpressionType = Type(e.IsSingle ? typeof(float) : typeof(double)); break;
				case LiteralExpression e: e.ExpressionType = Type(typeof(object)); break;
			}
			return expression;
		}

		static IType Type(Type type) { return ExternalType.For(type); }

		void BindBinary(BinaryExpression e)
		{
			e.Right = Bind(e.Right);
			var name = e.Left as ReferenceExpression;
			if (e.Operator == "=" && name != null && !(name is MemberReferenceExpression) && currentMethod != null && Lookup(name.Name) == null && MembersOf(currentType, name.Name).Count == 0)
			{
				var local = DeclareLocal(name.Name, name.LexicalInfo, false, e.Right.ExpressionType ?? Type(typeof(object)));
				name.Entity = local;
				name.ExpressionType = local.Type;
			}
			else e.Left = Bind(e.Left);
			e.ExpressionType = ResultType(e.Operator, e.Left.ExpressionType, e.Right.ExpressionType);
		}

		static readonly Type[] numeric = { typeof(byte), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double) };

		static IType ResultType(string op, IType left, IType right)
		{
			if (op.EndsWith("=") && op != "==" && op != "!=" && op != "<=" && op != ">=") return left;
			if (new[] { "==", "!=", "<", ">", "<=", ">=", "is", "and", "or", "&&", "||" }.Contains(op)) return Type(typeof(bool));
			var l = (left as ExternalType)?.ActualType;
			var r = (right as ExternalType)?.ActualType;
			if (op == "+" && (l == typeof(string) || r == typeof(string))) return Type(typeof(string));
			int li = Array.IndexOf(numeric, l), ri = Array.IndexOf(numeric, r);
			return li >= 0 && ri >= 0 ? Type(numeric[Math.Max(Math.Max(li, ri), 2)]) : left;
		}

		ITypedEntity Lookup(string name)
		{
			ITypedEntity entity;
			return scope.TryGetValue(name, out entity) ? entity : null;
		}

		/// <summary>A plain name: a local or parameter, a member of the class or its bases, a type or a namespace.</summary>
		Expression BindName(ReferenceExpression e)
		{
			var local = Lookup(e.Name);
			if (local != null)
			{
				e.Entity = local;
				e.ExpressionType = local.Type;
				return e;
			}
			var members = MembersOf(currentType, e.Name);
			if (members.Count > 0)
			{
				var declaring = ((IMember)members[0]).DeclaringType;
				if (declaring == currentType) return SetMember(e, members);
				// An inherited member: `self.name`, or `Type.name` for a static one, sharing the name's position.
				Expression target = ((IMember)members[0]).IsStatic
					? new ReferenceExpression { Name = declaring.Name, Entity = declaring, ExpressionType = declaring, Code = declaring.Name }
					: new SelfLiteralExpression { ExpressionType = currentType, Code = "self" };
				target.LexicalInfo = e.LexicalInfo;
				var member = new MemberReferenceExpression { Name = e.Name, Target = target, LexicalInfo = e.LexicalInfo, EndSourceLocation = e.EndSourceLocation, Code = e.Code };
				return SetMember(member, members);
			}
			var type = names.Resolve(e.Name, imports);
			if (type == null) ReportError(e, "Unknown identifier: '" + e.Name + "'.");
			else CheckObsolete(e, type);
			e.Entity = type;
			e.ExpressionType = type as IType;
			return e;
		}

		void BindMemberReference(MemberReferenceExpression e)
		{
			e.Target = Bind(e.Target);
			if (e.Target.Entity is NamespaceEntity ns)
			{
				e.Entity = names.ResolveMember(ns, e.Name);
				if (e.Entity == null) ReportError(e, "'" + e.Name + "' is not a member of '" + ns.FullName + "'.");
				else CheckObsolete(e, e.Entity);
				e.ExpressionType = e.Entity as IType;
				return;
			}
			var type = e.Target.ExpressionType;
			if (type == null) return;
			var members = MembersOf(type, e.Name);
			if (members.Count == 0) ReportError(e, "'" + e.Name + "' is not a member of '" + type.FullName + "'.");
			else SetMember(e, members);
		}

		/// <summary>A field or property binds here; methods get their overload chosen by the call, else stay ambiguous.</summary>
		Expression SetMember(Expression e, List<IEntity> members)
		{
			e.Entity = members.Count == 1 ? members[0] : new Ambiguous(members);
			if (members.Count == 1 && !(members[0] is IMethod))
			{
				e.ExpressionType = ((ITypedEntity)members[0]).Type;
				CheckObsolete(e, members[0]);
			}
			return e;
		}

		/// <summary>The members of a type named `name`, those of the most derived type first.</summary>
		static List<IEntity> MembersOf(IType type, string name)
		{
			var result = new List<IEntity>();
			for (var t = type; t != null && result.Count == 0; t = t.BaseType)
			{
				if (t is AbstractInternalType internalType)
					result.AddRange(internalType.TypeDefinition.Members.Where(m => m.Name == name).Select(m => m.Entity));
				else if (t is ExternalType external)
				{
					foreach (var member in external.ActualType.GetMember(name, AllMembers | BindingFlags.DeclaredOnly))
					{
						if (member is MethodInfo method) result.Add(new ExternalMethod(method));
						else if (member is PropertyInfo property) result.Add(new ExternalProperty(property));
						else if (member is FieldInfo field) result.Add(new ExternalField(field));
					}
				}
			}
			return result;
		}

		void BindInvocation(MethodInvocationExpression e)
		{
			for (int i = 0; i < e.Arguments.Count; i++) e.Arguments[i] = Bind(e.Arguments[i]);
			if (e.Target is GenericReferenceExpression generic) BindGenericReference(generic, e.Arguments);
			else e.Target = Bind(e.Target);
			var target = e.Target.Entity;
			IEnumerable<IEntity> candidates;
			if (target is IType type && type is ExternalType external)
				candidates = external.ActualType.GetConstructors().Select(c => (IEntity)new ExternalConstructor(c));
			else if (target is IType)
			{
				e.ExpressionType = (IType)target;
				return;
			}
			else candidates = target is Ambiguous ambiguous ? ambiguous.Entities : target is IMethod ? new[] { target } : null;
			if (candidates == null)
			{
				if (target != null) ReportError(e, "'" + e.Target + "' cannot be called.");
				return;
			}
			var chosen = ChooseOverload(candidates.OfType<IMethod>(), e.Arguments);
			if (chosen == null)
			{
				ReportError(e, "No overload of '" + e.Target + "' takes these arguments.");
				return;
			}
			e.Target.Entity = chosen;
			CheckObsolete(e.Target, chosen);
			e.ExpressionType = chosen.ReturnType;
		}

		/// <summary>By argument count, then by how well the argument types fit (a number fits any numeric parameter, null any reference type).</summary>
		static IMethod ChooseOverload(IEnumerable<IMethod> candidates, IList<Expression> arguments)
		{
			IMethod best = null;
			int bestScore = -1;
			foreach (var candidate in candidates)
			{
				var parameters = candidate.GetParameters();
				if (parameters.Length != arguments.Count) continue;
				int score = 0;
				for (int i = 0; i < parameters.Length && score >= 0; i++)
				{
					var fit = Fit(arguments[i], parameters[i].Type);
					score = fit < 0 ? -1 : score + fit;
				}
				// Only a strictly higher score replaces the best, so on a tie the earlier
				// candidate wins silently; Boo's compiler reports an ambiguous reference instead.
				if (score > bestScore)
				{
					best = candidate;
					bestScore = score;
				}
			}
			return best;
		}

		static int Fit(Expression argument, IType parameter)
		{
			var argType = argument.ExpressionType;
			if (argType == null || argType == parameter) return 3;
			var p = (parameter as ExternalType)?.ActualType;
			if (argument is NullLiteralExpression) return p == null || !p.IsValueType ? 2 : -1;
			for (var t = argType; t != null; t = t.BaseType) if (t == parameter) return 2;
			var a = (argType as ExternalType)?.ActualType;
			if (p == null || a == null) return -1;
			if (p.IsAssignableFrom(a)) return 2;
			return numeric.Contains(a) && numeric.Contains(p) ? 1 : -1;
		}

		/// <summary>`M[of T]`: the generic definitions of the group with as many type parameters (and, called, parameters) construct the method.</summary>
		void BindGenericReference(GenericReferenceExpression e, IList<Expression> arguments)
		{
			e.Target = Bind(e.Target);
			foreach (var argument in e.GenericArguments) ResolveType(argument);
			var typeArguments = e.GenericArguments.Select(a => (a.Entity as ExternalType)?.ActualType).ToArray();
			var group = e.Target.Entity is Ambiguous ambiguous ? ambiguous.Entities : new[] { e.Target.Entity };
			var definition = group.OfType<ExternalMethod>().Select(m => m.MemberInfo as MethodInfo)
				.FirstOrDefault(m => m != null && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == typeArguments.Length
					&& (arguments == null || m.GetParameters().Length == arguments.Count));
			if (definition == null || typeArguments.Contains(null))
			{
				if (e.Target.Entity != null) ReportError(e, "'" + e.Target + "' has no generic version for these type arguments.");
				return;
			}
			e.Entity = new ExternalMethod(definition.MakeGenericMethod(typeArguments));
		}

		#endregion
	}
}
