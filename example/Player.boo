import UnityEngine

class Player(MonoBehaviour):
	clip as AnimationClip

	def Start():
		rigidbody.velocity = Vector3.zero
		label as GUIText = GetComponent[of GUIText]()
		label.name = "Score"
		gameObject.AddComponent("Rigidbody")
		gameObject.SampleAnimation(clip, 0.5f)
		gameObject.SetActiveRecursively(false)
		body as Rigidbody = GetComponent[of Rigidbody]()
		body.AddForce(Vector3.zero, Spin())
		Object.DestroyObject(gameObject)
		Application.LoadLevel("Menu")

	def Spin() as int:
		return 1
