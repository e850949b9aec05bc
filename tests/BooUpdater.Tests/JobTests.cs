using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Xunit;
using static BooUpdater.Tests.Updater;

namespace BooUpdater.Tests
{
	/// <summary>
	/// One test per job, each with a configuration holding that job's entry alone.
	/// </summary>
	public class JobTests
	{
		const string Header = "import UnityEngine\n\nclass Test(MonoBehaviour):\n\tdef F(go as GameObject):\n";

		static ConfigurationProvider DestroyObjectToDestroy()
		{
			var configuration = new ConfigurationProvider();
			configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Member("UnityEngine.Object::DestroyObject", true, "UnityEngine.Object"), Target = Member("UnityEngine.Object::Destroy", true) });
			return configuration;
		}

		[Fact]
		public void UpdatesScriptsAndReportsCompilerErrors()
		{
			var result = Run(DestroyObjectToDestroy(), Header + "\t\tObject.DestroyObject(go)\n\t\tmissing = Unknown\n");
			Assert.Equal(Header + "\t\tObject.Destroy(go)\n\t\tmissing = Unknown\n", result.Text);
			Assert.Contains("Script 'Test.boo' has compiler errors", result.Log);
			Assert.Contains("Test.boo(6,19): Unknown identifier: 'Unknown'.", result.Log);
			Assert.DoesNotContain("UnityUpgradable", result.Log);
			Assert.False(result.MorePasses);

			// Text is null when there is nothing to change: either the script already calls
			// Destroy, or the configuration holds no job.
			Assert.Null(Run(DestroyObjectToDestroy(), Header + "\t\tObject.Destroy(go)\n").Text);
			Assert.Null(Run(new ConfigurationProvider(), Header + "\t\tObject.DestroyObject(go)\n").Text);
		}

		[Fact]
		public void ReplacesDeprecatedComponentPropertyGetter()
		{
			var configuration = new ConfigurationProvider();
			configuration.PropertiesToReplace.Add(new PropertyReplacementConfig { Source = Member("UnityEngine.Component::rigidbody"), PropertyType = "Rigidbody" });
			// The deprecated getter becomes a generic GetComponent call and the rest of the
			// statement stays as it was; unlike the other jobs here, the result then asks for
			// another pass.
			var result = Run(configuration, Header + "\t\trigidbody.velocity = Vector3.zero\n");
			Assert.Equal(Header + "\t\tGetComponent[of Rigidbody]().velocity = Vector3.zero\n", result.Text);
			Assert.True(result.MorePasses);
		}

		[Fact]
		public void RenamesMemberReference()
		{
			Assert.Equal(Header + "\t\tObject.Destroy(go)\n", Run(DestroyObjectToDestroy(), Header + "\t\tObject.DestroyObject(go)\n").Text);

			var toExtension = new ConfigurationProvider();
			// The target is an extension method whose first parameter is the GameObject. The call
			// on 'other', typed only by inference from go, still matches and keeps its instance
			// syntax.
			toExtension.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Member("UnityEngine.GameObject::SetActiveRecursively", true, "System.Boolean"), Target = Member("UnityEngine.GameObjectExtensions::SetActive", true, "UnityEngine.GameObject", "System.Boolean") });
			Assert.Equal(Header + "\t\tother = go\n\t\tother.SetActive(true)\n", Run(toExtension, Header + "\t\tother = go\n\t\tother.SetActiveRecursively(true)\n").Text);
		}

		[Fact]
		public void RetargetsMethod()
		{
			var configuration = new ConfigurationProvider();
			configuration.MethodRetargets.Add(new MemberReferenceReplacementConfig { Source = Member("UnityEngine.GameObject::SampleAnimation", true, "UnityEngine.AnimationClip", "System.Single"), Target = Member("UnityEngine.AnimationClip::SampleAnimation", true) });
			// Receiver and first argument trade places, and the second argument stays where it is.
			var result = Run(configuration, Header + "\t\tclip as AnimationClip\n\t\tgo.SampleAnimation(clip, 0.5f)\n");
			Assert.Equal(Header + "\t\tclip as AnimationClip\n\t\tclip.SampleAnimation(go, 0.5f)\n", result.Text);
		}

		[Fact]
		public void ReplacesTypeReferences()
		{
			var configuration = new ConfigurationProvider();
			configuration.TypesToReplace.Add(new TypeReferenceUpdateConfig { Source = "UnityEngine.GUIText".ParseType(), Target = "UnityEngine.UI.Text".ParseType() });
			// With UnityEngine.UI imported, both the short GUIText in the declaration and the
			// qualified UnityEngine.GUIText in the type argument become plain Text.
			var result = Run(configuration, "import UnityEngine.UI\n" + Header + "\t\tlabel as GUIText = GetComponent[of UnityEngine.GUIText]()\n");
			Assert.Equal("import UnityEngine.UI\n" + Header + "\t\tlabel as Text = GetComponent[of Text]()\n", result.Text);
		}

		[Fact]
		public void RewritesStringBasedCall()
		{
			var configuration = new ConfigurationProvider();
			configuration.StringBasedMethodsToReplace.Add(new StringBasedMethodReplacerConfig { Source = Member("UnityEngine.GameObject::AddComponent", true, "System.String") });
			// A string literal naming a type becomes that type as generic argument. A string
			// argument to another call, here the GameObject constructor, leaves the script
			// unchanged.
			var result = Run(configuration, Header + "\t\tgo.AddComponent(\"Rigidbody\")\n");
			Assert.Equal(Header + "\t\tgo.AddComponent[of Rigidbody]()\n", result.Text);
			Assert.Null(Run(configuration, Header + "\t\tplayer = GameObject(\"Player\")\n").Text);
		}

		[Fact]
		public void FixesPropertyCasing()
		{
			var configuration = new ConfigurationProvider();
			configuration.PropertiesToFixCasing.Add(Member("UnityEngine.Object::name"));
			// Both the member access go.name and the bare name read through self are renamed.
			var result = Run(configuration, Header + "\t\tgo.name = name\n");
			Assert.Equal(Header + "\t\tgo.Name = Name\n", result.Text);
		}

		[Fact]
		public void RemovesMemberCallKeepingEvaluation()
		{
			var configuration = new ConfigurationProvider();
			configuration.MemberReferencesToRemove.Add(new MemberReferenceReplacementConfig { Source = Member("UnityEngine.GameObject::SetActiveRecursively", true, "System.Boolean") });
			configuration.MemberReferencesToRemove.Add(new MemberReferenceReplacementConfig { Source = Member("UnityEngine.Object::name") });
			// Each removed call is dropped, but what it evaluates is kept as an assignment to a
			// new local named after the member, a line and a column. 'false' sits at column 33 (go
			// 9-10, dot 11, SetActiveRecursively 12-31, parenthesis 32), and the target of the
			// name access is named after column 38, where 'name' starts. The plain go.name becomes
			// pass.
			var result = Run(configuration, Header + "\t\tgo.SetActiveRecursively(false)\n\t\tGetComponent[of Rigidbody]().name\n\t\tgo.name\n");
			Assert.Equal(Header + "\t\tSetActiveRecursively_5_33 = false\n\t\tname_6_38 = GetComponent[of Rigidbody]()\n\t\tpass\n", result.Text);
		}

		[Fact]
		public void RemovesArguments()
		{
			var configuration = new ConfigurationProvider();
			// Removals holds zero-based argument indexes, so 1 drops the int argument and keeps
			// Vector3.zero.
			configuration.MethodSignatureChanges.Add(new MethodSignatureChangeConfig { Source = Member("UnityEngine.Rigidbody::AddForce", true, "UnityEngine.Vector3", "System.Int32"), Removals = new[] { 1 } });
			var result = Run(configuration, Header + "\t\tbody as Rigidbody\n\t\tbody.AddForce(Vector3.zero, 1)\n");
			Assert.Equal(Header + "\t\tbody as Rigidbody\n\t\tbody.AddForce(Vector3.zero)\n", result.Text);
		}

		[Fact]
		public void LogsUnresolvedExpressions()
		{
			var configuration = new ConfigurationProvider();
			configuration.PropertiesToReplace.Add(new PropertyReplacementConfig { Source = Member("UnityEngine.Object::name"), PropertyType = "Transform" });
			// The configured member does not occur, so Text is null. The unresolved 'missing' is
			// logged as an error, while 'rigidbody', which Test inherits from Component, resolves
			// and is not logged.
			var result = Run(configuration, Header + "\t\tmissing.velocity = rigidbody.velocity\n");
			Assert.Null(result.Text);
			Assert.Contains("[Error]: Failed to resolve 'missing' expression.", result.Log);
			Assert.DoesNotContain("Failed to resolve 'rigidbody'", result.Log);
		}
	}
}
