using System;
using System.Linq;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;

namespace BooUpdater
{
	/// <summary>
	/// Fixes the casing of configured properties by upper-casing the first letter of the member
	/// name, e.g. "name" becomes "Name".
	/// </summary>
	public class PropertyUpperCaser : ReplacingAstVisitor
	{
		private readonly bool onlyObsolete;

		/// <summary>
		/// With onlyObsolete, only properties marked obsolete are fixed; otherwise every configured
		/// property is.
		/// </summary>
		public PropertyUpperCaser(BooUpdateContext context, bool onlyObsolete) : base(context)
		{
			this.onlyObsolete = onlyObsolete;
		}

		/// <summary>
		/// Covers explicit references and the implicit self ones, whose range is the name alone.
		/// </summary>
		public override void OnMemberReferenceExpression(MemberReferenceExpression node)
		{
			base.OnMemberReferenceExpression(node);
			var property = node.Entity as ExternalProperty;
			if (property == null || onlyObsolete && !property.MemberInfo.IsDefined(typeof(ObsoleteAttribute), false))
				return;
			var spec = property.AsReferenceSpec();
			if (!Configuration.PropertiesToFixCasing.Any(p => p.Matches(spec)))
				return;
			UpdateCollector.Replace(node.SourceRange(), Char.ToUpperInvariant(node.Name[0]) + node.Name.Substring(1), node.LexicalInfo);
		}
	}
}
