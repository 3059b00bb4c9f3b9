// Stand-in for UnityEngine.Resources, TextAsset, AssetBundle and UnityEngine.SceneManagement: what the host registered by name (StandIn)
// or a text file under Resources/ beside the program; no bundle can be read.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<string, Func<Object>> s_Makers = new Dictionary<string, Func<Object>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Object> s_Made = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        // The registered object (made once, as an asset), or the component T on it when it is a GameObject.
        public static T Load<T>(string path) where T : Object
        {
            if (!s_Made.TryGetValue(path, out var obj) || obj == null)
            {
                if (s_Makers.TryGetValue(path, out var make))
                {
                    Engine.assetScope++;
                    try { obj = s_Made[path] = make(); }
                    finally { Engine.assetScope--; }
                }
                else if (typeof(T).IsAssignableFrom(typeof(TextAsset))) obj = s_Made[path] = LoadText(path);
            }
            if (obj is T t) return t;
            return obj is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent<T>() : null;
        }

        // Resources/<path>.<text extension> in the program's folder, as a TextAsset.
        static TextAsset LoadText(string path)
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            foreach (var ext in new[] { ".txt", ".json", ".bytes", ".csv", ".xml" })
                if (File.Exists(file + ext)) return new TextAsset(File.ReadAllText(file + ext)) { name = Path.GetFileName(path) };
            return null;
        }

        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();

        internal static void Reset() { s_Makers.Clear(); s_Made.Clear(); }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public override string ToString() => text;
    }

    public class AssetBundle : Object
    {
        AssetBundle() { }
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest();
        public T LoadAsset<T>(string name) where T : Object => null;
        public string[] GetAllScenePaths() => new string[0];
    }

    // Done at once; its assetBundle is always null.
    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle => null;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> s_Scenes = new Dictionary<string, Action>();

        // Builds the registered scene at once (Single first destroys the scene's objects); an unknown scene loads nothing.
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!s_Scenes.TryGetValue(sceneName, out var build))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered");
                return null;
            }
            if (mode == LoadSceneMode.Single)
                foreach (var go in Engine.gameObjects.ToArray())
                    if (go.inScene && go.m_Transform.m_Parent is null) Engine.DestroyNow(go);
            build();
            return new AsyncOperation();
        }
    }
}
