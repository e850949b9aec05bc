using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using APIUpdater.Framework.Configuration;

namespace APIUpdater.Framework.Util
{
	public static class FrameworkExtensions
	{
		public static string NormalizedAsILInnerClassName(this string typeName) => typeName?.Replace('+', '/');

		public static string NormalizedAsCSharpInnerClassName(this string typeName) => typeName?.Replace('+', '.').Replace('/', '.');

		public static string NormalizeForStringFormat(this string text) => text?.Replace("{", "{{").Replace("}", "}}");

		public static string NonWildcardOrDefault(this string text, string defaultValue) => text == "*" ? defaultValue : text;

		/// <summary>
		/// Parses "[Assembly]Ns.Outer/Inner": the optional bracketed prefix is the defining
		/// assembly, and '/' (or '+') separates nested types.
		/// </summary>
		public static TypeReferenceSpec ParseType(this string typeName)
		{
			string assembly = null;
			if (typeName.StartsWith("[", StringComparison.Ordinal))
			{
				var close = typeName.IndexOf(']');
				assembly = typeName.Substring(1, close - 1);
				typeName = typeName.Substring(close + 1);
			}

			var names = typeName.Split('/', '+');
			var lastDot = names[0].LastIndexOf('.');
			var ns = lastDot < 0 ? null : names[0].Substring(0, lastDot);
			names[0] = names[0].Substring(lastDot + 1);

			TypeReferenceSpec spec = null;
			foreach (var name in names)
			{
				spec = new TypeReferenceSpec(assembly, ns, name) { DeclaringType = spec };
			}
			return spec;
		}

		public static TypeReferenceSpec AsTypeReferenceSpec(this ParameterInfo parameter, bool includeAssembly)
		{
			var type = parameter.ParameterType;
			if (type.IsByRef)
				type = type.GetElementType();
			return AsTypeReferenceSpec(type, includeAssembly ? type.Assembly.GetName().Name : null);
		}

		private static TypeReferenceSpec AsTypeReferenceSpec(Type type, string assembly)
		{
			return new TypeReferenceSpec(assembly, type.Namespace, type.Name)
			{
				DeclaringType = type.DeclaringType == null || type.IsGenericParameter ? null : AsTypeReferenceSpec(type.DeclaringType, assembly)
			};
		}

		/// <summary>
		/// Among the configs whose source matches, one naming the member exactly wins over a "*"
		/// one; null when none matches.
		/// </summary>
		public static MemberReferenceReplacementConfig FindMatch(this IEnumerable<MemberReferenceReplacementConfig> configs, MemberReferenceSpec spec)
		{
			var matching = configs.Where(c => c.Source.Matches(spec)).ToList();
			return matching.FirstOrDefault(c => c.Source.MemberName == spec.MemberName) ?? matching.FirstOrDefault();
		}

		/// <summary>
		/// The given paths plus, recursively, each referenced assembly that exists as
		/// "&lt;name&gt;.dll" beside the file referencing it; full paths, each once, in the order
		/// first seen. The metadata is read without loading the assemblies.
		/// </summary>
		public static IEnumerable<string> CollectAssemblyReferencesAndDependencies(this IEnumerable<string> paths)
		{
			var seen = new HashSet<string>();
			var result = new List<string>();
			foreach (var path in paths)
			{
				var full = Path.GetFullPath(path);
				if (seen.Add(full))
					result.Add(full);
			}
			for (int i = 0; i < result.Count; i++)
			{
				var folder = Path.GetDirectoryName(result[i]);
				foreach (var name in ReferencedAssemblyNames(result[i]))
				{
					var candidate = Path.Combine(folder, name + ".dll");
					if (File.Exists(candidate) && seen.Add(candidate))
						result.Add(candidate);
				}
			}
			return result;
		}

		private static IEnumerable<string> ReferencedAssemblyNames(string path)
		{
			using (var stream = File.OpenRead(path))
			using (var pe = new PEReader(stream))
			{
				var reader = pe.GetMetadataReader();
				return reader.AssemblyReferences.Select(h => reader.GetString(reader.GetAssemblyReference(h).Name)).ToList();
			}
		}
	}
}
