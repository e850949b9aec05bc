using Boo.Lang.Compiler.Ast;

namespace BooUpdater
{
	public static partial class BooExtensions
	{
		/// <summary>
		/// The nearest ancestor of type T, or null.
		/// </summary>
		public static T FindParent<T>(this Node node) where T : Node
		{
			for (var parent = node.ParentNode; parent != null; parent = parent.ParentNode)
			{
				var found = parent as T;
				if (found != null) return found;
			}
			return null;
		}

		/// <summary>
		/// The node itself when it is a T, else its nearest ancestor of type T.
		/// </summary>
		public static T GetAncestorOrSelf<T>(this Node node) where T : Node
		{
			return node as T ?? node.FindParent<T>();
		}
	}
}
