// The host's part: builds a configuration with one entry of each kind, runs the updater over the
// given scripts against the engine stand-in's assembly (again while it asks for more passes) and
// prints each changed file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Util;

static class Program
{
	/// <summary>
	/// "Ns.Type::Name", a method when parameter types are given or isMethod is set.
	/// </summary>
	static MemberReferenceSpec Member(string member, bool isMethod = false, params string[] parameterTypes)
	{
		// Splits at every "::", so "UnityEngine.Component::rigidbody" gives the type part and
		// "rigidbody". A string without "::" leaves one part, and parts[1] then throws
		// IndexOutOfRangeException.
		var parts = member.Split("::");
		// ParseType cuts the type part at its last dot, so "UnityEngine.Component" becomes
		// namespace "UnityEngine" and name "Component". The return type stays null, and Matches
		// never compares it.
		return new MemberReferenceSpec(parts[0].ParseType(), parts[1], null, isMethod || parameterTypes.Length > 0, parameterTypes);
	}

	static void Main(string[] args)
	{
		var configuration = new ConfigurationProvider();
		configuration.PropertiesToReplace.Add(new PropertyReplacementConfig { Source = Member("UnityEngine.Component::rigidbody"), PropertyType = "Rigidbody" });
		configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Member("UnityEngine.Object::DestroyObject", true, "UnityEngine.Object"), Target = Member("UnityEngine.Object::Destroy", true) });
		configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Member("UnityEngine.Application::LoadLevel", true, "System.String"), Target = Member("UnityEngine.SceneManagement.SceneManager::LoadScene", true) });
		configuration.MethodRetargets.Add(new MemberReferenceReplacementConfig { Source = Member("UnityEngine.GameObject::SampleAnimation", true, "UnityEngine.AnimationClip", "System.Single"), Target = Member("UnityEngine.AnimationClip::SampleAnimation", true) });
		configuration.TypesToReplace.Add(new TypeReferenceUpdateConfig { Source = "UnityEngine.GUIText".ParseType(), Target = "UnityEngine.UI.Text".ParseType() });
		configuration.StringBasedMethodsToReplace.Add(new StringBasedMethodReplacerConfig { Source = Member("UnityEngine.GameObject::AddComponent", true, "System.String") });
		configuration.PropertiesToFixCasing.Add(Member("UnityEngine.Object::name"));
		configuration.MemberReferencesToRemove.Add(new MemberReferenceReplacementConfig { Source = Member("UnityEngine.GameObject::SetActiveRecursively", true, "System.Boolean") });
		// Index 1 of two arguments is the trailing run, so
		// Utils.StartIndexForSequentialArgumentsRemoval(2, {1}) gives 1.
		configuration.MethodSignatureChanges.Add(new MethodSignatureChangeConfig { Source = Member("UnityEngine.Rigidbody::AddForce", true, "UnityEngine.Vector3", "System.Int32"), Removals = new[] { 1 } });

		var files = args.Select(path => new SourceFile(path, File.ReadAllText(path))).ToArray();
		// The updater is handed only the file of the assembly that defines UnityEngine.Object, and
		// an empty list of defines.
		var references = new[] { typeof(UnityEngine.Object).Assembly.Location };
		var updater = new BooUpdater.BooUpdater(configuration);
		// Keyed by file name, so a file returned by several passes keeps its latest version and is
		// printed once.
		var changed = new Dictionary<string, SourceFile>();
		// Update clears RequiresMorePasses before each run, so the loop ends after the first pass
		// that leaves it unset.
		do
		{
			foreach (var file in updater.Update(files, new string[0], references))
				changed[file.FileName] = file;
		} while (updater.RequiresMorePasses);

		// Only files that some pass returned are printed.
		foreach (var file in changed.Values)
		{
			Console.WriteLine("=== " + file.FileName);
			Console.WriteLine(file.Contents);
		}
	}
}
