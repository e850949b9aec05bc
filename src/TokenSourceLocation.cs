/*
 * Holds a token's start and end source locations, set once by the constructor.
 */
using Boo.Lang.Compiler.Ast;

namespace BooUpdater
{
	public class TokenSourceLocation
	{
		public TokenSourceLocation(SourceLocation start, SourceLocation end)
		{
			Start = start;
			End = end;
		}

		public SourceLocation Start { get; private set; }

		public SourceLocation End { get; private set; }
	}
}
