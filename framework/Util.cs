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
		/// assembly, and '/' (or '+') separates nested types. Dots inside generic arguments
		/// ("List&lt;System.Int32&gt;") are not namespace separators.
		/// </summary>
		public static TypeReferenceSpec ParseType(this string typeName)
		{
			if (string.IsNullOrWhiteSpace(typeName))
				return null;
			var text = typeName.Trim();
			string assembly = null;
			if (text.StartsWith("[", StringComparison.Ordinal))
			{
				var close = text.IndexOf(']');
				if (close > 0)
				{
					assembly = text.Substring(1, close - 1).Trim();
					text = text.Substring(close + 1).Trim();
				}
			}

			var names = SplitTopLevel(text, '/', '+');
			string ns = null;
			var dot = SplitTopLevel(names[0], '.');
			if (dot.Count > 1)
			{
				ns = string.Join(".", dot.Take(dot.Count - 1));
				names[0] = dot[dot.Count - 1];
			}

			TypeReferenceSpec spec = null;
			foreach (var name in names)
			{
				spec = new TypeReferenceSpec(assembly, ns, name) { DeclaringType = spec };
			}
			return spec;
		}

		private static List<string> SplitTopLevel(string text, params char[] separators)
		{
			var parts = new List<string>();
			int depth = 0, start = 0;
			for (int i = 0; i < text.Length; i++)
			{
				var c = text[i];
				if (c == '<' || c == '[')
					depth++;
				else if (c == '>' || c == ']')
					depth--;
				else if (depth == 0 && Array.IndexOf(separators, c) >= 0)
				{
					parts.Add(text.Substring(start, i - start));
					start = i + 1;
				}
			}
			parts.Add(text.Substring(start));
			return parts;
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
			if (configs == null || spec == null)
				return null;
			var matching = configs.Where(c => c != null && c.Source != null && c.Source.Matches(spec)).ToList();
			return matching.FirstOrDefault(c => c.Source.MemberName == spec.MemberName) ?? matching.FirstOrDefault();
		}

		/// <summary>
		/// The given paths plus, recursively, each referenced assembly that exists as
		/// "&lt;name&gt;.dll" beside the file referencing it; full paths, each once, in the order
		/// first seen. The metadata is read without loading the assemblies.
		/// </summary>
		public static IEnumerable<string> CollectAssemblyReferencesAndDependencies(this IEnumerable<string> paths)
		{
			var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
			var seen = new HashSet<string>(comparer);
			var result = new List<string>();
			foreach (var path in paths ?? Enumerable.Empty<string>())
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
			try
			{
				using (var stream = File.OpenRead(path))
				using (var pe = new PEReader(stream))
				{
					if (!pe.HasMetadata)
						return Enumerable.Empty<string>();
					var reader = pe.GetMetadataReader();
					return reader.AssemblyReferences.Select(h => reader.GetString(reader.GetAssemblyReference(h).Name)).ToList();
				}
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is BadImageFormatException || e is InvalidOperationException)
			{
				return Enumerable.Empty<string>();
			}
		}
	}
}
