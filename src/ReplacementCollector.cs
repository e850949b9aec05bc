using System;
using System.Text;
using Boo.Lang.Compiler.Ast;
using APIUpdater.Framework.Configuration;
using System.Collections.Generic;
using APIUpdater.Framework;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Util;
using System.Linq;

namespace BooUpdater
{
	/// <summary>
	/// Collects source updates per file name and applies them to the matching file contents.
	/// </summary>
	public class ReplacementCollector : UpdateCollectorBase<LexicalInfo>
	{
		private readonly int _defaultTabSize;

		public ReplacementCollector(int defaultTabSize)
		{
			_defaultTabSize = defaultTabSize;
		}

		private readonly Dictionary<string, List<SourceUpdate>>
			_replacements = new Dictionary<string, List<SourceUpdate>>();
		
		
		/// <summary>
		/// Returns a collection of <see cref="SourceFile"/> with replacements applied to their contents.
		/// Only <see cref="SourceFile"/> instances for which a replacement has been requested will be returned.
		/// </summary>
		public IEnumerable<SourceFile> ApplyOn(IEnumerable<SourceFile> input)
		{
			List<SourceFile> result = new List<SourceFile>();
			foreach (SourceFile file in input)
			{
				//note: path set in LexicalInfo must match source file location on disk.
				//ie. LexicalInfo needs to refer to the script and not to a test fixture
				var updateId=new LexicalInfo(file.FileName);
				// UpdatesFor creates an empty list for an unseen file, so files without updates
				// are skipped and not returned.
				if (!UpdatesFor(updateId).Any())
				{
					continue;
				}
				file.Contents = ApplyOn(new BooDocument(file.Contents, _defaultTabSize), updateId);
				result.Add(file);
			}

			return result;
		}

		protected override void PostUpdate(StringBuilder buffer, Document doc, IUpdateOffsetMapper mapper, SourceUpdate update)
		{
			var li = update.Context as LexicalInfo;
			// Inserted Boo statements carry a placeholder that is replaced with the indentation at
			// the update's start. This is skipped when updating UnityScript.
			if (li != null && !BooUpdater.UpdatingUnityScript)
			{
				int startOffset = doc.GetOffset(li.Line, li.Column);
				var prevIndent = CopyIdententionFromPreviousStatement((BooDocument)doc, startOffset);
				buffer.Replace("[@BOO-STATEMENT@]", prevIndent);
				// Later offsets shift by the length difference. Example: the 17-character marker
				// replaced by two tabs shifts them by 15.
				mapper.OffsetLastBy("[@BOO-STATEMENT@]".Length - prevIndent.Length);
			}
		}
		
		private static string CopyIdententionFromPreviousStatement(BooDocument doc, int startOffset)
		{
			// The indentation is the whitespace between the last non-space character before
			// startOffset and startOffset itself.
			var prevStart = doc.FirstNonSpaceBefore(startOffset - 1) + 1;
			return doc.Substring(prevStart, startOffset - prevStart);
		}

		protected override IList<SourceUpdate> UpdatesFor (LexicalInfo updateId)
		{
			List<SourceUpdate> updates;
			_replacements.TryGetValue(updateId.FileName, out updates);
			if (updates == null)
			{
				updates = new List<SourceUpdate>();
				_replacements[updateId.FileName] = updates;
			}
			return updates;
		}
	}
}
