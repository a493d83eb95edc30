// Stand-in for Unity's UI module (UnityEngine.UI): the graphics keep their settings; nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// The cast throws unless the object was made with a RectTransform, unlike Unity, which
        /// adds a RectTransform to any object given a Graphic.
        /// </summary>
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }
    public sealed class Image : Graphic { public Sprite sprite { get; set; } }
    public sealed class RawImage : Graphic { public Texture texture { get; set; } }
    public sealed class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
        public int fontSize { get; set; } = 14;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
    }
    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}
