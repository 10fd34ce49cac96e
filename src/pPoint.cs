using UnityEngine;

public class pPoint : MonoBehaviour {

	public Animator aPoint;
	
	/// <summary>
	/// The fade replays every time the object is enabled.
	/// </summary>
	void OnEnable()
	{
		aPoint.Play("study_point_fade");
	}
	
}
