/*
 * Enlarges the object to 1.3 times its starting scale while the mouse is over it, and restores
 * that scale on exit.
 */
using UnityEngine;

public class MouseEnter : MonoBehaviour
{
    private Vector3 baseScale;

    private void Start()
    {
        // Captured once, so repeated enters always scale from the original, e.g. (1,1,1) to
        // (1.3,1.3,1.3), without compounding.
        baseScale = transform.localScale;
    }

    private void Update()
    {
    }

    private void OnMouseEnter()
    {
        transform.localScale = new Vector3(baseScale.x*1.3f, baseScale.y*1.3f, baseScale.z*1.3f);
    }

    private void OnMouseExit()
    {
        transform.localScale = new Vector3(baseScale.x, baseScale.y, baseScale.z);
    }
}
