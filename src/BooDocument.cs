/*
 * Wraps source text and converts between 1-based line/column positions and character offsets, with
 * tabs advancing the column to the next tab stop. All forward conversions and searches go through
 * ConvertPositionFormat, a scan that stops at the first character meeting a predicate and builds
 * the result from that line, column and offset. Searches that start from a LexicalInfo first map
 * it to an offset with GetOffset, then scan or compare from there. FindPrevious walks backward
 * itself and falls back on forward scans to fix its column. FullPath is only stored and handed
 * back.
 */
using System;
using APIUpdater.Framework.Core.Replacements;
using Boo.Lang.Compiler.Ast;

namespace BooUpdater
{
	public class BooDocument : Document
	{
		private string fullPath;

		private readonly string _text;
		private readonly int _tabSize;
		
		public BooDocument(string text, int tabSize = 4)
		{
			_text = text;
			_tabSize = tabSize;
		}
		
		public char this[int offset]
		{
			get { return _text[offset]; }
		}

		public override string Text
		{
			get { return _text; }
		}

		public string FullPath {
			get { return fullPath; }
			set { fullPath = value; }
		}

		public override int GetOffset(int line, int column)
		{
			// A position that is never reached falls through to the fallback in
			// ConvertPositionFormat, so out-of-range positions yield offset 0.
			return ConvertPositionFormat(1, 1, 0, (int l, int c, int __, char ___) => line == l && column == c, (_, __, offset) => offset);
		}
		
		public SourceLocation OffsetToSourceLocation(int offset)
		{
			return ConvertPositionFormat(1, 1, 0, (int _, int __, int currOffset, char ___) => currOffset == offset, (line, column, _) => new SourceLocation(line, column));
		}

		public SourceLocation FindNext(LexicalInfo start, char c)
		{
			// The scan resumes at start's own offset, so a c at start is found; when no c follows,
			// start's line and column come back.
			return ConvertPositionFormat(start.Line, start.Column, GetOffset(start.Line, start.Column), 
			                             (int _, int __, int ___, char candidate) => c == candidate,
			                             (line, column, offset) => new LexicalInfo(start.FileName, line, column));
		}

        public SourceLocation FindPrevious(LexicalInfo start, char c)
        {
            var offset = GetOffset(start.Line, start.Column);
            var line = start.Line;
            var column = start.Column;
            char curr;

            // The character at start itself is checked first; running past offset 0 ends the loop
            // and yields (-1, -1).
            while (offset >= 0 && (curr = _text[offset]) != c)
            {
                offset--;
                
                column--;

                // Line breaks, carriage returns and tabs make the column unpredictable when moving
                // backwards, so the position is recomputed by a forward scan.
                if (curr == '\n' || curr == '\r' || curr == '\t')
                {
                    // Recomputed for the offset just moved to, so the column after a tab reflects
                    // tab stops.
                    var realLocation = OffsetToSourceLocation(offset);
                    column = realLocation.Column;
                    line = realLocation.Line;
                }
            }

            return offset < 0 ? new SourceLocation(-1, -1) : new SourceLocation(line, column);
        }

		public SourceLocation EndSourceLocationFor(LexicalInfo comparisonStart, string toBeCompared)
        {
            // The result is the location of the last matched character, assuming no line break or
            // tab inside it: start column 5 with "foo" gives column 7. It is null when the text
            // runs out or differs.
            var alreadyThere = GetOffset(comparisonStart.Line, comparisonStart.Column);
            var wouldEnd = alreadyThere + toBeCompared.Length;

            if (wouldEnd > _text.Length) return null;
            
            return _text.Substring(alreadyThere, toBeCompared.Length) != toBeCompared ? null : new SourceLocation(comparisonStart.Line, comparisonStart.Column + toBeCompared.Length - 1);
        }

        /// <summary>
        /// Finds toBeFollowed at or after start and returns the first non-whitespace position after
        /// it, or null when toBeFollowed is absent or only whitespace follows it.
        /// </summary>
        public SourceLocation TokenSourceLocationFollowing(LexicalInfo start, string toBeFollowed)
		{
			var alreadyThere = GetOffset(start.Line, start.Column);
			var followingToBeFollowed = _text.IndexOf(toBeFollowed, alreadyThere, StringComparison.InvariantCulture);

			if (followingToBeFollowed == -1) return null;

			// Moves past the matched token so the whitespace skip starts right after it.
			followingToBeFollowed += toBeFollowed.Length;

			while (_text.Length > followingToBeFollowed && Char.IsWhiteSpace(_text[followingToBeFollowed])) followingToBeFollowed++;

			return followingToBeFollowed >= _text.Length ? null : OffsetToSourceLocation(followingToBeFollowed);
		}

		/// <summary>
		/// Includes offset itself in the check, and stops at 0 even if that character is
		/// whitespace.
		/// </summary>
		public int FirstNonSpaceBefore(int offset)
		{
			while (offset > 0 && Char.IsWhiteSpace(_text[offset])) offset--;
			return offset;
		}

		public string Substring(int start, int length)
		{
			return _text.Substring(start, length);
		}
		
		private T ConvertPositionFormat<T>(int line, 
		                                   int column, 
		                                   int offset, 
		                                   Func<int, int, int, char, bool> check, 
		                                   Func<int, int, int, T> returnFactory)
		{
			// Kept so the fallback result reports the starting line and column rather than where
			// the scan ended.
			int lastLine = line, lastColumn = column;
			while (offset < _text.Length)
			{
				var currChar = _text[offset];
				if (check(line, column, offset, currChar)) return returnFactory(line, column, offset);
				
				offset++;
				
				// "\n" always starts a line; "\r" does so only when followed by something other
				// than "\n", so "\r\n" counts once. A "\r" as the final character does not advance
				// the line.
				if (currChar == '\n' || currChar == '\r' && offset < _text.Length && _text[offset] != '\n')
				{
					line++;
					column = 1;
				}
				else
				{
					column++;
					// With tab size 4, a tab at column 2 gives column 3, then steps to 5, the next
					// column where column % 4 == 1.
					if (currChar == '\t') for(; column % _tabSize != 1; column++) {}	
				}
			}
			
			return returnFactory(lastLine, lastColumn, 0);
		}
	}
}
