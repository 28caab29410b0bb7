// Stand-in for Unity's engine: the immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIUtility).
// Every DrawTexture and Label of the current repaint pass is kept, with the colour, matrix and
// depth in force, in HostLoop.GuiDrawn; nothing is painted. Not Unity's code.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1 }
    public enum FontStyle { Bold = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public FontStyle fontStyle { get; set; }
        /// <summary>0 means the font's own size.</summary>
        public int fontSize { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle
        {
            alignment = TextAnchor.UpperLeft, wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }
        };
    }

    public static partial class GUI
    {
        private static GUISkin defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static GUISkin skin
        {
            get { if (!defaultSkin) { defaultSkin = ScriptableObject.CreateInstance<GUISkin>(); defaultSkin.name = "GameSkin"; } return defaultSkin; }
            set => defaultSkin = value;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (!image) return;
            Record(new HostLoop.GuiDraw { rect = position, texture = image, scaleMode = scaleMode });
        }

        public static void Label(Rect position, string text, GUIStyle style)
            => Record(new HostLoop.GuiDraw { rect = position, text = text ?? "", style = style });

        private static void Record(HostLoop.GuiDraw draw)
        {
            draw.color = color;
            draw.matrix = matrix;
            draw.depth = depth;
            HostLoop.GuiDrawn.Add(draw);
        }

        /// <summary>A new repaint pass: forget the last frame's drawing and start from Unity's defaults.</summary>
        static partial void OnStartRepaint()
        {
            HostLoop.GuiDrawn.Clear();
            color = Color.white;
            matrix = Matrix4x4.identity;
            depth = 0;
        }
    }

    public static partial class GUIUtility
    {
        /// <summary>Turns the GUI matrix by angle degrees (clockwise on screen) around a point in screen pixels.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                         * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
