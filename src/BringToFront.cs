/*
 * Each time it is enabled, moves its object to the last sibling position so it draws above its
 * siblings.
 */
using UnityEngine;

public class BringToFront : MonoBehaviour {

    void OnEnable()
    {
        transform.SetAsLastSibling();
    }
}
