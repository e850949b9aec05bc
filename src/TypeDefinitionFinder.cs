/*
 * Walks a tree for a class definition with a given simple name. IsUserTypeNameClash then reports
 * whether that class would shadow an imported type. Call Accept before asking, since Type stays
 * null until then.
 */
using System;
using System.Collections.Generic;
using Boo.Lang.Compiler.Ast;

namespace BooUpdater
{
    public class TypeDefinitionFinder : FastDepthFirstVisitor
    {
        private readonly String typeSimpleName;

        public TypeDefinitionFinder(String typeSimpleName)
        {
            this.typeSimpleName = typeSimpleName;
        }

        public TypeDefinition Type { get; private set; }

        public bool IsUserTypeNameClash(ISet<string> imports)
        {
            if (Type == null)
                return false;

            // A class in no namespace, or in an imported one, clashes.
            return Type.EnclosingNamespace == null || imports.Contains(Type.EnclosingNamespace.Name);
        }

        public override void OnClassDefinition(ClassDefinition node)
        {
            // A later match overwrites an earlier one, so the last visited class wins.
            if (typeSimpleName == node.Name)
                Type = node;
        }
    }
}
