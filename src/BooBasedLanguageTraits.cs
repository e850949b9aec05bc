/*
 * Supplies overridable syntax fragments and hooks for Boo-like code: by default there is no
 * new-keyword or variable keyword, "pass" is the empty statement, "as" separates a name from its
 * type, and a marker string separates statements.
 */
using Boo.Lang.Compiler.Ast;
using APIUpdater.Framework.Core.Replacements;

namespace BooUpdater
{
    public class BooBasedLanguageTraits
    {
        public virtual string NewExpression {
            get { return "";}
        }
        
        public virtual string EmptyStatement {
            get { return "pass"; }
        }

        public virtual string VarDeclaration {
            get { return ""; }
        }

        public virtual string VarDeclarationSeparator
        {
            get { return "as"; }
        }
        
        public virtual string StatementSeparator {
            get { return "[@BOO-STATEMENT@]"; }
        }

        /// <summary>
        /// Returns zero by default, so no extra length is counted for any node.
        /// </summary>
        public virtual int ArtificialAstNodeLength(Node node)
        {
            return 0;
        }
    

        /// <summary>
        /// Does nothing by default and leaves the collector untouched.
        /// </summary>
        public virtual void WrapStatementsInBlockIfNeeded(MemberReferenceExpression node, IUpdateCollector<LexicalInfo> updateCollector)
        {
        }
    }
}
