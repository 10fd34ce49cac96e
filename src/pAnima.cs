using UnityEngine;

public class pAnima : MonoBehaviour {

    public Animator aAnima;
	
    /// <summary>
    /// Restarts the clip each time the object is activated, not just the first time.
    /// </summary>
    void OnEnable()
    {
        aAnima.Play("study_character_fall");
    }
}
