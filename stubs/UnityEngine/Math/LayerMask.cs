// Stand-in for UnityEngine.LayerMask: layer names of the project's tag manager (Unity's built-ins plus the game's own).
namespace UnityEngine
{
    public struct LayerMask
    {
        // Index = layer number; "uprender" is the game's user layer, its number assumed (first user layer).
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "uprender" };

        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : System.Array.IndexOf(s_names, name);
    }
}
