/*
 * Stand-in for Unity's meshes, renderers, materials and shaders. A renderer's bounds are its mesh
 * bounds carried through the transform into a world box; a material keeps the float and colour
 * properties set on it or copied into it. Nothing is drawn.
 */
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>
        /// Always true in this stub; Unity reports whether the shader can run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>Gives a supported shader of that name, as the engine does for a shader it holds.</summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new();
        private readonly Dictionary<string, Color> _colors = new();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var pair in source._floats) _floats[pair.Key] = pair.Value;
            foreach (var pair in source._colors) _colors[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }
        public void SetFloat(string property, float value) => _floats[property] = value;
        public float GetFloat(string property) => _floats.TryGetValue(property, out var v) ? v : 0f;
        public void SetColor(string property, Color value) => _colors[property] = value;
        /// <summary>
        /// Only properties set on this material, or copied from another, count here; Unity checks
        /// the properties the shader declares, so an unset shader property gives false in this stub
        /// but true in Unity.
        /// </summary>
        public bool HasProperty(string property) => _floats.ContainsKey(property) || _colors.ContainsKey(property);
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private int[] _triangles = new int[0];

        public Vector3[] vertices { get => _vertices; set { _vertices = value ?? new Vector3[0]; RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public int[] triangles { get => _triangles; set { _triangles = value ?? new int[0]; RecalculateBounds(); } }
        public int vertexCount => _vertices.Length;
        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = Bounds.FromMinMax(min, max);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>The mesh bounds of the object's MeshFilter as a world-space box.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : WorldBox(transform, mesh.bounds);
            }
        }

        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 min = default, max = default;
            for (int i = 0; i < 8; i++)
            {
                var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var w = t.TransformPoint(corner);
                if (i == 0) { min = max = w; continue; }
                min = Vector3.Min(min, w); max = Vector3.Max(max, w);
            }
            return Bounds.FromMinMax(min, max);
        }
    }

    public sealed class MeshRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
