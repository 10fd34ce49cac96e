// Stand-in for Reporter, the in-game log viewer package: it keeps the log lines, and OnGUIDraw
// shows them (here: the lines it has shown are kept in Shown, for the host to print).
using System.Collections.Generic;
using UnityEngine;

public class Reporter : MonoBehaviour
{
    public readonly List<string> Lines = new List<string>();
    public int Shown;

    void Awake() => UnityStandIn.Engine.Logged += Keep;
    void OnDestroy() => UnityStandIn.Engine.Logged -= Keep;
    void Keep(string text, LogType type) { if (this) Lines.Add(type + ": " + text); }

    public void OnGUIDraw() => Shown = Lines.Count;
}
