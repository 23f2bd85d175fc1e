// Stand-in for Unity's UI (UnityEngine.UI Graphic, Image, RawImage) and TextMeshPro (TMPro TMP_Text,
// TextMeshProUGUI, TMP_FontAsset): plain holders of what the mod sets, nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        private static Material defaultGraphicMaterial;
        private Material mat;

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        // A UI object's transform is a RectTransform (Unity adds one with the Graphic).
        public RectTransform rectTransform
        {
            get
            {
                var rt = gameObject.transform as RectTransform;
                return rt != null ? rt : gameObject.AddComponent<RectTransform>();
            }
        }

        // One material shared by every Graphic that has none of its own.
        public Material defaultMaterial
        {
            get
            {
                if (defaultGraphicMaterial == null) defaultGraphicMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                return defaultGraphicMaterial;
            }
        }

        public Material material
        {
            get { return mat != null ? mat : defaultMaterial; }
            set { mat = value; }
        }
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, BottomRight = 1028 }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
