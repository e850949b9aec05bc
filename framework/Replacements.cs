using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace APIUpdater.Framework.Core.Replacements
{
	public class SourcePosition
	{
		public SourcePosition(int line, int column)
		{
			Line = line;
			Column = column;
		}

		public int Line { get; }
		public int Column { get; }

		public override string ToString() => "(" + Line + "," + Column + ")";
	}

	/// <summary>
	/// Includes both its start and its end character: (p, p) is one character. A range whose end
	/// lies before its start is empty.
	/// </summary>
	public class SourceRange
	{
		public SourceRange(SourcePosition start, SourcePosition end)
		{
			Start = start;
			End = end;
		}

		public SourceRange(int startLine, int startColumn, int endLine, int endColumn)
			: this(new SourcePosition(startLine, startColumn), new SourcePosition(endLine, endColumn))
		{
		}

		public SourcePosition Start { get; }
		public SourcePosition End { get; }

		public override string ToString() => Start + "-" + End;
	}

	public abstract class Document
	{
		public abstract string Text { get; }

		public abstract int GetOffset(int line, int column);
	}

	public interface IUpdateOffsetMapper
	{
		/// <summary>
		/// Moves every position after the text of the last update n characters back, after that
		/// text was shortened by n characters.
		/// </summary>
		void OffsetLastBy(int n);
	}

	public enum SourceUpdateKind
	{
		Replace,
		Remove,
		Insert,
		Move
	}

	public class SourceUpdate
	{
		public SourceUpdate(SourceUpdateKind kind, SourceRange range, SourcePosition position, string text, object context)
		{
			Kind = kind;
			Range = range;
			Position = position;
			Text = text ?? string.Empty;
			Context = context;
		}

		public SourceUpdateKind Kind { get; }
		public SourceRange Range { get; }
		/// <summary>
		/// Where an Insert goes, or the target of a Move.
		/// </summary>
		public SourcePosition Position { get; }
		public string Text { get; }
		public object Context { get; }
	}

	public interface IUpdateCollector<T>
	{
		void Replace(SourceRange range, string text, T updateId, T context = default(T));
		void Remove(SourceRange range, T updateId);
		void Insert(SourcePosition position, string text, T updateId);
		void Move(SourceRange range, SourcePosition to, T updateId);
	}

	/// <summary>
	/// Records updates per id and applies them, in the order recorded, to a document. Every
	/// position names a character of the original text and is mapped to where that character is
	/// now, so earlier updates never shift later ones.
	/// </summary>
	public abstract class UpdateCollectorBase<T> : IUpdateCollector<T>
	{
		public void Replace(SourceRange range, string text, T updateId, T context = default(T))
		{
			var boxed = EqualityComparer<T>.Default.Equals(context, default(T)) ? null : (object)context;
			UpdatesFor(updateId).Add(new SourceUpdate(SourceUpdateKind.Replace, range, null, text, boxed));
		}

		public void Remove(SourceRange range, T updateId) =>
			UpdatesFor(updateId).Add(new SourceUpdate(SourceUpdateKind.Remove, range, null, null, null));

		public void Insert(SourcePosition position, string text, T updateId) =>
			UpdatesFor(updateId).Add(new SourceUpdate(SourceUpdateKind.Insert, null, position, text, null));

		public void Move(SourceRange range, SourcePosition to, T updateId) =>
			UpdatesFor(updateId).Add(new SourceUpdate(SourceUpdateKind.Move, range, to, null, null));

		public string ApplyOn(Document doc, T updateId)
		{
			var buffer = new StringBuilder(doc.Text);
			var map = new OffsetMap(doc);
			foreach (var update in UpdatesFor(updateId).ToList())
			{
				map.Apply(buffer, update);
				PostUpdate(buffer, doc, map, update);
			}
			return buffer.ToString();
		}

		protected abstract IList<SourceUpdate> UpdatesFor(T updateId);

		protected virtual void PostUpdate(StringBuilder buffer, Document doc, IUpdateOffsetMapper mapper, SourceUpdate update)
		{
		}
	}

	/// <summary>
	/// Maps each offset of the original text (0..Text.Length) to its current offset in the buffer.
	/// Text inserted at a position goes after what was inserted there before and before the
	/// original character. Positions inside moved text map into it; as the target of a later
	/// Move, such a position stands for the place the text was cut from.
	/// </summary>
	internal class OffsetMap : IUpdateOffsetMapper
	{
		private readonly Document _doc;
		private readonly int _length;
		// [0.._length]: current offset of each original offset; [_length + 1 + i]: where a Move
		// cut original offset i from, or -1.
		private readonly int[] _positions;
		private readonly bool[] _removed;
		private int _lastEnd;

		public OffsetMap(Document doc)
		{
			_doc = doc;
			_length = doc.Text.Length;
			_positions = new int[2 * (_length + 1)];
			_removed = new bool[_length + 1];
			for (int i = 0; i <= _length; i++)
			{
				_positions[i] = i;
				_positions[_length + 1 + i] = -1;
			}
		}

		public void OffsetLastBy(int n)
		{
			for (int k = 0; k < _positions.Length; k++)
				if (_positions[k] >= _lastEnd)
					_positions[k] -= n;
		}

		public void Apply(StringBuilder buffer, SourceUpdate update)
		{
			switch (update.Kind)
			{
				case SourceUpdateKind.Insert:
					InsertText(buffer, _positions[Offset(update.Position)], update.Text);
					break;
				case SourceUpdateKind.Remove:
					_lastEnd = RemoveRange(buffer, update.Range);
					break;
				case SourceUpdateKind.Replace:
					InsertText(buffer, RemoveRange(buffer, update.Range), update.Text);
					break;
				case SourceUpdateKind.Move:
					MoveRange(buffer, update.Range, update.Position);
					break;
			}
		}

		private int Offset(SourcePosition position)
		{
			return Math.Max(0, Math.Min(_length, _doc.GetOffset(position.Line, position.Column)));
		}

		private void InsertText(StringBuilder buffer, int at, string text)
		{
			buffer.Insert(at, text);
			for (int k = 0; k < _positions.Length; k++)
				if (_positions[k] >= at)
					_positions[k] += text.Length;
			_lastEnd = at + text.Length;
		}

		private int RemoveRange(StringBuilder buffer, SourceRange range)
		{
			return Cut(buffer, range, null, out var text);
		}

		/// <summary>
		/// Deletes the range's current text, with any edits made inside it. Positions inside it
		/// collapse to its start, or, when moving, are recorded relative to it in movedOffsets.
		/// </summary>
		private int Cut(StringBuilder buffer, SourceRange range, Dictionary<int, int> movedOffsets, out string text)
		{
			int first = Offset(range.Start), last = Offset(range.End);
			var start = _positions[first];
			var length = last < first ? 0 : _positions[last] - start + (_removed[last] || last == _length ? 0 : 1);
			length = Math.Max(0, Math.Min(length, buffer.Length - start));
			text = buffer.ToString(start, length);
			buffer.Remove(start, length);
			for (int k = 0; k < _positions.Length; k++)
			{
				var p = _positions[k];
				if (p >= start + length)
				{
					_positions[k] = p - length;
				}
				else if (p >= start && movedOffsets != null)
				{
					movedOffsets[k] = p - start;
					_positions[k] = -1;
				}
				else if (p >= start)
				{
					_positions[k] = start;
					if (k <= _length)
						_removed[k] = true;
				}
			}
			return start;
		}

		private void MoveRange(StringBuilder buffer, SourceRange range, SourcePosition to)
		{
			var moved = new Dictionary<int, int>();
			var start = Cut(buffer, range, moved, out var text);

			var toOffset = Offset(to);
			var target = _positions[_length + 1 + toOffset];
			if (target < 0)
				target = moved.ContainsKey(toOffset) ? start : _positions[toOffset];
			InsertText(buffer, target, text);
			var hole = start >= target ? start + text.Length : start;
			foreach (var entry in moved)
				_positions[entry.Key] = target + entry.Value;
			foreach (var k in moved.Keys.Where(k => k <= _length))
				_positions[_length + 1 + k] = hole;
		}
	}

	public class UniqueNameProvider
	{
		public static UniqueNameProvider Instance { get; } = new UniqueNameProvider();

		/// <summary>
		/// "name_line_column": the same for the same three values, different otherwise.
		/// </summary>
		public string MakeName(string name, int line, int column)
		{
			return name + "_" + line + "_" + column;
		}
	}
}
