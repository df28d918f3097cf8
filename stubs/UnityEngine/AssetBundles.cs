/*
 * Stand-in for the IL2CPP asset bundle API. The stand-in bundle is a text file: one asset path a
 * line (lowercase), '#' lines are comments, and a material's line names after a space the shader
 * asset it uses. A file with no asset line does not load. Shaders load as supported shaders named
 * after the file's stem, materials as materials of that name with their shader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Il2CppAssetBundles
{
    public static class Il2CppAssetBundleManager
    {
        public static Il2CppAssetBundle LoadFromFile(string path)
        {
            var assets = new Dictionary<string, string>();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                assets[parts[0]] = parts.Length > 1 ? parts[1].Trim() : null;
            }
            return assets.Count == 0 ? null : new Il2CppAssetBundle(assets);
        }
    }

    public sealed class Il2CppAssetBundle
    {
        private readonly Dictionary<string, string> _assets;
        internal Il2CppAssetBundle(Dictionary<string, string> assets) { _assets = assets; }

        public string[] GetAllAssetNames() => _assets.Keys.ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_assets.TryGetValue(name, out var shaderPath)) return null;
            var stem = Path.GetFileNameWithoutExtension(name);
            if (typeof(T) == typeof(Shader) && name.EndsWith(".shader")) return (T)(Object)Shader.Find(stem);
            if (typeof(T) == typeof(Material) && name.EndsWith(".mat"))
                return (T)(Object)new Material(shaderPath == null ? null : LoadAsset<Shader>(shaderPath)) { name = stem };
            return null;
        }

        public void Unload(bool unloadAllLoadedObjects) => _assets.Clear();
    }
}
