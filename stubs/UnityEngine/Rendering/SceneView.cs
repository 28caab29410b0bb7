// Stand-in for Unity's engine: Camera (with a real perspective projection onto the screen),
// Screen, Light, RenderSettings, Projector and Cloth, plus Application.platform. They keep what the
// mod sets; no image is made. Not Unity's code.
using System.Linq;

namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public partial class Camera : Behaviour
    {
        [SerializeField] private float fov = 60f;

        /// <summary>The first enabled camera tagged "MainCamera", as in Unity.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.tag == "MainCamera");

        /// <summary>Vertical field of view in degrees, kept within Unity's 1e-5..179.</summary>
        public float fieldOfView { get => fov; set => fov = Mathf.Clamp(value, 1e-05f, 179f); }

        /// <summary>
        /// Pixel position of a world point on a Screen.width x Screen.height screen (origin bottom
        /// left); z is the distance in front of the camera, negative behind it.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            float aspect = Screen.width / (float)Screen.height;
            float ndcX = p.x * f / aspect / p.z;
            float ndcY = p.y * f / p.z;
            return new Vector3((ndcX + 1f) * 0.5f * Screen.width, (ndcY + 1f) * 0.5f * Screen.height, p.z);
        }
    }

    public enum LightType { Directional = 1, Point = 2 }

    public partial class Light : Behaviour
    {
        [SerializeField] private LightType lightType = LightType.Point;
        [SerializeField] private float lightIntensity = 1f;
        [SerializeField] private Color lightColor = Color.white;

        public LightType type { get => lightType; set => lightType = value; }
        public float intensity { get => lightIntensity; set => lightIntensity = Mathf.Max(0f, value); }
        public Color color { get => lightColor; set => lightColor = value; }
    }

    /// <summary>The lighting of the scene, starting as a new Unity scene's (with its default procedural sky).</summary>
    public static partial class RenderSettings
    {
        private static Material sky;
        private static bool skyMade;

        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);

        public static Material skybox
        {
            get
            {
                if (!skyMade) { skyMade = true; sky = new Material(Shader.Find("Skybox/Procedural")) { name = "Default-Skybox" }; }
                return sky;
            }
            set { skyMade = true; sky = value; }
        }
    }

    public partial class Projector : Behaviour
    {
    }

    public partial class Cloth : Component
    {
        [SerializeField] private bool on = true;
        public bool enabled { get => on; set => on = value; }
        /// <summary>Forgets the cloth's motion in Unity; no cloth is simulated here.</summary>
        public void ClearTransformMotion() { }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static partial class Application
    {
        /// <summary>This host is not a Windows player (no winmm sound), whatever machine it runs on.</summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
    }
}
