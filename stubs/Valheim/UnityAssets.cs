// Stand-in for Unity's assets and plain components (Texture2D, Sprite, Material, Renderer, AudioSource,
// Animator, Collider) and uGUI's Button and Text: holders of what is set; nothing is rendered or played.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, ARGB32, RGB24 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Object
    {
        private Color[] pixels;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;
        public static Texture2D whiteTexture { get; } = White();
        private static Texture2D White()
        {
            var t = new Texture2D(4, 4) { name = "UnityWhite" };
            t.pixels = Enumerable.Repeat(Color.white, 16).ToArray();
            return t;
        }
        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
            return true;
        }
        /// <summary>
        /// Coordinates outside the texture index the array directly in this stub, so they throw or
        /// land on another row, unlike Unity, which clamps or repeats them by wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Apply only clears isReadable when makeNoLongerReadable is true; unlike Unity, it uploads
        /// nothing and ignores updateMipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => isReadable &= !makeNoLongerReadable;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector2[] uv { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            float l = rect.xMin / texture.width, r = rect.xMax / texture.width, b = rect.yMin / texture.height, t = rect.yMax / texture.height;
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit,
                uv = new[] { new Vector2(l, t), new Vector2(r, t), new Vector2(l, b), new Vector2(r, b) } };
        }
    }

    public class Material : Object
    {
        public Color color = Color.white;
        public Material() { }
        /// <summary>
        /// Only color and name are copied here, unlike Unity, which copies the shader and all
        /// properties.
        /// </summary>
        public Material(Material source) { color = source.color; name = source.name; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        // Unity hands out and takes copies of the array; the materials themselves are shared.
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    }

    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop in this stub; in Unity it turns false when the clip
        /// ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Animator : Behaviour
    {
        public string CurrentState { get; private set; } // stand-in only: the state last played, for the host
        public void Play(string stateName) => CurrentState = stateName;
    }

    public class Collider : Behaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToList()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;
    }

    public class Text : Behaviour
    {
        public string text { get; set; } = "";
    }
}
