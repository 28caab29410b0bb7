using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace SaitamaMod
{
    /// <summary>
    /// Телеграф Serious Punch: пока Сайтама готовит удар, виден веер будущего конуса,
    /// он наливается цветом к моменту удара. Держит свои меш и материал, Stop удаляет всё.
    /// </summary>
    public class SaitamaTelegraph : MonoBehaviour
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> MaxDrawRange;

        private const int Segments = 24;
        private Material material;
        private Mesh mesh;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("SeriousPunch", "Telegraph", true,
                "Показывать конус Serious Punch, пока Сайтама готовит удар");
            MaxDrawRange = config.Bind("SeriousPunch", "TelegraphMaxRange", 120f,
                "Дальше скольки метров конус телеграфа не рисуется");
        }

        public static SaitamaTelegraph Create(CharacterBody body)
        {
            if (Enabled == null || !Enabled.Value || !body)
            {
                return null;
            }

            Shader shader = SaitamaParticles.GetShader();
            if (!shader)
            {
                return null;
            }

            GameObject go = new GameObject("SaitamaTelegraph");
            SaitamaTelegraph telegraph = go.AddComponent<SaitamaTelegraph>();
            telegraph.material = new Material(shader);
            telegraph.mesh = new Mesh();
            go.AddComponent<MeshFilter>().sharedMesh = telegraph.mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = telegraph.material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return telegraph;
        }

        /// <summary>
        /// A flat fan from the origin along the aim, fullAngle wide and range long; progress 0..1
        /// makes it more opaque as the wind-up ends.
        /// </summary>
        public void UpdateShape(Vector3 origin, Vector3 direction, float fullAngle, float range, float progress)
        {
            if (!mesh || direction.sqrMagnitude < 0.0001f)
            {
                return;
            }

            transform.position = origin;
            transform.rotation = Quaternion.LookRotation(direction);
            float half = Mathf.Clamp(fullAngle * 0.5f, 1f, 89f) * Mathf.Deg2Rad;
            Vector3[] vertices = new Vector3[Segments + 2];
            int[] triangles = new int[Segments * 3];
            vertices[0] = Vector3.zero;
            for (int i = 0; i <= Segments; i++)
            {
                float a = Mathf.Lerp(-half, half, i / (float)Segments);
                vertices[i + 1] = new Vector3(Mathf.Sin(a) * range, 0f, Mathf.Cos(a) * range);
                if (i < Segments)
                {
                    triangles[i * 3] = 0;
                    triangles[i * 3 + 1] = i + 1;
                    triangles[i * 3 + 2] = i + 2;
                }
            }
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            material.color = new Color(1f, 0.85f, 0.3f, Mathf.Lerp(0.1f, 0.5f, Mathf.Clamp01(progress)));
        }

        public void Stop()
        {
            if (material) Destroy(material);
            if (mesh) Destroy(mesh);
            Destroy(gameObject);
        }
    }
}
