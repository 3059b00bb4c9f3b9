// Stand-in for UnityEngine.Texture, Texture2D and RenderTexture: sizes and settings, no pixels.
namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 = 0, RGB565 = 4, ARGB4444 = 5, Default = 7, BGRA32 = 20 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D s_black, s_white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D blackTexture => s_black ??= new Texture2D(4, 4) { name = "UnityBlack" };
        public static Texture2D whiteTexture => s_white ??= new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public class RenderTexture : Texture
    {
        bool m_created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        { this.width = width; this.height = height; this.format = format; }
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int antiAliasing { get; set; } = 1;
        public bool Create() => m_created = true;
        public bool IsCreated() => m_created;
        public void Release() => m_created = false;
        public void GenerateMips() { }
        /// <summary>
        /// Always a new texture: Unity reuses released temporaries from a pool, while
        /// ReleaseTemporary here does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }
}
