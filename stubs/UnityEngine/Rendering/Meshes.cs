// Stand-in for Unity's engine: Mesh, MeshFilter and the renderers (Renderer, MeshRenderer,
// SkinnedMeshRenderer, LineRenderer) with ShadowCastingMode. They keep the geometry and the
// settings the mod gives them; nothing is drawn. Not Unity's code.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private Color32[] cols = new Color32[0];
        private int[] tris = new int[0];

        public Mesh() { name = ""; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color32[] colors32 { get => (Color32[])cols.Clone(); set => cols = (Color32[])(value ?? new Color32[0]).Clone(); }
        /// <summary>Setting the triangles recalculates the bounds, as in Unity.</summary>
        public int[] triangles
        {
            get => (int[])tris.Clone();
            // This stub checks no index against the vertex count; Unity rejects triangles that
            // point past the last vertex.
            set { tris = (int[])(value ?? new int[0]).Clone(); RecalculateBounds(); }
        }
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> inUVs) { if (channel == 0) uv = inUVs.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored here, and the list replaces all triangles; Unity's
        /// SetTriangles sets only that submesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public partial class MeshFilter : Component
    {
        [SerializeField] private Mesh mesh;
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public partial class Renderer : Component
    {
        [SerializeField] private Material[] materials = new Material[0];
        [SerializeField] private Rendering.ShadowCastingMode shadows = Rendering.ShadowCastingMode.On;
        [SerializeField] private bool receive = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Rendering.ShadowCastingMode shadowCastingMode { get => shadows; set => shadows = value; }
        public bool receiveShadows { get => receive; set => receive = value; }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh mesh;
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public partial class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] positions = new Vector3[0];
        [SerializeField] private bool worldSpace = true;
        [SerializeField] private bool looped;
        [SerializeField] private float width = 1f;

        public bool useWorldSpace { get => worldSpace; set => worldSpace = value; }
        public bool loop { get => looped; set => looped = value; }
        public float widthMultiplier { get => width; set => width = value; }
        public int positionCount
        {
            get => positions.Length;
            set { var resized = new Vector3[Mathf.Max(0, value)]; System.Array.Copy(positions, resized, Mathf.Min(positions.Length, resized.Length)); positions = resized; }
        }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
}
