// Stand-in for UnityEngine.Material and UnityEngine.Shader: a named shader, a material's color and main texture (other properties are set and not read).
namespace UnityEngine
{
    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public void SetFloat(string name, float value) { }
        public void SetVector(string name, Vector4 value) { }
        public bool SetPass(int pass) => true;
    }
}
