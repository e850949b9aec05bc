/*
 * Holds the rules the updater works from, plus the specs used to name types and members in them.
 * The host fills the settable lists of ConfigurationProvider, and updaters read the same lists
 * through IConfigurationProvider as plain sequences. A configured MemberReferenceSpec or
 * TypeReferenceSpec is compared with one built from the code, with the configured spec calling
 * Matches on the other. The replacement, removal and signature configs pair such a source spec
 * with a target, a property type or argument indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
	public interface IConfigurationProvider
	{
		IEnumerable<PropertyReplacementConfig> PropertiesToReplace { get; }
		IEnumerable<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; }
		IEnumerable<MemberReferenceReplacementConfig> MethodRetargets { get; }
		IEnumerable<TypeReferenceUpdateConfig> TypesToReplace { get; }
		IEnumerable<StringBasedMethodReplacerConfig> StringBasedMethodsToReplace { get; }
		IEnumerable<MemberReferenceSpec> PropertiesToFixCasing { get; }
		IEnumerable<MemberReferenceReplacementConfig> MemberReferencesToRemove { get; }
		IEnumerable<MethodSignatureChangeConfig> MethodSignatureChanges { get; }
	}

	/// <summary>
	/// The lists start empty and are settable, so a host can Add entries at once or swap in a whole
	/// list. The explicit interface members hand out those same lists, seen only as sequences.
	/// </summary>
	public class ConfigurationProvider : IConfigurationProvider
	{
		public List<PropertyReplacementConfig> PropertiesToReplace { get; set; } = new List<PropertyReplacementConfig>();
		public List<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; set; } = new List<MemberReferenceReplacementConfig>();
		public List<MemberReferenceReplacementConfig> MethodRetargets { get; set; } = new List<MemberReferenceReplacementConfig>();
		public List<TypeReferenceUpdateConfig> TypesToReplace { get; set; } = new List<TypeReferenceUpdateConfig>();
		public List<StringBasedMethodReplacerConfig> StringBasedMethodsToReplace { get; set; } = new List<StringBasedMethodReplacerConfig>();
		public List<MemberReferenceSpec> PropertiesToFixCasing { get; set; } = new List<MemberReferenceSpec>();
		public List<MemberReferenceReplacementConfig> MemberReferencesToRemove { get; set; } = new List<MemberReferenceReplacementConfig>();
		public List<MethodSignatureChangeConfig> MethodSignatureChanges { get; set; } = new List<MethodSignatureChangeConfig>();

		IEnumerable<PropertyReplacementConfig> IConfigurationProvider.PropertiesToReplace => PropertiesToReplace;
		IEnumerable<MemberReferenceReplacementConfig> IConfigurationProvider.MemberReferencesToReplace => MemberReferencesToReplace;
		IEnumerable<MemberReferenceReplacementConfig> IConfigurationProvider.MethodRetargets => MethodRetargets;
		IEnumerable<TypeReferenceUpdateConfig> IConfigurationProvider.TypesToReplace => TypesToReplace;
		IEnumerable<StringBasedMethodReplacerConfig> IConfigurationProvider.StringBasedMethodsToReplace => StringBasedMethodsToReplace;
		IEnumerable<MemberReferenceSpec> IConfigurationProvider.PropertiesToFixCasing => PropertiesToFixCasing;
		IEnumerable<MemberReferenceReplacementConfig> IConfigurationProvider.MemberReferencesToRemove => MemberReferencesToRemove;
		IEnumerable<MethodSignatureChangeConfig> IConfigurationProvider.MethodSignatureChanges => MethodSignatureChanges;
	}

	public class TypeReferenceSpec
	{
		public TypeReferenceSpec(string definingAssembly, string @namespace, string name)
		{
			DefiningAssembly = definingAssembly;
			Namespace = @namespace;
			EntityName = name;
		}

		public string DefiningAssembly { get; }
		public string Namespace { get; }
		public string EntityName { get; }
		/// <summary>
		/// Settable so ParseType can chain nested types, each spec pointing at the one that
		/// encloses it.
		/// </summary>
		public TypeReferenceSpec DeclaringType { get; set; }

		/// <summary>
		/// Reflection form, "Ns.Outer+Inner", as accepted by Assembly.GetType; the namespace is the
		/// outermost type's.
		/// </summary>
		public string FullyQualifiedName
		{
			get
			{
				var name = EntityName;
				var outermost = this;
				// Walks outward, prefixing each enclosing name. Inner nested in Outer, where Outer
				// has namespace "Ns", gives "Outer+Inner" and then "Ns.Outer+Inner".
				for (; outermost.DeclaringType != null; outermost = outermost.DeclaringType)
					name = outermost.DeclaringType.EntityName + "+" + name;
				// Falls back to this type's own namespace only when the outermost type has none.
				var ns = string.IsNullOrEmpty(outermost.Namespace) ? Namespace : outermost.Namespace;
				return string.IsNullOrEmpty(ns) ? name : ns + "." + name;
			}
		}

		/// <summary>
		/// Null and empty namespaces are equal; assemblies are compared only when both specs name
		/// one.
		/// </summary>
		public bool Matches(TypeReferenceSpec other)
		{
			// A spec with assembly "UnityEngine" matches one with no assembly, and "unityengine"
			// matches "UnityEngine". Declaring types are compared recursively, so both specs must
			// have the same nesting depth.
			return other != null
				&& (Namespace ?? string.Empty) == (other.Namespace ?? string.Empty)
				&& EntityName == other.EntityName
				&& (string.IsNullOrEmpty(DefiningAssembly) || string.IsNullOrEmpty(other.DefiningAssembly)
					|| string.Equals(DefiningAssembly, other.DefiningAssembly, StringComparison.OrdinalIgnoreCase))
				&& (DeclaringType == null ? other.DeclaringType == null : DeclaringType.Matches(other.DeclaringType));
		}

		public override string ToString() => FullyQualifiedName;
	}

	public class MemberReferenceSpec
	{
		public enum ReferenceSubcomponent
		{
			/// <summary>
			/// Only one component is defined, and IsWildcard does not look at which one it is
			/// given.
			/// </summary>
			Method
		}

		/// <summary>
		/// Matches nothing, and nothing matches it.
		/// </summary>
		public static MemberReferenceSpec Null { get; } = new MemberReferenceSpec(null, string.Empty, null, false, null);

		public MemberReferenceSpec(TypeReferenceSpec declaringType, string memberName, TypeReferenceSpec returnType, bool isMethod, IEnumerable<string> parameterTypes)
		{
			DeclaringType = declaringType;
			MemberName = memberName;
			ReturnType = returnType;
			IsMethod = isMethod;
			// Copied to an array, so later changes to the caller's sequence do not alter the spec.
			// Null becomes an empty list.
			ParameterTypes = parameterTypes == null ? new string[0] : parameterTypes.ToArray();
		}

		public TypeReferenceSpec DeclaringType { get; }
		public string MemberName { get; }
		public TypeReferenceSpec ReturnType { get; }
		public bool IsMethod { get; }
		public IEnumerable<string> ParameterTypes { get; }
		public IList<string> GenericArguments { get; set; }

		public bool IsWildcard(ReferenceSubcomponent component) => MemberName == "*";

		/// <summary>
		/// This is the configured side: a "*" name matches any name, and parameter types are
		/// compared only when this is a method that lists some. The return type is not compared.
		/// </summary>
		public bool Matches(MemberReferenceSpec other)
		{
			if (other == null || ReferenceEquals(this, Null) || ReferenceEquals(other, Null))
				return false;
			// A configured DestroyObject(UnityEngine.Object) matches only code specs whose
			// parameter list is exactly ["UnityEngine.Object"], compared ordinally. A configured
			// method with no parameter types matches every overload. A null declaring type matches
			// only another null one.
			return (DeclaringType == null ? other.DeclaringType == null : DeclaringType.Matches(other.DeclaringType))
				&& (MemberName == "*" || MemberName == other.MemberName)
				&& (!IsMethod || !ParameterTypes.Any() || ParameterTypes.SequenceEqual(other.ParameterTypes, StringComparer.Ordinal));
		}

		public override string ToString()
		{
			var text = DeclaringType + "::" + MemberName;
			// A method with no parameter types prints as "UnityEngine.Object::Destroy()". A spec
			// with a null declaring type prints as "::Name".
			return IsMethod ? text + "(" + string.Join(",", ParameterTypes) + ")" : text;
		}
	}

	public class MemberReferenceReplacementConfig
	{
		public MemberReferenceSpec Source { get; set; }
		public MemberReferenceSpec Target { get; set; }

		/// <summary>
		/// True when the target keeps the source's declaring type, so only the name changes.
		/// </summary>
		public bool IsSimpleNameReplacement()
		{
			// Program's DestroyObject to Destroy entry keeps UnityEngine.Object and gives true.
			// LoadLevel to SceneManager.LoadScene changes the type and gives false. A missing
			// target, or a target without a declaring type, gives false.
			return Target?.DeclaringType != null && Target.DeclaringType.Matches(Source?.DeclaringType);
		}

		public override string ToString() => Source + " -> " + Target;
	}

	public class TypeReferenceUpdateConfig
	{
		public TypeReferenceSpec Source { get; set; }
		public TypeReferenceSpec Target { get; set; }
	}

	public class StringBasedMethodReplacerConfig
	{
		public MemberReferenceSpec Source { get; set; }
	}

	public class PropertyReplacementConfig
	{
		public MemberReferenceSpec Source { get; set; }
		public string PropertyType { get; set; }
	}

	public class MethodSignatureChangeConfig
	{
		public MemberReferenceSpec Source { get; set; }
		/// <summary>
		/// Indexes of the removed arguments, ascending.
		/// </summary>
		public IEnumerable<int> Removals { get; set; } = new int[0];
	}

	public static class ScriptUpdatingConstants
	{
		public static class RuntimeHelperClass
		{
			/// <summary>
			/// Full name of the runtime helper class, namespace included.
			/// </summary>
			public const string FullName = "UnityEngineInternal.APIUpdaterRuntimeServices";
		}
	}
}
