/*
 * Forwards OnGUI to the OnGUIDraw of the Reporter component on the same object, cached in Awake.
 */
using UnityEngine;

public class ReporterGUI : MonoBehaviour
{
    private Reporter reporter;

    void Awake()
    {
        reporter = gameObject.GetComponent<Reporter>();
    }
    void OnGUI()
    {
        reporter.OnGUIDraw();
    }
}
