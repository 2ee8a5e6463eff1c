// Stand-in for Unity's object model: Object (destroyed objects compare equal to null), GameObject,
// Component, Transform, Behaviour and MonoBehaviour, with Destroy, Instantiate and the finders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string objectName = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// Carried out at the end of the frame, as in Unity.
        public static void Destroy(Object obj) { if (!(obj is null)) Engine.DestroyQueue.Add(obj); }

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static T FindObjectOfType<T>() where T : Object =>
            Live.OfType<T>().FirstOrDefault(o => !o.destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy));

        /// <summary>
        /// Only a GameObject can be copied here. A Component original gives null from the cast, and
        /// Clone then throws, where Unity copies the component's whole GameObject and returns the
        /// matching component.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Clone(original as GameObject);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.transform.SetParent(parent, true);
            return copy as T;
        }

        static GameObject Clone(GameObject source)
        {
            // Every cloned level gets the (Clone) suffix, while Unity adds it only to the root
            // copy and the children keep their names.
            var copy = new GameObject(source.name + "(Clone)") { layer = source.layer };
            copy.SetActive(source.activeSelf);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components.Where(c => !(c is Transform)))
            {
                // Components are copied field by field, so references to objects inside the source
                // hierarchy still point at the source, whereas Unity remaps them to the matching
                // copies.
                var clone = (Component)c.MemberwiseClone();
                if (clone is MonoBehaviour b) b.started = false;
                Live.Add(clone);
                copy.Attach(clone);
            }
            foreach (Transform child in source.transform.Children.ToList())
                Clone(child.gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only flips the flag, while Unity also runs OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (!(c is MonoBehaviour b)) return;
            Engine.Behaviours.Add(b);
            Engine.Call(b, "Awake");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();

        /// <summary>
        /// Every primitive gets a BoxCollider and a 1 by 1 by 1 mesh box, or 1 by 2 by 1 for a
        /// cylinder. Unity gives spheres, capsules and cylinders rounded colliders, gives planes
        /// and quads mesh colliders, and makes a plane 10 by 10.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var height = type == PrimitiveType.Cylinder ? 2f : 1f;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, new Vector3(1f, height, 1f)) };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>().size = new Vector3(1f, height, 1f);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform is null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = parentTransform is null ? p : parentTransform.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = newParent is null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; !(t is null); t = t.parentTransform)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }

        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(Children.ToList().SelectMany(c => c.Walk()));

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public static class LayerMask
    {
        static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room" };
        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }
}
