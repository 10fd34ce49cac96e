// Stand-in for ZenFulcrum's embedded browser (a renderer, not rebuilt): it keeps the address it is
// given, and reports the page loaded once a frame has passed since the address was set.
using UnityEngine;

namespace ZenFulcrum.EmbeddedBrowser
{
    public class Browser : MonoBehaviour
    {
        string url;
        int setAt = -1;
        public string Url
        {
            get => url;
            set { url = value; setAt = UnityStandIn.Engine.FrameCount; Debug.Log("Browser opens " + value); }
        }
        public bool IsLoaded => setAt >= 0 && UnityStandIn.Engine.FrameCount > setAt;
    }
}
