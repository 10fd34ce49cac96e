// Stand-in for Unity's UI (UnityEngine.UI) and events (UnityEngine.Events): the controls keep their
// state and call their listeners; nothing is drawn. Only the members the scripts call.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction a in listeners.ToList()) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in listeners.ToList()) a(arg); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public static UIVertex simpleVert => new UIVertex { color = new Color32(255, 255, 255, 255) };
    }

    public class VertexHelper
    {
        public readonly List<UIVertex> vertices = new List<UIVertex>();
        public void Clear() => vertices.Clear();
        public void AddUIVertexQuad(UIVertex[] verts) => vertices.AddRange(verts);
    }

    /// <summary>A UI element; a graphic marked dirty builds its mesh at the frame's end, as the canvas does.</summary>
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        bool dirty = true;
        public readonly VertexHelper mesh = new VertexHelper();
        public RectTransform rectTransform => (RectTransform)transform;
        public void SetVerticesDirty() => dirty = true;
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
        internal void Rebuild()
        {
            if (!dirty) return;
            dirty = false;
            OnPopulateMesh(mesh);
        }
    }

    public class Text : Graphic
    {
        public string text = "";
        public int fontSize = 14;
        /// <summary>
        /// An estimate from character count and font size (0.55 of fontSize per ASCII character,
        /// one fontSize per other character), not from font metrics; "Hi" at size 20 gives 22.
        /// </summary>
        public float preferredWidth => (text ?? "").Sum(c => c < 128 ? 0.55f : 1f) * fontSize;
    }

    public class Image : Graphic
    {
        /// <summary>
        /// Starts as a blank 1x1 sprite, so it is never null here, whereas a new Unity Image has no
        /// sprite.
        /// </summary>
        public Sprite sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        public Sprite overrideSprite;
    }

    public struct SpriteState { public Sprite disabledSprite; }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public SpriteState spriteState;
        public Image image => GetComponent<Image>();
        public bool IsInteractable() => interactable && enabled;
        public void Select() => FocusedControl = this;
        public static Selectable FocusedControl;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class ToggleGroup : MonoBehaviour
    {
        public bool allowSwitchOff;
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        public ToggleGroup group;
        bool on;
        public bool isOn
        {
            get => on;
            set
            {
                // allowSwitchOff is never consulted, so the last toggle of a group can be turned
                // off by assigning false; Unity keeps it on when switch-off is not allowed.
                if (on == value) return;
                on = value;
                // Turning one toggle of a group on turns the others off, as Unity's ToggleGroup does.
                if (value && group)
                    foreach (Toggle t in UnityStandIn.Engine.ActiveObjects().Select(g => g.GetComponent<Toggle>()).Where(t => t && t != this && t.group == group && t.isOn)) t.isOn = false;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        string value = "";
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public string text { get => value; set { if (this.value == value) return; this.value = value ?? ""; onValueChanged.Invoke(this.value); } }
        public bool isFocused => FocusedControl == this;
    }
}
