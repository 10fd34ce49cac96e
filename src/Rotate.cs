using UnityEngine;

public class Rotate : MonoBehaviour {

	// Use this for initialization
	Vector3 angle;
	/// <summary>
	/// Keeps its own angle copy instead of rereading eulerAngles every frame.
	/// </summary>
	void Start () {
		angle = transform.eulerAngles;
	}
	
	// Update is called once per frame
	void Update () {
		// Spins about Y at 100 degrees per second, independent of frame rate.
		angle.y += Time.deltaTime * 100;
		transform.eulerAngles = angle;
	}
}
