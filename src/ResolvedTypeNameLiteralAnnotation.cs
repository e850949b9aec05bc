using Boo.Lang.Compiler.TypeSystem;

namespace BooUpdater
{
	/// <summary>
	/// IdentifierLiteral annotation for a type that has been resolved.
	/// </summary>
	class ResolvedTypeNameLiteralAnnotation
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ResolvedTypeNameLiteralAnnotation"/> class.
		/// </summary>
		public ResolvedTypeNameLiteralAnnotation (IEntity resolved)
		{
			this.Entity = resolved;
		}

		internal IEntity Entity { get; private set; }

		/// <summary>
		/// The class's full name serves as the annotation key, so it cannot collide with keys taken
		/// from other type names.
		/// </summary>
		public static string Key = typeof (ResolvedTypeNameLiteralAnnotation).FullName;
	}
}
