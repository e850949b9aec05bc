/*
 * Exposes one shared static object whose reference identity can serve as a marker.
 */
namespace BooUpdater {
	internal class BooUpdaterAnnotations {
		public static object SourceLocationFixFailure = new object();
	}
}
