/*
 * Stand-in for Unity's physics queries, terrains, lights and cameras. Physics.Raycast finds the
 * nearest hit on the world boxes of active, enabled box colliders; a terrain holds a normalised
 * height grid scaled by its size; Camera.main is the first active, enabled camera tagged
 * MainCamera.
 */
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum LightType { Spot, Directional, Point, Area }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, ~0, QueryTriggerInteraction.UseGlobal);

        /// <summary>
        /// The stub ignores layerMask and queryTriggerInteraction, and tests only enabled
        /// BoxColliders on active objects. A ray that starts inside a box hits it at distance 0
        /// here, while Unity does not report colliders that contain the ray's origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var dir = direction.normalized;
            float best = maxDistance;
            bool found = false;
            // Any collider type other than BoxCollider is invisible to this stub's raycasts,
            // unlike Unity.
            foreach (var box in Object.FindObjectsOfTypeRaw<BoxCollider>(false))
            {
                if (!box.enabled) continue;
                var world = Renderer.WorldBox(box.transform, new Bounds(box.center, box.size));
                if (!Slab(origin, dir, world, out float distance, out Vector3 normal) || distance > best) continue;
                best = distance; found = true;
                hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal, collider = box };
            }
            return found;
        }

        /// <summary>Ray against an axis-aligned box: entry distance and the face normal there.</summary>
        private static bool Slab(Vector3 o, Vector3 d, Bounds b, out float distance, out Vector3 normal)
        {
            float tMin = 0f, tMax = float.MaxValue;
            normal = Vector3.up; distance = 0f;
            float[] origin = { o.x, o.y, o.z }, dir = { d.x, d.y, d.z }, min = { b.min.x, b.min.y, b.min.z }, max = { b.max.x, b.max.y, b.max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (MathF.Abs(dir[axis]) < 1e-8f)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis]) return false;
                    continue;
                }
                float t1 = (min[axis] - origin[axis]) / dir[axis], t2 = (max[axis] - origin[axis]) / dir[axis];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tMin)
                {
                    tMin = t1;
                    normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
                }
                tMax = MathF.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            distance = tMin;
            return true;
        }
    }

    public sealed class TerrainLayer : Object { }

    public sealed class TerrainData : Object
    {
        private float[,] _heights = new float[1, 1];

        public Vector3 size { get; set; } = new(1000f, 600f, 1000f);
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];

        /// <summary>Sets the normalised height grid, rows along z and columns along x.</summary>
        public void SetHeights(int xBase, int yBase, float[,] heights) => _heights = (float[,])heights.Clone();

        /// <summary>Bilinear height in world units above the terrain's origin at normalised x, y.</summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            int rows = _heights.GetLength(0) - 1, cols = _heights.GetLength(1) - 1;
            float fx = Mathf.Clamp01(x) * cols, fz = Mathf.Clamp01(y) * rows;
            int x0 = Math.Min((int)fx, Math.Max(0, cols - 1)), z0 = Math.Min((int)fz, Math.Max(0, rows - 1));
            int x1 = Math.Min(x0 + 1, cols), z1 = Math.Min(z0 + 1, rows);
            float tx = fx - x0, tz = fz - z0;
            float h0 = _heights[z0, x0] + (_heights[z0, x1] - _heights[z0, x0]) * tx;
            float h1 = _heights[z1, x0] + (_heights[z1, x1] - _heights[z1, x0]) * tx;
            return (h0 + (h1 - h0) * tz) * size.y;
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }

        public static Terrain activeTerrain =>
            Object.FindObjectsOfTypeRaw<Terrain>(false).FirstOrDefault(t => t.enabled && t.terrainData != null);

        /// <summary>Height at a world position, relative to the terrain's own height.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            var p = transform.position; var s = terrainData.size;
            return terrainData.GetInterpolatedHeight((worldPosition.x - p.x) / s.x, (worldPosition.z - p.z) / s.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main =>
            Object.FindObjectsOfTypeRaw<Camera>(false).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }
}
