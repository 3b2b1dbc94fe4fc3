/*
 * Stand-in for Unity's object model: UnityEngine.Object (fake-null after Destroy, found among the
 * live objects), GameObject with its components, Component/Behaviour/MonoBehaviour, and Transform
 * with a real parent/child hierarchy. Nothing runs on its own: the host calls what it wants run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> Live = new();
        private bool destroyed;
        private string objectName = "";

        public Object() => Live.Add(this);
        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object? obj)
        {
            // The object and, for a GameObject, its children and components are removed at once,
            // while Unity delays destruction to the end of the frame, so here the object reads as
            // null on the very next line.
            if (obj is not null && !obj.destroyed) obj.OnDestroy();
        }

        /// <summary>
        /// Empty here, so the call has no effect, while Unity moves the object into its own scene
        /// that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void OnDestroy()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>Whether FindObjectsOfType sees it: scene objects whose GameObject is active, no assets.</summary>
        internal virtual bool InScene => false;

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Live.OfType<T>().Where(o => o.InScene).ToArray());

        public static T? FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault(o => o.InScene);

        public static bool operator ==(Object? x, Object? y)
        {
            bool xNull = x is null || x.destroyed, yNull = y is null || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object? x, Object? y) => !(x == y);
        public static implicit operator bool(Object? o) => o is not null && !o.destroyed;
        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Object.Live.OfType<T>().ToArray());
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent(typeof(Transform));
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene { get; set; } = new() { handle = 1 };
        public bool activeInHierarchy => active && (transform.parent is not { } p || p.gameObject.activeInHierarchy);
        internal override bool InScene => activeInHierarchy && scene.IsValid();

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            var c = (Component)(type.GetConstructor(Type.EmptyTypes) is { } ctor
                ? ctor.Invoke(null)
                : Activator.CreateInstance(type, IntPtr.Zero)!);
            c.go = this;
            if (c is Transform t && components.Count > 0)
            {
                // A RectTransform replaces the plain Transform, keeping its place in the hierarchy.
                t.TakeOver(transform);
                components[0] = t;
            }
            else components.Add(c);
            foreach (Type required in c.Requires)
                if (!components.Any(required.IsInstanceOfType)) AddComponent(required);
            return c;
        }

        public T? GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public Il2CppArrayBase<T> GetComponents<T>() where T : class => new Il2CppReferenceArray<T>(components.OfType<T>().ToArray());
        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            transform.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            transform.GetComponentsInChildren<T>(includeInactive);
        public T? GetComponentInParent<T>(bool includeInactive = false) where T : class =>
            transform.GetComponentInParent<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive = false) where T : class =>
            transform.GetComponentsInParent<T>(includeInactive);

        internal override void OnDestroy()
        {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.parent?.children.Remove(transform);
            foreach (var c in components.ToArray()) c.Detach();
            base.OnDestroy();
        }
    }

    public class Component : Object
    {
        internal GameObject? go;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => go!;
        public Transform transform => go!.transform;
        public override string name { get => go?.name ?? ""; set { if (go is not null) go.name = value; } }
        internal override bool InScene => go is not null && go.InScene;

        /// <summary>Components added with this one, as Unity's RequireComponent does; a RectTransform
        /// replaces the plain Transform.</summary>
        internal virtual Type[] Requires => Type.EmptyTypes;

        internal void Detach() => base.OnDestroy();

        /// <summary>
        /// Destroying a Transform here removes it from its GameObject's list like any other
        /// component, while Unity refuses to destroy a Transform and logs an error.
        /// </summary>
        internal override void OnDestroy()
        {
            go?.components.Remove(this);
            base.OnDestroy();
        }

        public T? GetComponent<T>() where T : class => go!.GetComponent<T>();
        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        public T? GetComponentInParent<T>(bool includeInactive = false) where T : class =>
            GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            for (Transform? t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return new Il2CppReferenceArray<T>(found.ToArray());
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && go is not null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        private Vector3 localPos, localScl = Vector3.one;
        private Transform? parentT;
        internal List<Transform> children = new();

        public Transform() { }
        public Transform(IntPtr pointer) : base(pointer) { }

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public virtual Quaternion localRotation { get; set; } = Quaternion.identity;
        public virtual Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Transform? parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT is null ? this : parentT.root;

        public Vector3 position
        {
            get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT is null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT is null ? local : parentT.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((parentT is null ? p : parentT.InverseTransformPoint(p)) - localPosition);
            Vector3 s = localScale;
            return new(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetParent(Transform? newParent) => SetParent(newParent, true);

        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = newParent?.lossyScale ?? Vector3.one;
            localScale = new(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        internal void TakeOver(Transform old)
        {
            parentT = old.parentT;
            if (parentT is not null) parentT.children[parentT.children.IndexOf(old)] = this;
            children = old.children;
            foreach (var child in children) child.parentT = this;
            localPos = old.localPos;
            localRotation = old.localRotation;
            localScl = old.localScl;
            old.Detach();
        }
    }
}
