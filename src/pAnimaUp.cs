using UnityEngine;

public class pAnimaUp : MonoBehaviour {

    public Animator aAnimaUp;
	
    /// <summary>
    /// Restarts the clip each time the object is activated.
    /// </summary>
    void OnEnable()
    {
        aAnimaUp.Play("study_character_up_fall");
    }
}
