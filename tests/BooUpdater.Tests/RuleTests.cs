using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;
using Xunit;

namespace BooUpdater.Tests
{
	/// <summary>
	/// The rules the jobs rest on: edit application, document positions, qualification, spec
	/// matching, and the visitor branches that the job tests do not take.
	/// </summary>
	public class RuleTests
	{
		const string Header = "import UnityEngine\n\nclass Test(MonoBehaviour):\n";

		static LexicalInfo At(int line, int column) => new LexicalInfo("a.boo", line, column);

		static SourcePosition Pos(int line, int column) => new SourcePosition(line, column);

		/// <summary>
		/// Returns the new contents of a.boo. Single fails when the collector holds no edit for it,
		/// since ApplyOn leaves such files out.
		/// </summary>
		static string Apply(ReplacementCollector collector, string text) =>
			collector.ApplyOn(new[] { new SourceFile("a.boo", text) }).Single().Contents;

		[Fact]
		public void InsertsAtOnePositionKeepTheirOrderAndFilesWithoutEditsAreLeftOut()
		{
			var collector = new ReplacementCollector(4);
			// Two inserts at one place come out in the order they were added, both before column
			// 2. b.boo has no edits and is not in the result.
			collector.Insert(Pos(1, 2), "X", At(1, 2));
			collector.Insert(Pos(1, 2), "Y", At(1, 2));

			var changed = collector.ApplyOn(new[] { new SourceFile("b.boo", "ab\n"), new SourceFile("a.boo", "ab\n") }).ToList();

			Assert.Equal("a.boo", changed.Single().FileName);
			Assert.Equal("aXYb\n", changed.Single().Contents);
		}

		[Fact]
		public void MoveCarriesEditsMadeInsideItAndLaterEditsFollowTheMovedText()
		{
			var collector = new ReplacementCollector(4);
			// In 'abc de', column 2 becomes 'B', columns 1-3 move to column 7 (the line end), and
			// '!' goes in before column 3. The replacement and the insert travel with the moved
			// text, giving ' de' then 'aB!c'.
			collector.Replace(new SourceRange(1, 2, 1, 2), "B", At(1, 2));
			collector.Move(new SourceRange(1, 1, 1, 3), Pos(1, 7), At(1, 1));
			collector.Insert(Pos(1, 3), "!", At(1, 3));

			Assert.Equal(" deaB!c\n", Apply(collector, "abc de\n"));
		}

		[Fact]
		public void MoveToTextTakenByAnEarlierMoveGoesWhereThatTextWasCut()
		{
			// MethodRetargeter's swap of go.M(clip, t).
			var collector = new ReplacementCollector(4);
			// In 'go.M(clip, t)', 'go' (columns 1-2) is sent to column 6, which the next move
			// takes away as 'clip' (6-9) to column 1. So 'go' lands where 'clip' was cut, and 'M'
			// at column 4 becomes 'N'.
			collector.Move(new SourceRange(1, 1, 1, 2), Pos(1, 6), At(1, 1));
			collector.Move(new SourceRange(1, 6, 1, 9), Pos(1, 1), At(1, 6));
			collector.Replace(new SourceRange(1, 4, 1, 4), "N", At(1, 6));

			Assert.Equal("clip.N(go, t)\n", Apply(collector, "go.M(clip, t)\n"));
		}

		[Fact]
		public void StatementMarkerBecomesIndentationOfContextStatementAndLaterPositionsStayRight()
		{
			// MethodSignatureChanger's removal of f() from obj.M(a, f()).
			var collector = new ReplacementCollector(4);
			collector.Move(new SourceRange(2, 14, 2, 17), Pos(2, 5), At(2, 5));
			collector.Replace(new SourceRange(2, 12, 2, 13), ")", At(2, 13));
			collector.Replace(new SourceRange(2, 17, 2, 17), "[@BOO-STATEMENT@]", At(2, 15), At(2, 5));
			collector.Insert(Pos(2, 14), "M_2_15 = ", At(2, 15));
			collector.Replace(new SourceRange(2, 9, 2, 9), "N", At(2, 9));

			Assert.Equal("def F():\n\tM_2_15 = f()\n\tobj.N(a)\n", Apply(collector, "def F():\n\tobj.M(a, f())\n"));
		}

		[Fact]
		public void DocumentConvertsPositionsWithTabsAndCarriageReturns()
		{
			// Columns: line 1 a1 b2 tab3 c5; line 2 tab1 x5 =7 y9.
			var doc = new BooDocument("ab\tc\r\n\tx = y\r\n", 4);

			// Offsets count every character, \r included: a0 b1 tab2 c3 \r4 \n5 tab6 x7 space8 =9
			// space10 y11. The tab at column 3 jumps to column 5, so tab stops come every four
			// columns.
			Assert.Equal(3, doc.GetOffset(1, 5));
			Assert.Equal(11, doc.GetOffset(2, 9));
			Assert.Equal("(2,5)", doc.OffsetToSourceLocation(7).ToString());

			// The search runs backwards from the given position across line breaks and stops at
			// the nearest hit. It gives (-1,-1) when the character does not occur.
			Assert.Equal("(2,7)", doc.FindPrevious(At(2, 9), '=').ToString());
			Assert.Equal("(1,2)", doc.FindPrevious(At(2, 9), 'b').ToString());
			Assert.Equal("(1,5)", doc.FindPrevious(At(2, 9), 'c').ToString());
			Assert.Equal("(-1,-1)", doc.FindPrevious(At(2, 9), 'q').ToString());

			// The text must occur at the start position, and the result is the place of its last
			// character, (2,9) for 'y'. A mismatch, or text longer than what remains, gives null.
			Assert.Equal("(2,9)", doc.EndSourceLocationFor(At(2, 5), "x = y").ToString());
			Assert.Null(doc.EndSourceLocationFor(At(2, 5), "x = z"));
			Assert.Null(doc.EndSourceLocationFor(At(2, 5), "x = y\r\n+"));

			// The result is the first non-blank character after the token, even on a later line.
			// After 'c' come \r\n and a tab, so the answer is (2,5). A missing token gives null.
			Assert.Equal("(2,9)", doc.TokenSourceLocationFollowing(At(2, 5), "=").ToString());
			Assert.Equal("(2,5)", doc.TokenSourceLocationFollowing(At(1, 1), "c").ToString());
			Assert.Null(doc.TokenSourceLocationFollowing(At(1, 1), "as"));
		}

		[Fact]
		public void QualifiesAsImportsAndUserClassesRequire()
		{
			const string full = "UnityEngine.SceneManagement.SceneManager";
			var none = new CompileUnit();
			var imported = new HashSet<string> { "UnityEngine.SceneManagement" };
			var clashing = new CompileUnit();
			clashing.Modules.Add(new Module());
			clashing.Modules[0].Members.Add(new ClassDefinition { Name = "SceneManager" });
			var elsewhere = new CompileUnit();
			elsewhere.Modules.Add(new Module());
			elsewhere.Modules[0].Members.Add(new ClassDefinition { Name = "SceneManager", EnclosingNamespace = new NamespaceDeclaration { Name = "Other" } });

			// With UnityEngine.SceneManagement imported the short name is enough; with only
			// UnityEngine imported the full name is needed.
			Assert.Equal("SceneManager", "SceneManager".QualifyAsRequired(full, imported, none));
			Assert.Equal(full, "SceneManager".QualifyAsRequired(full, new HashSet<string> { "UnityEngine" }, none));
			// A user class named SceneManager outside any namespace clashes with the short name,
			// so the full one is kept even with the import. One inside namespace Other does not
			// clash. A target without a namespace stays as given.
			Assert.Equal(full, "SceneManager".QualifyAsRequired(full.ParseType(), imported, clashing));
			Assert.Equal("SceneManager", "SceneManager".QualifyAsRequired(full.ParseType(), imported, elsewhere));
			Assert.Equal("SceneManager", "SceneManager".QualifyAsRequired("SceneManager", imported, clashing));
		}

		[Fact]
		public void TypeSpecsMatchOnNamespaceNameNestingAndAssemblyWhenBothNameOne()
		{
			var nested = "Ns.Outer/Inner".ParseType();

			// Both '/' and '+' separate a nested type from its outer type, and the full name uses
			// '+'. The outer type takes part in matching, so Ns.Inner differs from Ns.Outer/Inner.
			Assert.Equal("Ns.Outer+Inner", nested.FullyQualifiedName);
			Assert.True(nested.Matches("Ns.Outer+Inner".ParseType()));
			Assert.False(nested.Matches("Ns.Other/Inner".ParseType()));
			Assert.False(nested.Matches("Ns.Inner".ParseType()));
			// A null and an empty second argument count as the same.
			Assert.True(new TypeReferenceSpec(null, null, "T").Matches(new TypeReferenceSpec(null, "", "T")));
			// A bracketed assembly name counts only when both specs give one, and then the two
			// names must agree.
			Assert.True("[UnityEngine]UnityEngine.Object".ParseType().Matches("UnityEngine.Object".ParseType()));
			Assert.False("[UnityEngine]UnityEngine.Object".ParseType().Matches("[Other]UnityEngine.Object".ParseType()));
		}

		[Fact]
		public void MemberSpecsMatchWildcardNamesAndParameterListsAndNeverNull()
		{
			var addString = Updater.Member("UnityEngine.GameObject::AddComponent", true, "System.String");

			// '*' matches any member of the same type only. A method spec without parameter types
			// matches one that has them, while given types must agree. MemberReferenceSpec.Null
			// matches nothing, not even a wildcard or itself.
			Assert.True(Updater.Member("UnityEngine.GameObject::*").Matches(addString));
			Assert.False(Updater.Member("UnityEngine.Component::*").Matches(addString));
			Assert.True(Updater.Member("UnityEngine.GameObject::AddComponent", true).Matches(addString));
			Assert.False(Updater.Member("UnityEngine.GameObject::AddComponent", true, "System.Int32").Matches(addString));
			Assert.True(Updater.Member("UnityEngine.GameObject::AddComponent", true, "System.String").Matches(addString));
			Assert.False(new MemberReferenceSpec(null, "*", null, false, null).Matches(MemberReferenceSpec.Null));
			Assert.False(MemberReferenceSpec.Null.Matches(MemberReferenceSpec.Null));
		}

		[Fact]
		public void FindMatchPrefersTheExactNameOverTheWildcard()
		{
			var wildcard = new MemberReferenceReplacementConfig { Source = Updater.Member("UnityEngine.GameObject::*") };
			var exact = new MemberReferenceReplacementConfig { Source = Updater.Member("UnityEngine.GameObject::AddComponent", true, "System.String") };
			var configs = new[] { wildcard, exact };

			// The exact entry wins although the wildcard comes first in the array. Other
			// GameObject members fall back to the wildcard, and members of another type give null.
			Assert.Same(exact, configs.FindMatch(Updater.Member("UnityEngine.GameObject::AddComponent", true, "System.String")));
			Assert.Same(wildcard, configs.FindMatch(Updater.Member("UnityEngine.GameObject::SampleAnimation")));
			Assert.Null(configs.FindMatch(Updater.Member("UnityEngine.Component::AddComponent", true, "System.String")));
		}

		static ConfigurationProvider Replacing(string source, string target, bool targetIsMethod, params string[] parameterTypes)
		{
			var configuration = new ConfigurationProvider();
			configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Updater.Member(source, false, parameterTypes), Target = Updater.Member(target, targetIsMethod) });
			return configuration;
		}

		[Fact]
		public void MemberReferenceReplacerRequalifiesAsImportsRequire()
		{
			const string call = "\tdef F():\n\t\tApplication.LoadLevel(\"Menu\")\n";
			var load = Replacing("UnityEngine.Application::LoadLevel", "UnityEngine.SceneManagement.SceneManager::LoadScene", true, "System.String");
			var keepName = Replacing("UnityEngine.Application::LoadLevel", "UnityEngine.SceneManagement.SceneManager::*", true, "System.String");

			// Without an import of UnityEngine.SceneManagement the new type is written in full;
			// with it, SceneManager alone is enough. A '*' target name keeps the old member name
			// LoadLevel and changes only the type.
			Assert.Equal(Header + "\tdef F():\n\t\tUnityEngine.SceneManagement.SceneManager.LoadScene(\"Menu\")\n", Updater.Run(load, Header + call).Text);
			Assert.Equal("import UnityEngine.SceneManagement\n" + Header + "\tdef F():\n\t\tSceneManager.LoadScene(\"Menu\")\n", Updater.Run(load, "import UnityEngine.SceneManagement\n" + Header + call).Text);
			Assert.Equal(Header + "\tdef F():\n\t\tUnityEngine.SceneManagement.SceneManager.LoadLevel(\"Menu\")\n", Updater.Run(keepName, Header + call).Text);
		}

		[Fact]
		public void MemberReferenceReplacerCallsAPropertyThatBecameAMethod()
		{
			var configuration = Replacing("UnityEngine.Component::gameObject", "UnityEngine.Component::GetGameObject", true);

			// gameObject is read as a property, and a method target adds '()' so the replacement
			// becomes a call.
			Assert.Equal(Header + "\tdef F():\n\t\tgo = GetGameObject()\n", Updater.Run(configuration, Header + "\tdef F():\n\t\tgo = gameObject\n").Text);
		}

		[Fact]
		public void MemberReferenceReplacerRenamesAGenericMethodReferenceOfAnOverloadedName()
		{
			var configuration = Replacing("UnityEngine.Component::GetComponent", "UnityEngine.Component::GetComponentInChildren", true);
			const string body = "\tdef F(t as Test):\n\t\tb = t.GetComponent[of Rigidbody]()\n";

			// The [of Rigidbody] type argument and the call stay; only the name changes.
			Assert.Equal(Header + body.Replace("GetComponent[", "GetComponentInChildren["), Updater.Run(configuration, Header + body).Text);
		}

		static ConfigurationProvider AddComponentByString()
		{
			var configuration = new ConfigurationProvider();
			configuration.StringBasedMethodsToReplace.Add(new StringBasedMethodReplacerConfig { Source = Updater.Member("UnityEngine.GameObject::AddComponent", true, "System.String") });
			return configuration;
		}

		[Fact]
		public void AddComponentWithAStringConstantBecomesGeneric()
		{
			const string script = Header + "\tstatic final Kind = \"Rigidbody\"\n\n\tdef F(go as GameObject):\n\t\tgo.AddComponent(Kind)\n";

			// Kind is a static final string, so its value 'Rigidbody' becomes the generic
			// argument.
			Assert.Equal(script.Replace("AddComponent(Kind)", "AddComponent[of Rigidbody]()"), Updater.Run(AddComponentByString(), script).Text);
		}

		[Fact]
		public void AddComponentWithAnUnresolvedNameGoesThroughTheRuntimeHelper()
		{
			const string explicitReceiver = Header + "\tdef F(go as GameObject):\n\t\tgo.AddComponent(Kind())\n\n\tdef Kind() as string:\n\t\treturn \"Rigidbody\"\n";
			const string implicitSelf = "import UnityEngine\n\nclass Test(GameObject):\n\tdef F(n as string):\n\t\tAddComponent(n)\n";

			// Kind() is not a constant, so the call goes through
			// APIUpdaterRuntimeServices.AddComponent. It passes the receiver, the place of the
			// call as file(line,column) and the original argument; (5,9) is where 'go' starts
			// after two tabs. Without an explicit receiver, as in this class derived from
			// GameObject, self is passed.
			Assert.Equal(explicitReceiver.Replace("go.AddComponent(Kind())", "UnityEngineInternal.APIUpdaterRuntimeServices.AddComponent(go, \"Test.boo(5,9)\", Kind())"), Updater.Run(AddComponentByString(), explicitReceiver).Text);
			Assert.Equal("import UnityEngine\n\nclass Test(GameObject):\n\tdef F(n as string):\n\t\tUnityEngineInternal.APIUpdaterRuntimeServices.AddComponent(self, \"Test.boo(5,9)\", n)\n", Updater.Run(AddComponentByString(), implicitSelf).Text);
		}

		static ConfigurationProvider Removing(string method, int[] removals, params string[] parameterTypes)
		{
			var configuration = new ConfigurationProvider();
			configuration.MethodSignatureChanges.Add(new MethodSignatureChangeConfig { Source = Updater.Member(method, true, parameterTypes), Removals = removals });
			return configuration;
		}

		[Fact]
		public void SignatureChangeMovesAnArgumentWithSideEffectsInFrontOfTheStatement()
		{
			const string tail = "\n\tdef Spin() as int:\n\t\treturn 1\n";
			var configuration = Removing("UnityEngine.Rigidbody::AddForce", new[] { 1 }, "UnityEngine.Vector3", "System.Int32");

			var result = Updater.Run(configuration, Header + "\tdef F(body as Rigidbody):\n\t\tbody.AddForce(Vector3.zero, Spin())\n" + tail);

			Assert.Equal(Header + "\tdef F(body as Rigidbody):\n\t\tAddForce_5_41 = Spin()\n\t\tbody.AddForce(Vector3.zero)\n" + tail, result.Text);

			const string count = "\n\tdef Count(items as object) as int:\n\t\treturn 1\n";
			result = Updater.Run(configuration, Header + "\tdef F(body as Rigidbody):\n\t\tbody.AddForce(Vector3.zero, Count(()))\n" + count);
			Assert.Equal(Header + "\tdef F(body as Rigidbody):\n\t\tAddForce_5_42 = Count(())\n\t\tbody.AddForce(Vector3.zero)\n" + count, result.Text);
		}

		[Fact]
		public void SignatureChangeRemovesConsecutiveArgumentsInOrder()
		{
			const string methods = "\tdef M(a as Test, b as int, c as int):\n\t\tpass\n\n\tdef N(b as int, c as int):\n\t\tpass\n\n\tdef F() as int:\n\t\treturn 1\n\n\tdef G() as int:\n\t\treturn 2\n\n\tdef H():\n";
			var configuration = Removing("Test::M", new[] { 1, 2 }, "Test", "System.Int32", "System.Int32");
			configuration.MethodSignatureChanges.Add(new MethodSignatureChangeConfig { Source = Updater.Member("Test::N", true, "System.Int32", "System.Int32"), Removals = new[] { 0, 1 } });

			var result = Updater.Run(configuration, Header + methods + "\t\tself.M(self, F(), G())\n\t\tself.N(F(), G())\n");

			Assert.Equal(Header + methods + "\t\tM_17_23 = F()\n\t\tM_17_28 = G()\n\t\tself.M(self)\n\t\tN_18_17 = F()\n\t\tN_18_22 = G()\n\t\tself.N()\n", result.Text);
		}

		[Fact]
		public void MemberRemovalKeepsACallTargetAndANonLiteralArgument()
		{
			const string tail = "\n\tdef Flag() as bool:\n\t\treturn true\n";
			var configuration = new ConfigurationProvider();
			configuration.MemberReferencesToRemove.Add(new MemberReferenceReplacementConfig { Source = Updater.Member("UnityEngine.GameObject::SetActiveRecursively", true, "System.Boolean") });

			var result = Updater.Run(configuration, Header + "\tdef F():\n\t\tGameObject().SetActiveRecursively(Flag())\n" + tail);

			// The call goes, but its target GameObject() and its argument Flag() are each kept in
			// an assignment. The target is named after column 22, where SetActiveRecursively
			// starts, and the argument after column 47, the '(' of Flag().
			Assert.Equal(Header + "\tdef F():\n\t\tSetActiveRecursively_5_22 = GameObject()\n\t\tSetActiveRecursively_5_47 = Flag()\n" + tail, result.Text);
		}

		[Fact]
		public void RetargetingANonInvocationIsLoggedAndLeft()
		{
			var configuration = new ConfigurationProvider();
			configuration.MethodRetargets.Add(new MemberReferenceReplacementConfig { Source = Updater.Member("UnityEngine.GameObject::SampleAnimation", true, "UnityEngine.AnimationClip", "System.Single"), Target = Updater.Member("UnityEngine.AnimationClip::SampleAnimation", true) });

			var result = Updater.Run(configuration, Header + "\tdef F(go as GameObject):\n\t\tf = go.SampleAnimation\n");

			Assert.Null(result.Text);
			// go.SampleAnimation without parentheses is only a reference, so the script stays
			// unchanged. The warning gives the statement, the place (5,16) where SampleAnimation
			// starts, and the configured source and target.
			Assert.Equal("Script Updater [Warning]: Expression 'f = go.SampleAnimation' at Test.boo(5,16) is not a method invocation and could not be retargeted to 'UnityEngine.GameObject::SampleAnimation(UnityEngine.AnimationClip,System.Single) -> UnityEngine.AnimationClip::SampleAnimation()'." + System.Environment.NewLine, result.Log);
		}
	}
}
