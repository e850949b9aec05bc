/*
 * Rewrites references to configured external members in Boo source, recording edits through
 * UpdateCollector. Each member reference is first tried with its own entity. An ambiguous one
 * under a generic reference is retried with the generic's entity, then with the constructed
 * method's generic definition. A match is either renamed in place, keeping its receiver, or
 * replaced from the root of its target expression with a qualified Type.Member name. ConfigFor and
 * ApplyReplacement are virtual, so a subclass can choose both the configuration list and the edit.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;
using Boo.Lang.Compiler.TypeSystem.Generics;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BooUpdater
{
	internal class MemberReferenceReplacer : ReplacingAstVisitor
	{
        public MemberReferenceReplacer(BooUpdateContext context)
			: base(context)
		{
		}

        public override void OnMemberReferenceExpression(MemberReferenceExpression node)
        {
            base.OnMemberReferenceExpression(node);

            // A true result ends the work, even when the entity is external but no configuration
            // matches; only a non-external entity falls through to the generic cases.
            if (ReplaceMemberReference(node, node.Entity))
                return;

            var generic = node.ParentNode as GenericReferenceExpression;
            if (generic == null || !node.Entity.IsAmbiguous())
                return;

            // Test for generic method
            if (ReplaceMemberReference(node, generic.Entity))
                return;

            var constructedMethod = generic.Entity as GenericConstructedMethod;
            if (constructedMethod == null)
                return;

            if (!ReplaceMemberReference(node, constructedMethod.GenericDefinition))
            {
                Context.Listener.Log(LogLevel.Information, "Type ({0}) of MemberReferenceExpression '{1}' not an IExternalEntity (this is not supported).", constructedMethod.GenericDefinition.GetType().Name, node);
            }
        }

        /// <summary>
        /// Returns false only when the entity is not an IExternalEntity, letting the caller try
        /// another entity.
        /// </summary>
        private bool ReplaceMemberReference(MemberReferenceExpression node, IEntity entity)
        {
            var external = entity as IExternalEntity;
            if (external == null)
                return false;

            var replacement = ConfigFor(external.AsReferenceSpec());
            if (replacement == null)
                return true;

            if (IsSimpleNameReplacement(node, replacement))
            {
                var simpleNameRaplacement = SimpleNameRaplacementFor(node, replacement);
                UpdateCollector.Replace(node.SourceRange(), simpleNameRaplacement, node.LexicalInfo);
                return true;
            }
            else
            {
                ApplyReplacement(node, replacement);
                return true;
            }
        }

        private bool IsSimpleNameReplacement(MemberReferenceExpression original, MemberReferenceReplacementConfig replacement)
        {
            // Renaming alone suffices when the config says so, when the target is an extension
            // method applicable to the receiver, when the receiver's type already derives from the
            // new declaring type, or when the old declaring type is configured to be replaced by
            // that same new type. Because && binds tighter than ||, the type-replacement test
            // forms a single alternative.
            return
                replacement.IsSimpleNameReplacement()
                || IsExtensionMethodReplacement(original, replacement)
                || (original.Target.ExpressionType.IsSubTypeOf(replacement.Target.DeclaringType)
                    || Configuration.TypesToReplace.SingleOrDefault(t => replacement.Source.DeclaringType.Matches(t.Source)) is TypeReferenceUpdateConfig typeConfig
                    && replacement.Target.DeclaringType.Matches(typeConfig.Target));
        }

        /// <summary>
        /// A property replaced by a method gains "()": property Count with target member Size gives
        /// "Size()"; a wildcard method name keeps the original name.
        /// </summary>
        private static string SimpleNameRaplacementFor(MemberReferenceExpression node, MemberReferenceReplacementConfig replacement)
        {
            string memberSuffix = node.Entity is IProperty && replacement.Target.IsMethod ? "()" : string.Empty;
            string memberName = !replacement.Target.IsWildcard(MemberReferenceSpec.ReferenceSubcomponent.Method) ? replacement.Target.MemberName : node.Name;
            return memberName + memberSuffix;
        }

        /// <summary>
        /// True only for a public static method of the resolved target type with the configured
        /// name, matching parameters and ExtensionAttribute, whose first parameter matches the
        /// receiver's type.
        /// </summary>
        private bool IsExtensionMethodReplacement(MemberReferenceExpression node, MemberReferenceReplacementConfig replacement)
        {
            if (!replacement.Target.IsMethod)
                return false;

            var declaringType = Context.Resolver.ResolveType(replacement.Target.DeclaringType.FullyQualifiedName);
            if (declaringType == null)
            {
                return false;
            }

            // SingleOrDefault throws if several overloads pass the parameter test.
            var method = declaringType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .SingleOrDefault(m => m.Name == replacement.Target.MemberName && ParametersMatch(m, replacement.Target));
            if (method == null || !method.GetCustomAttributes(false).OfType<ExtensionAttribute>().Any())
                return false;

            var firstParameterType = replacement.Target.ParameterTypes.ElementAt(0).ParseType();
            // The target's type, whether it is a parameter, a local, a field or any other expression.
            return node.Target.ExpressionType.FullName.ParseType().Matches(firstParameterType);
        }

        /// <summary>
        /// Counts must agree, then each configured type must match the reflected parameter in
        /// order; the flag passed to AsTypeReferenceSpec is set only when the configured type names
        /// a defining assembly.
        /// </summary>
        private bool ParametersMatch(MethodInfo method, MemberReferenceSpec target)
        {
            var parameters = method.GetParameters().ToArray();

            if (parameters.Length != target.ParameterTypes.Count())
                return false;
            for (int i = 0; i < parameters.Length; i++)
            {
                var type = target.ParameterTypes.ElementAt(i).ParseType();
                if (!type.Matches(parameters[i].AsTypeReferenceSpec(!string.IsNullOrWhiteSpace(type.DefiningAssembly))))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces the text from the root of the target through the member with
        /// DeclaringType.Member, qualifying the type as the imports require.
        /// </summary>
        protected virtual void ApplyReplacement(MemberReferenceExpression node, MemberReferenceReplacementConfig replacement)
        {
            var memberName = replacement.Target.MemberName.NonWildcardOrDefault(node.Name);
            var declaringType = StringExtensions.QualifyAsRequired(
                replacement.Target.DeclaringType.EntityName,
                replacement.Target.DeclaringType,
                Imports,
                Context.CompileUnit);
            var newNameFirstPart = declaringType + "." + memberName;

            var rootExtractor = new RootReferenceExtractor();

            node.Target.Accept(rootExtractor);

            if (IsExplicityMethodInvocation(node.ParentNode))
            {
                if (node.ContainsAnnotation(BooUpdaterAnnotations.SourceLocationFixFailure))
                    return;

                // When the new target is not a method, the range ends at the invocation's end, so
                // the old call and its argument list are replaced together.
                var toBeReplaced = !replacement.Target.IsMethod ? node.ParentNode : node;

                UpdateCollector.Replace(rootExtractor.Root.LexicalInfo.SourceRangeWithLength(toBeReplaced.EndSourceLocation.Column - rootExtractor.LexicalInfo.Column), newNameFirstPart, rootExtractor.LexicalInfo);
            }
            else
            {
                // Without a call, the length counts from the root's column to the member name's
                // end: a root at column 5 and member Bar at column 9 give 9 - 5 + 3 - 1 = 6.
                UpdateCollector.Replace(rootExtractor.Root.LexicalInfo.SourceRangeWithLength((node.LexicalInfo.Column - rootExtractor.LexicalInfo.Column + node.Name.Length) - 1), newNameFirstPart, rootExtractor.LexicalInfo);
            }
        }

        /// <summary>
        /// The base lookup uses MemberReferencesToReplace.FindMatch; MethodRetargeter substitutes
        /// its own list.
        /// </summary>
        protected virtual MemberReferenceReplacementConfig ConfigFor(MemberReferenceSpec toBeFound)
        {
            return Configuration.MemberReferencesToReplace.FindMatch(toBeFound);
        }

        /// <summary>
        /// Counts as an explicit call when the parent invocation's target is a member reference or
        /// resolves to a method entity.
        /// </summary>
        private bool IsExplicityMethodInvocation(Node node)
        {
            var invocation = node as MethodInvocationExpression;
            if (invocation == null)
                return false;

            return 
                invocation.Target is MemberReferenceExpression
                || invocation.Target.Entity.EntityType == EntityType.Method;
        }
    }
}
