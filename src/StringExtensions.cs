/*
 * Decides whether a type name must be written with its namespace. Both overloads find the
 * namespace and delegate to one rule. The bare name is kept when there is no namespace. The
 * namespace is prefixed when it is not imported. When it is imported, the name is still qualified
 * if the compile unit defines a clashing class.
 */
using System;
using System.Collections.Generic;
using Boo.Lang.Compiler.Ast;
using APIUpdater.Framework.Configuration;

namespace BooUpdater
{
	public static class StringExtensions
	{
        public static string QualifyAsRequired(this String typeName, string typeWithTargetNamespace, ISet<string> namespacesInScope, CompileUnit compileUnit)
        {
            // E.g. "A.B.C" yields namespace "A.B"; a name with no dot is returned unchanged.
            var lastIndexOfDot = typeWithTargetNamespace.LastIndexOf('.');
			if (lastIndexOfDot == -1)
				return typeName;

			var @namespace = typeWithTargetNamespace.Substring(0, lastIndexOfDot);
            return QualifyAsRequiredInternal(typeName, @namespace, namespacesInScope, compileUnit);

		}
		public static string QualifyAsRequired(this String typeName, TypeReferenceSpec typeWithTargetNamespace, ISet<string> namespacesInScope, CompileUnit compileUnit)
		{
			var @namespace = typeWithTargetNamespace.Namespace;
			return QualifyAsRequiredInternal(typeName, @namespace, namespacesInScope, compileUnit);
		}

		private static string QualifyAsRequiredInternal(string typeName, string @namespace, ISet<string> namespacesInScope, CompileUnit compileUnit)
		{
			if (String.IsNullOrEmpty(@namespace))
				return typeName;
			if (!namespacesInScope.Contains(@namespace))
				return @namespace + "." + typeName;

			var finder = new TypeDefinitionFinder(typeName);
			compileUnit.Accept(finder);

			// Only reached when the namespace is imported, so only a user-class clash forces
			// qualification.
			return finder.IsUserTypeNameClash(namespacesInScope) 
				? @namespace + "." + typeName 
				: typeName;
		}
	}
}
