// Part of the stand-in for the Boo compiler (no package registry serves Boo): a hand-written lexer and
// recursive-descent parser for the subset of Boo that BooUpdater reads.
// Lines and columns are 1-based; a tab advances the column to the next stop of 4, as BooDocument counts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Boo.Lang.Compiler.Ast
{
	internal static class Parser
	{
		internal static Module Parse(string fileName, string text, List<CompilerError> errors)
		{
			return new Reader(fileName, text ?? "", errors).ParseModule();
		}

		enum Kind { Name, Keyword, Int, Float, String, Op, Newline, Indent, Dedent, Eof }

		class Token
		{
			public Kind Kind;
			public string Text;
			public object Value;
			public int Start, End;
		}

		class SyntaxError : Exception
		{
			public SyntaxError(int offset, string message) : base(message) { Offset = offset; }
			public readonly int Offset;
		}

		/// <summary>
		/// Only these words lex as keywords. Boo also reserves words such as while, unless, try,
		/// raise, break and continue. Here those lex as names, so their statements end in a syntax
		/// error instead of parsing.
		/// </summary>
		static readonly HashSet<string> Keywords = new HashSet<string>
		{
			"import", "class", "def", "if", "elif", "else", "for", "in", "return", "yield", "pass", "and", "or", "not", "is", "as",
			"self", "true", "false", "null", "cast", "typeof", "of"
		};
		static readonly HashSet<string> Modifiers = new HashSet<string> { "static", "final", "public", "private", "protected", "internal", "override", "virtual", "abstract" };
		static readonly string[] Operators = { "+=", "-=", "*=", "/=", "==", "!=", "<=", ">=", "&&", "||", "+", "-", "*", "/", "%", "<", ">", "=", "!", "~", "|", "&", "(", ")", "[", "]", ".", ",", ":" };
		static readonly string[] AssignmentOperators = { "=", "+=", "-=", "*=", "/=" };
		// Binary operator levels from lowest to highest precedence; null is the level of unary `not`.
		static readonly string[][] Levels = { new[] { "or", "||" }, new[] { "and", "&&" }, null, new[] { "==", "!=", "<", ">", "<=", ">=", "is" }, new[] { "|" }, new[] { "&" }, new[] { "+", "-" }, new[] { "*", "/", "%" } };

		class Reader
		{
			readonly string fileName, text;
			readonly List<CompilerError> errors, found = new List<CompilerError>();
			readonly int[] lines, columns;
			readonly List<Token> tokens = new List<Token>();
			// The start and end (exclusive) offsets of each node; a parenthesised expression's span includes its parentheses.
			readonly Dictionary<Node, (int Start, int End)> spans = new Dictionary<Node, (int, int)>();
			int p;
			Token last; // the last token read that is not a newline, indent or dedent

			public Reader(string fileName, string text, List<CompilerError> errors)
			{
				this.fileName = fileName;
				this.text = text;
				this.errors = errors;
				lines = new int[text.Length + 1];
				columns = new int[text.Length + 1];
				for (int i = 0, line = 1, column = 1; i <= text.Length; i++)
				{
					lines[i] = line;
					columns[i] = column;
					if (i == text.Length) break;
					char c = text[i];
					if (c == '\n' || c == '\r' && i + 1 < text.Length && text[i + 1] != '\n')
					{
						line++;
						column = 1;
					}
					else if (c == '\t') column = (column - 1) / 4 * 4 + 5;
					else column++;
				}
			}

			LexicalInfo Where(int offset) { return new LexicalInfo(fileName, lines[offset], columns[offset]); }

			void Error(int offset, string message) { found.Add(new CompilerError(Where(offset), message)); }

			void Add(Kind kind, int start, int end, object value = null)
			{
				tokens.Add(new Token { Kind = kind, Text = text.Substring(start, end - start), Value = value, Start = start, End = end });
			}

			#region Lexer

			void Lex()
			{
				var indents = new List<int> { 0 };
				int depth = 0, i = 0, n = text.Length;
				bool lineHasTokens = false;
				while (true)
				{
					while (i < n)
					{
						char c = text[i];
						if (c == ' ' || c == '\t' || c == '\f' || c == '\r' && i + 1 < n && text[i + 1] == '\n') i++;
						else if (c == '#' || c == '/' && i + 1 < n && text[i + 1] == '/') while (i < n && text[i] != '\n' && text[i] != '\r') i++;
						else break;
					}
					if (i >= n) break;
					char ch = text[i];
					if (ch == '\n' || ch == '\r')
					{
						if (depth == 0 && lineHasTokens)
						{
							Add(Kind.Newline, i, i + 1);
							lineHasTokens = false;
						}
						i++;
						continue;
					}
					if (!lineHasTokens)
					{
						Indent(indents, columns[i] - 1, i);
						lineHasTokens = true;
					}
					int s = i;
					if (char.IsLetter(ch) || ch == '_')
					{
						while (i < n && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
						Add(Keywords.Contains(text.Substring(s, i - s)) ? Kind.Keyword : Kind.Name, s, i);
					}
					else if (char.IsDigit(ch)) i = LexNumber(s);
					else if (ch == '"' || ch == '\'') i = LexString(s);
					else
					{
						var op = Operators.FirstOrDefault(o => string.CompareOrdinal(text, i, o, 0, o.Length) == 0) ?? ch.ToString();
						i += op.Length;
						if (op == "(" || op == "[") depth++;
						else if ((op == ")" || op == "]") && depth > 0) depth--;
						Add(Kind.Op, s, i);
					}
				}
				if (lineHasTokens) Add(Kind.Newline, n, n);
				for (int k = 1; k < indents.Count; k++) Add(Kind.Dedent, n, n);
				Add(Kind.Eof, n, n);
			}

			void Indent(List<int> indents, int width, int at)
			{
				if (width > indents[indents.Count - 1])
				{
					indents.Add(width);
					Add(Kind.Indent, at, at);
					return;
				}
				while (width < indents[indents.Count - 1])
				{
					if (indents[indents.Count - 2] < width)
					{
						// Dedented to no enclosing level: the block goes on at the new width.
						indents[indents.Count - 1] = width;
						Error(at, "Inconsistent indentation.");
						break;
					}
					indents.RemoveAt(indents.Count - 1);
					Add(Kind.Dedent, at, at);
				}
			}

			/// <summary>
			/// Only decimal digits, a fraction, an exponent and an `f` suffix are read. Boo's
			/// hexadecimal literals such as `0xFF` lex here as the integer 0 followed by a name.
			/// </summary>
			int LexNumber(int s)
			{
				int i = s, n = text.Length;
				bool isFloat = false;
				while (i < n && char.IsDigit(text[i])) i++;
				if (i + 1 < n && text[i] == '.' && char.IsDigit(text[i + 1]))
				{
					isFloat = true;
					for (i++; i < n && char.IsDigit(text[i]); i++) {}
				}
				if (i + 1 < n && (text[i] == 'e' || text[i] == 'E') && (char.IsDigit(text[i + 1]) || i + 2 < n && "+-".IndexOf(text[i + 1]) >= 0 && char.IsDigit(text[i + 2])))
				{
					isFloat = true;
					for (i += 2; i < n && char.IsDigit(text[i]); i++) {}
				}
				var digits = text.Substring(s, i - s);
				if (i < n && (text[i] == 'f' || text[i] == 'F'))
				{
					isFloat = true;
					i++;
				}
				if (isFloat) Add(Kind.Float, s, i, double.Parse(digits, CultureInfo.InvariantCulture));
				else
				{
					if (!long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out long value)) Error(s, "Integer literal is too large.");
					Add(Kind.Int, s, i, value);
				}
				return i;
			}

			/// <summary>
			/// A literal must close on its own line, and its text is kept as written apart from the
			/// listed escapes. Boo's triple-quoted strings and the `${...}` interpolation of
			/// double-quoted strings are not recognised.
			/// </summary>
			int LexString(int s)
			{
				char quote = text[s];
				var value = new StringBuilder();
				int i = s + 1, n = text.Length;
				while (true)
				{
					if (i >= n || text[i] == '\n' || text[i] == '\r')
					{
						Error(s, "Unterminated string literal.");
						break;
					}
					char c = text[i++];
					if (c == quote) break;
					if (c == '\\' && i < n && text[i] != '\n' && text[i] != '\r')
					{
						c = text[i++];
						int k = "ntr0".IndexOf(c);
						if (k >= 0) c = "\n\t\r\0"[k];
						else if (c != '\\' && c != '\'' && c != '"') value.Append('\\');
					}
					value.Append(c);
				}
				Add(Kind.String, s, i, value.ToString());
				return i;
			}

			#endregion

			#region Parser helpers

			Token Cur { get { return tokens[p]; } }

			Token Peek(int k) { return tokens[Math.Min(p + k, tokens.Count - 1)]; }

			Token Next()
			{
				var t = tokens[p];
				if (t.Kind < Kind.Newline) last = t;
				if (t.Kind != Kind.Eof) p++;
				return t;
			}

			bool Is(string s) { return (Cur.Kind == Kind.Op || Cur.Kind == Kind.Keyword) && Cur.Text == s; }

			bool Accept(string s)
			{
				if (!Is(s)) return false;
				Next();
				return true;
			}

			Token Expect(string s)
			{
				if (!Is(s)) throw Unexpected("'" + s + "'");
				return Next();
			}

			Token ExpectName()
			{
				if (Cur.Kind != Kind.Name) throw Unexpected("a name");
				return Next();
			}

			void EndLine()
			{
				if (Cur.Kind != Kind.Newline) throw Unexpected("end of line");
				Next();
			}

			SyntaxError Unexpected(string expected)
			{
				var t = Cur;
				var what = t.Kind == Kind.Newline ? "end of line" : t.Kind == Kind.Indent ? "indentation" : t.Kind == Kind.Dedent ? "end of block" : t.Kind == Kind.Eof ? "end of file" : "'" + t.Text + "'";
				return new SyntaxError(t.Start, "Unexpected " + what + (expected == null ? "" : ", expected " + expected) + ".");
			}

			/// <summary>Sets the node's positions and code: lexical info at offset lex, the text from start to end (exclusive).</summary>
			T At<T>(T node, int lex, int start, int end) where T : Node
			{
				node.LexicalInfo = Where(lex);
				node.EndSourceLocation = new SourceLocation(lines[end - 1], columns[end - 1]);
				node.Code = text.Substring(start, end - start);
				spans[node] = (start, end);
				return node;
			}

			T At<T>(T node, int start, int end) where T : Node { return At(node, start, start, end); }

			int S(Node node) { return spans[node].Start; }

			int E(Node node) { return spans[node].End; }

			/// <summary>Parses lines with item until the end of the block; a line that fails is reported and skipped.</summary>
			void Lines(Action item)
			{
				bool failed = false;
				while (Cur.Kind != Kind.Dedent && Cur.Kind != Kind.Eof)
				{
					if (Cur.Kind == Kind.Indent)
					{
						// An indented block nobody asked for (after a failed line: silently) is skipped.
						if (!failed) Error(Cur.Start, "Unexpected indentation.");
						int depth = 0;
						do
						{
							if (Cur.Kind == Kind.Indent) depth++;
							else if (Cur.Kind == Kind.Dedent) depth--;
							Next();
						} while (depth > 0 && Cur.Kind != Kind.Eof);
						continue;
					}
					int start = p;
					try
					{
						item();
						failed = false;
					}
					catch (SyntaxError e)
					{
						Error(e.Offset, e.Message);
						failed = true;
						// Unless the failed line is already over (an expected block was missing), skip the rest of it.
						if (p > start && tokens[p - 1].Kind >= Kind.Newline) continue;
						while (Cur.Kind != Kind.Eof && Next().Kind != Kind.Newline) {}
					}
				}
			}

			/// <summary>After a `:`: a newline and an indented block of lines.</summary>
			void Body(Action item)
			{
				EndLine();
				if (Cur.Kind != Kind.Indent) throw Unexpected("an indented block");
				Next();
				Lines(item);
				Next();
			}

			#endregion

			#region Declarations

			public Module ParseModule()
			{
				Lex();
				var module = new Module { FileName = fileName, LexicalInfo = new LexicalInfo(fileName, 1, 1), Code = text };
				// A module here may hold only imports and classes. Boo also allows module-level
				// functions and statements, which are reported here as "expected 'import' or
				// 'class'".
				Lines(() =>
				{
					if (Is("import"))
					{
						var keyword = Next();
						var import = At(new Import { Namespace = DottedName() }, keyword.Start, last.End);
						EndLine();
						module.Imports.Add(import);
					}
					else module.Members.Add(ParseClass());
				});
				if (last != null) module.EndSourceLocation = new SourceLocation(lines[last.End - 1], columns[last.End - 1]);
				Node.SetParents(module);
				errors.AddRange(found.OrderBy(e => e.LexicalInfo.Line).ThenBy(e => e.LexicalInfo.Column));
				return module;
			}

			string DottedName()
			{
				var name = new StringBuilder(ExpectName().Text);
				while (Accept(".")) name.Append('.').Append(ExpectName().Text);
				return name.ToString();
			}

			TypeReference ParseType()
			{
				int start = Cur.Start;
				return At(new SimpleTypeReference { Name = DottedName() }, start, last.End);
			}

			ClassDefinition ParseClass()
			{
				var first = Cur;
				while (Cur.Kind == Kind.Name && Modifiers.Contains(Cur.Text)) Next();
				if (!Is("class")) throw Unexpected("'import' or 'class'");
				Next();
				var cls = new ClassDefinition { Name = ExpectName().Text };
				if (Accept("("))
				{
					if (!Is(")")) do cls.BaseTypes.Add(ParseType()); while (Accept(","));
					Expect(")");
				}
				Expect(":");
				if (Accept("pass")) EndLine();
				else Body(() => ParseMember(cls));
				return At(cls, first.Start, last.End);
			}

			void ParseMember(ClassDefinition cls)
			{
				var first = Cur;
				bool isStatic = false, isFinal = false;
				while (Cur.Kind == Kind.Name && Modifiers.Contains(Cur.Text) && (Peek(1).Kind == Kind.Name || Peek(1).Kind == Kind.Keyword && Peek(1).Text != "as"))
				{
					var modifier = Next().Text;
					isStatic |= modifier == "static";
					isFinal |= modifier == "final";
				}
				TypeMember member;
				if (Is("pass") && first == Cur)
				{
					Next();
					EndLine();
					return;
				}
				if (Accept("def"))
				{
					var method = new Method { Name = ExpectName().Text, IsStatic = isStatic };
					Expect("(");
					if (!Is(")")) do
					{
						var name = ExpectName();
						var parameter = new ParameterDeclaration { Name = name.Text };
						if (Accept("as")) parameter.Type = ParseType();
						method.Parameters.Add(At(parameter, name.Start, last.End));
					} while (Accept(","));
					Expect(")");
					if (Accept("as")) method.ReturnType = ParseType();
					Expect(":");
					method.Body = ParseBlock();
					member = method;
				}
				else
				{
					// Any member not starting with `def` must be a field ending with `as T` and/or
					// `= value` on one line. A Boo property such as `Name as string:` with get and
					// set blocks fails at the `:`.
					var field = new Field { Name = ExpectName().Text, IsStatic = isStatic, IsFinal = isFinal };
					if (!Is("as") && !Is("=")) throw Unexpected("'as' or '='");
					if (Accept("as")) field.Type = ParseType();
					if (Accept("=")) field.Initializer = ParseExpression();
					member = field;
				}
				At(member, first.Start, last.End);
				if (member is Field) EndLine();
				member.DeclaringType = cls;
				cls.Members.Add(member);
			}

			#endregion

			#region Statements

			/// <summary>After a `:`: an indented block, or one statement on the same line.</summary>
			Block ParseBlock()
			{
				var block = new Block();
				int first = p;
				if (Cur.Kind == Kind.Newline) Body(() => ParseStatement(block));
				else ParseStatement(block);
				if (block.Statements.Count > 0) return At(block, S(block.Statements[0]), E(block.LastStatement));
				while (tokens[first].Kind >= Kind.Newline && tokens[first].Kind != Kind.Eof) first++;
				return At(block, tokens[first].Start, Math.Max(last.End, tokens[first].End));
			}

			void ParseStatement(Block block)
			{
				var t = Cur;
				Statement statement = null;
				if (Accept("pass")) EndLine();
				else if (Is("if")) statement = ParseIf();
				else if (Accept("for"))
				{
					var name = ExpectName();
					var declaration = new Declaration { Name = name.Text };
					if (Accept("as")) declaration.Type = ParseType();
					At(declaration, name.Start, last.End);
					Expect("in");
					var loop = new ForStatement { Declaration = declaration, Iterator = ParseExpression() };
					Expect(":");
					loop.Block = ParseBlock();
					statement = At(loop, t.Start, E(loop.Block));
				}
				else
				{
					if (Accept("return") || Accept("yield"))
					{
						var value = Cur.Kind == Kind.Newline ? null : ParseExpression();
						statement = t.Text == "return" ? new ReturnStatement { Expression = value } : (Statement)new YieldStatement { Expression = value };
					}
					else if (Cur.Kind == Kind.Name && Peek(1).Kind == Kind.Keyword && Peek(1).Text == "as")
					{
						var name = Next();
						Next();
						var declaration = At(new Declaration { Name = name.Text, Type = ParseType() }, name.Start, last.End);
						statement = new DeclarationStatement { Declaration = declaration, Initializer = Accept("=") ? ParseExpression() : null };
					}
					else statement = new ExpressionStatement { Expression = ParseExpression() };
					At(statement, t.Start, last.End);
					EndLine();
				}
				if (statement != null) block.Statements.Add(statement);
			}

			IfStatement ParseIf()
			{
				var keyword = Next();
				var statement = new IfStatement { Condition = ParseExpression() };
				Expect(":");
				statement.TrueBlock = ParseBlock();
				if (Is("elif"))
				{
					var nested = ParseIf();
					statement.FalseBlock = At(new Block(), S(nested), E(nested));
					statement.FalseBlock.Statements.Add(nested);
				}
				else if (Accept("else"))
				{
					Expect(":");
					statement.FalseBlock = ParseBlock();
				}
				return At(statement, keyword.Start, E(statement.FalseBlock ?? statement.TrueBlock));
			}

			#endregion

			#region Expressions

			Expression ParseExpression()
			{
				var left = Level(0);
				if (Cur.Kind != Kind.Op || !AssignmentOperators.Contains(Cur.Text)) return left;
				var op = Next();
				return Binary(left, op.Text, op.Start, ParseExpression());
			}

			Expression Binary(Expression left, string op, int at, Expression right)
			{
				return At(new BinaryExpression { Operator = op, Left = left, Right = right }, at, S(left), E(right));
			}

			/// <summary>
			/// `not` is the only word operator besides `and`, `or` and `is`. Boo's `isa`, `in` and
			/// `not in` operators are not parsed as binary operators.
			/// </summary>
			Expression Level(int i)
			{
				if (i == Levels.Length) return TryCast();
				if (Levels[i] == null) return Is("not") ? Unary(Next(), Level(i)) : Level(i + 1);
				var e = Level(i + 1);
				while ((Cur.Kind == Kind.Op || Cur.Kind == Kind.Keyword) && Levels[i].Contains(Cur.Text))
				{
					var op = Next();
					var text = op.Text == "is" && Accept("not") ? "is not" : op.Text;
					e = Binary(e, text, op.Start, Level(i + 1));
				}
				return e;
			}

			Expression Unary(Token op, Expression operand)
			{
				return At(new UnaryExpression { Operator = op.Text, Operand = operand }, op.Start, E(operand));
			}

			Expression TryCast()
			{
				var e = UnaryOperand();
				while (Is("as"))
				{
					var keyword = Next();
					var type = ParseType();
					e = At(new TryCastExpression { Target = e, Type = type }, keyword.Start, S(e), E(type));
				}
				return e;
			}

			Expression UnaryOperand()
			{
				return Is("-") || Is("!") || Is("~") ? Unary(Next(), UnaryOperand()) : Postfix();
			}

			/// <summary>
			/// After a primary, only member access, calls and `[of T]` generic arguments are taken.
			/// Boo's indexing and slicing such as `a[i]` or `a[1:2]` end the expression at the `[`,
			/// giving a syntax error.
			/// </summary>
			Expression Postfix()
			{
				var e = Primary();
				while (true)
				{
					if (Accept("."))
					{
						var name = ExpectName();
						e = At(new MemberReferenceExpression { Target = e, Name = name.Text }, name.Start, S(e), name.End);
					}
					else if (Is("("))
					{
						var open = Next();
						var call = new MethodInvocationExpression { Target = e };
						Items(call.Arguments, ")");
						e = At(call, open.Start, S(e), last.End);
					}
					else if (Is("[") && Peek(1).Kind == Kind.Keyword && Peek(1).Text == "of")
					{
						var open = Next();
						Next();
						var generic = new GenericReferenceExpression { Target = e };
						do generic.GenericArguments.Add(ParseType()); while (Accept(","));
						Expect("]");
						e = At(generic, open.Start, S(e), last.End);
					}
					else return e;
				}
			}

			/// <summary>Comma-separated expressions (a trailing comma allowed) up to and including close.</summary>
			void Items(ExpressionCollection items, string close)
			{
				while (!Accept(close))
				{
					items.Add(ParseExpression());
					if (!Is(close)) Expect(",");
				}
			}

			Expression Primary()
			{
				var t = Cur;
				switch (t.Kind)
				{
					case Kind.Name: Next(); return At(new ReferenceExpression { Name = t.Text }, t.Start, t.End);
					case Kind.Int: Next(); return At(new IntegerLiteralExpression { Value = (long)t.Value }, t.Start, t.End);
					case Kind.Float: Next(); return At(new DoubleLiteralExpression { Value = (double)t.Value, IsSingle = char.ToLowerInvariant(text[t.End - 1]) == 'f' }, t.Start, t.End);
					case Kind.String: Next(); return At(new StringLiteralExpression { Value = (string)t.Value }, t.Start, t.End);
				}
				if (Accept("self")) return At(new SelfLiteralExpression(), t.Start, t.End);
				if (Accept("true") || Accept("false")) return At(new BoolLiteralExpression { Value = t.Text == "true" }, t.Start, t.End);
				if (Accept("null")) return At(new NullLiteralExpression(), t.Start, t.End);
				if (Accept("["))
				{
					var list = new ListLiteralExpression();
					Items(list.Items, "]");
					return At(list, t.Start, last.End);
				}
				if (Accept("("))
				{
					var array = new ArrayLiteralExpression();
					if (!Is(")"))
					{
						var e = ParseExpression();
						if (Accept(")"))
						{
							// (e) is e itself; only its span, used by the enclosing node, takes in the parentheses.
							spans[e] = (t.Start, last.End);
							return e;
						}
						Expect(",");
						array.Items.Add(e);
					}
					Items(array.Items, ")");
					return At(array, t.Start, last.End);
				}
				if (Accept("cast"))
				{
					Expect("(");
					var cast = new CastExpression { Type = ParseType() };
					Expect(",");
					cast.Target = ParseExpression();
					Expect(")");
					return At(cast, t.Start, last.End);
				}
				if (Accept("typeof"))
				{
					Expect("(");
					var type = new TypeofExpression { Type = ParseType() };
					Expect(")");
					return At(type, t.Start, last.End);
				}
				throw Unexpected(null);
			}

			#endregion
		}
	}
}
