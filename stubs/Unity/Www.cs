// Stand-in for Unity's WWW, WWWForm and UnityWebRequest.EscapeURL (UnityEngine, UnityEngine.Networking):
// a real HTTP request (or a local file for file:///) that has finished when the constructor returns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
    }

    public class WWW : IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        public string url { get; }
        public byte[] bytes { get; } = new byte[0];
        public string error { get; }
        /// <summary>
        /// isDone is always true in this stub because the constructor finishes the request before
        /// it returns, unlike Unity's WWW, which downloads asynchronously and reports false until
        /// done.
        /// </summary>
        public bool isDone => true;
        public float progress => 1;
        public string text => System.Text.Encoding.UTF8.GetString(bytes);

        public WWW(string url) : this(url, null) { }
        public WWW(string url, WWWForm form)
        {
            this.url = url;
            try
            {
                if (url.StartsWith("file://"))
                {
                    string path = url.Substring("file://".Length);
                    while (path.StartsWith("//")) path = path.Substring(1);
                    bytes = File.ReadAllBytes(path);
                    return;
                }
                using (var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, url))
                {
                    if (form != null) request.Content = new FormUrlEncodedContent(form.fields);
                    using (HttpResponseMessage response = client.Send(request))
                    {
                        bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (Exception e)
            {
                error = e.GetBaseException().Message;
            }
        }

        /// <summary>
        /// This stub gives a blank 1×1 texture named after the URL, unlike Unity, where texture is
        /// decoded from the downloaded image bytes.
        /// </summary>
        public Texture2D texture => new Texture2D(1, 1) { name = url };
        public AudioClip GetAudioClip() => error == null ? new AudioClip { name = url } : null;
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        public void Dispose() { }
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequest
    {
        public static string EscapeURL(string s) => WWW.EscapeURL(s);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => UnityStandIn.Engine.RequestScene(sceneName);
    }
}

// Named by a using directive only; no member is called.
namespace UnityEngine.EventSystems { public class EventSystem : MonoBehaviour { } }
namespace UnityEngine.Assertions { public static class Assert { } }
