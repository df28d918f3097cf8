/*
 * Stand-in for Unity's object model: Object (with Unity's null semantics after Destroy), the scene
 * graph of GameObjects, Components and Transforms, scenes, object searches, and the Time, Screen
 * and Cursor state that the stand-in game sets each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every created engine object in one registry ordered by instance id, which searches,
    /// scene loads and destruction all work on; a GameObject holds its Transform as its first
    /// component, and transforms link parents and children into the hierarchy. Destroying a
    /// GameObject takes down its children and its components at once. Loading a scene destroys the
    /// root objects of the active scene and then switches to a fresh scene handle.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        private static int s_nextId;
        /// <summary>Every live object in creation order, keyed by instance id.</summary>
        internal static readonly SortedDictionary<int, Object> Live = new();
        private readonly int _id;
        internal bool Destroyed;

        public Object() { _id = ++s_nextId; Live[_id] = this; }

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => _id;

        public static void Destroy(Object obj)
        {
            // Destroy runs at once here, so the object reads as null on the very next line; Unity
            // delays the actual destruction until after the current Update loop.
            if (obj is null || obj.Destroyed) return;
            obj.OnDestroy();
        }

        internal virtual void OnDestroy() { Destroyed = true; Live.Remove(_id); }

        internal static T[] FindObjectsOfTypeRaw<T>(bool includeInactive) where T : Object =>
            Live.Values.OfType<T>().Where(o => o switch
            {
                GameObject go => go.scene.IsValid() && (includeInactive || go.activeInHierarchy),
                Component c => c.gameObject.scene.IsValid() && (includeInactive || c.gameObject.activeInHierarchy),
                _ => false
            }).ToArray();

        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            new(FindObjectsOfTypeRaw<T>(includeInactive));

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.Active;
            Components.Add(new Transform { GameObjectInternal = this });
        }

        public Scene scene { get; internal set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { GameObjectInternal = this };
            Components.Add(c);
            if (c is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => transform.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Finds an active object by name, or by a path from a root object for names with '/'.</summary>
        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/', 2);
                foreach (var root in Live.Values.OfType<GameObject>().ToArray())
                {
                    if (root.transform.parent is not null || root.name != parts[0] || !root.scene.IsValid()) continue;
                    var t = parts.Length > 1 ? root.transform.Find(parts[1]) : root.transform;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Live.Values.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.scene.IsValid() && g.activeInHierarchy);
        }

        internal override void OnDestroy()
        {
            Destroyed = true;
            foreach (var child in transform.Children.ToArray()) child.gameObject.OnDestroy();
            transform.parent?.Children.Remove(transform);
            foreach (var c in Components.ToArray()) c.OnDestroy();
            base.OnDestroy();
        }
    }

    public class Component : Object
    {
        internal GameObject GameObjectInternal;
        public GameObject gameObject => GameObjectInternal;
        public Transform transform => GameObjectInternal.transform;
        public override string name { get => GameObjectInternal.name; set => GameObjectInternal.name = value; }
        public T GetComponent<T>() where T : Component => GameObjectInternal.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => transform.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return new Il2CppArrayBase<T>(found.ToArray());
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, found);
        }

        internal override void OnDestroy()
        {
            if (!GameObjectInternal.Destroyed && this is not Transform) GameObjectInternal.Components.Remove(this);
            base.OnDestroy();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent is null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parent is null ? p : parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            // Only world position and rotation are restored and localScale is left unchanged,
            // whereas Unity's SetParent with worldPositionStays also keeps the world scale.
            if (worldPositionStays) { position = p; rotation = r; }
        }

        /// <summary>Finds a child by name, or a descendant by a relative path such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current is null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t is not null; t = t.parent) if (t == other) return true;
            return false;
        }
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new(Object.Live.Values.OfType<T>().ToArray());
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// The cursor starts locked here and, through visible's default, hidden; in Unity it starts
        /// unlocked and visible.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int Handle;
        public bool IsValid() => Handle != 0;
    }

    public static class SceneManager
    {
        private static int s_nextHandle;
        internal static Scene Active;

        /// <summary>Leaves the current scene, destroying its objects, and makes an empty scene of that name active.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var go in Object.Live.Values.OfType<GameObject>().ToArray())
                if (go.scene.Handle == Active.Handle && go.transform.parent is null) Object.Destroy(go);
            // The new scene is empty and is active as soon as this returns; Unity fills the named
            // scene with its contents and finishes LoadScene in the next frame.
            Active = new Scene { Handle = ++s_nextHandle };
        }
    }
}
