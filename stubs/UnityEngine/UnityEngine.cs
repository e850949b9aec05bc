// Stand-in for the engine's scripting API (the engine is not rebuilt): only the members that the
// example and the tests' scripts use. Scripts are compiled against it; its bodies never run.
// The old members carry [Obsolete("... (UnityUpgradable)", true)], as the updater expects of them.
using System;

namespace UnityEngine
{
	public class Object
	{
		[Obsolete("Use Name (UnityUpgradable)", true)]
		public string name { get; set; }
		public string Name { get; set; }

		[Obsolete("Use Object.Destroy (UnityUpgradable)", true)]
		public static void DestroyObject(Object obj) {}
		public static void Destroy(Object obj) {}
	}

	public class Component : Object
	{
		/// <summary>
		/// Always null in this stub. In Unity it gives the GameObject the component is attached to.
		/// </summary>
		public GameObject gameObject { get { return null; } }
		public Transform transform { get { return null; } }
		[Obsolete("Property rigidbody has been deprecated. Use GetComponent<Rigidbody>() instead. (UnityUpgradable)", true)]
		public Component rigidbody { get { return null; } }
		public T GetComponent<T>() { return default(T); }
		public Component GetComponent(string type) { return null; }
	}

	public class Behaviour : Component {}

	public class MonoBehaviour : Behaviour {}

	public class Transform : Component {}

	public class GameObject : Object
	{
		public GameObject() {}
		/// <summary>
		/// Ignores its argument, while Unity names the new object after it.
		/// </summary>
		public GameObject(string name) {}
		public T AddComponent<T>() { return default(T); }
		[Obsolete("Use AddComponent<T>() (UnityUpgradable)", true)]
		public Component AddComponent(string className) { return null; }
		[Obsolete("Use AnimationClip.SampleAnimation (UnityUpgradable)", true)]
		public void SampleAnimation(AnimationClip clip, float time) {}
		[Obsolete("Use SetActive (UnityUpgradable)", true)]
		public void SetActiveRecursively(bool state) {}
	}

	/// <summary>
	/// An extension method here. In Unity, SetActive is an instance method of GameObject.
	/// </summary>
	public static class GameObjectExtensions
	{
		public static void SetActive(this GameObject go, bool value) {}
	}

	public class Rigidbody : Component
	{
		public Vector3 velocity { get; set; }
		public void AddForce(Vector3 force) {}
		[Obsolete("The mode argument is gone (UnityUpgradable)", true)]
		public void AddForce(Vector3 force, int mode) {}
	}

	public struct Vector3
	{
		public static Vector3 zero { get { return default(Vector3); } }
	}

	public class AnimationClip : Object
	{
		public void SampleAnimation(GameObject go, float time) {}
	}

	public class Application
	{
		[Obsolete("Use SceneManager.LoadScene (UnityUpgradable)", true)]
		public static void LoadLevel(string name) {}
	}

	[Obsolete("GUIText has been replaced by UI.Text (UnityUpgradable)", true)]
	public class GUIText : Behaviour {}
}

namespace UnityEngine.SceneManagement
{
	public class SceneManager
	{
		public static void LoadScene(string sceneName) {}
	}
}

namespace UnityEngine.UI
{
	public class Text : Behaviour {}
}

namespace UnityEngineInternal
{
	public static class APIUpdaterRuntimeServices
	{
		public static UnityEngine.Component AddComponent(UnityEngine.GameObject go, string sourceInfo, string name) { return null; }
	}
}
