// Stand-in for the engine's canvas and UI components. They hold their data; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        private static Material defaultMaterial;
        private float scale = 1f;

        public RenderMode renderMode { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;

        // The UI scale.
        public float scaleFactor
        {
            get { return scale; }
            set { scale = value; FitScreen(); }
        }

        public static Material GetDefaultCanvasMaterial()
        {
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
            return defaultMaterial;
        }

        // A root overlay canvas covers the screen at its scale, so its world units are screen pixels.
        internal void FitScreen()
        {
            if (renderMode != RenderMode.ScreenSpaceOverlay || transform.parent != null) return;
            RectTransform rt = (RectTransform)transform;
            rt.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            rt.localScale = new Vector3(scale, scale, 1f);
            rt.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        private Material mat;

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;

        // The canvas's default material until one is set.
        public Material material
        {
            get { return mat ?? Canvas.GetDefaultCanvasMaterial(); }
            set { mat = value; }
        }

        // The nearest canvas above.
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
        public RectTransform rectTransform { get { return (RectTransform)transform; } }

        // Sprite pixels to a canvas unit: a sliced border is drawn at border / pixelsPerUnit.
        public float pixelsPerUnit
        {
            get { return (sprite != null ? sprite.pixelsPerUnit : 100f) / (canvas != null ? canvas.referencePixelsPerUnit : 100f); }
        }
    }

    // Data only: the game's stand-in lays its windows out itself.
    public sealed class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public float spacing { get; set; }
    }

    public sealed class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}
