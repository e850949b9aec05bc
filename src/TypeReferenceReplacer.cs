/*
 * Finds references whose resolved type matches a configured replacement and records edits that
 * rewrite their source text. The target name is qualified as required. Handled references include
 * simple type references, member and plain reference expressions, and locals carrying a
 * token-range annotation. Each handler calls base first, so inner nodes are processed before outer
 * ones.
 */
using System.Linq;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Configuration;
using Boo.Lang.Compiler.Ast;

namespace BooUpdater
{
	internal class TypeReferenceReplacer: ReplacingAstVisitor
	{
		public TypeReferenceReplacer(BooUpdateContext context) : base(context)
		{
		}

		public override void OnSimpleTypeReference(SimpleTypeReference node)
		{
			base.OnSimpleTypeReference(node);
			ApplyPotentialTypeReferenceReplacements(node);
		}


		public override void OnMemberReferenceExpression(MemberReferenceExpression node)
		{
			base.OnMemberReferenceExpression(node);
			ApplyPotentialTypeReferenceReplacements(node);
		}

		public override void OnReferenceExpression(ReferenceExpression node)
		{
			base.OnReferenceExpression(node);
			ApplyPotentialTypeReferenceReplacements(node);
		}

		public override void OnLocal(Local node)
		{
			base.OnLocal(node);
			// The local's range is stored under the node itself as key; locals without it are
			// skipped.
			if (!node.ContainsAnnotation(node))
				return;
			if (node.Entity == null)
				return;

			// The cast throws if the entity is not an InternalLocal.
			var localEntity = (Boo.Lang.Compiler.TypeSystem.Internal.InternalLocal)node.Entity;
			var other = localEntity.Type.AsReferenceSpec();
			if (other == null)
				return;

			// Throws if more than one configured type matches.
			var ttr = Configuration.TypesToReplace.SingleOrDefault(c => c.Source.Matches(other));
			if (ttr == null)
				return;

			var range = (TokenSourceLocation)node[node];
			UpdateCollector.Replace(new SourceRange(range.Start.SourcePosition(), range.End.SourcePosition()),
			                  ttr.Target.EntityName.QualifyAsRequired(ttr.Target, Imports, Context.CompileUnit),
			                  node.LexicalInfo);
		}

		private void ApplyPotentialTypeReferenceReplacements(Node node)
		{
			if (node.Entity == null)
				return;
			if (node.IsInferredElementType())
				return;

			// When the entity yields no spec, a value-type instantiation's type is tried instead.
			var other = node.Entity.AsReferenceSpec() ?? CheckValueTypeInstantiation(node);
			if (other == null)
				return;

			var ttr = Configuration.TypesToReplace.SingleOrDefault(c => c.Source.Matches(other));
			if (ttr == null)
				return;

			var extractor = new RootReferenceExtractor();
			node.Accept(extractor);
			
			// Starts at the root reference, so a dotted name like A.B.C is replaced as a whole.
			UpdateCollector.Replace(new SourceRange(extractor.LexicalInfo.SourcePosition(), node.EndSourceLocation.SourcePosition()),
			                  ttr.Target.EntityName.QualifyAsRequired(ttr.Target, Imports, Context.CompileUnit),
			                  node.LexicalInfo);
		}

		private static TypeReferenceSpec CheckValueTypeInstantiation(Node node)
		{
			var valueType = node.ValueTypeInstantiation();
			if (valueType == null)
				return null;

			return valueType.AsReferenceSpec();
		}
	}
}
