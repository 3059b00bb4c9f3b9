// Stand-in for UnityEngine.Renderer and its kinds (SpriteRenderer, MeshRenderer, SkinnedMeshRenderer, TrailRenderer), MeshFilter and TextMesh: settings kept, nothing drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        static readonly List<string> s_layers = new List<string> { "Default" };
        Material m_material;
        [System.NonSerialized] bool m_ownMaterial; // a clone of the renderer makes its own copy again
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName
        {
            get => sortingLayerID >= 0 && sortingLayerID < s_layers.Count ? s_layers[sortingLayerID] : "";
            set { int i = s_layers.IndexOf(value ?? ""); if (i < 0) { i = s_layers.Count; s_layers.Add(value ?? ""); } sortingLayerID = i; }
        }
        // As in Unity, reading material gives this renderer its own copy of the one assigned (a blank one if none).
        public Material material
        {
            get
            {
                if (!m_ownMaterial) m_material = m_material == null ? new Material(Shader.Find("Sprites/Default")) : Instantiate(m_material);
                m_ownMaterial = true;
                return m_material;
            }
            set { m_material = value; m_ownMaterial = false; }
        }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        // The sprite's box carried into world space by the transform (exact for axis-aligned turns).
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return base.bounds;
                Bounds b = sprite.bounds;
                Vector3 p = transform.TransformPoint(b.min), q = transform.TransformPoint(b.max);
                return new Bounds((p + q) * 0.5f, new Vector3(Mathf.Abs(q.x - p.x), Mathf.Abs(q.y - p.y), Mathf.Abs(q.z - p.z)));
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        // Nothing is skinned here, so the baked pose is an empty mesh.
        public void BakeMesh(Mesh mesh) => mesh.Clear();
    }

    public class TrailRenderer : Renderer
    {
        public void Clear() { }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
    }
}
