// Stand-in for Unity's player loop, Time, Screen and Cursor. Engine.Frame steps one frame: Start
// before a behaviour's first Update, Update, then OnGUI for each IMGUI event, then the frame's Destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string method)
        {
            if (Methods.TryGetValue((type, method), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, method)] = found;
        }

        internal static bool Has(MonoBehaviour b, string method) => Find(b.GetType(), method) != null;

        /// Calls one of Unity's messages; an exception is logged and the frame goes on, as in Unity.
        internal static void Call(MonoBehaviour b, string method)
        {
            try { Find(b.GetType(), method)?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        static IEnumerable<MonoBehaviour> Running() =>
            Behaviours.Where(b => !b.destroyed && b.isActiveAndEnabled).ToList();

        /// Steps one frame of `deltaTime` seconds.
        public static void Frame(float deltaTime = 1f / 30f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var b in Running().Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in Running().Where(b => b.started && !b.destroyed && b.isActiveAndEnabled)) Call(b, "Update");
            GUI.RunFrame(Running().Where(b => Has(b, "OnGUI")).ToList());
            InputSystem.Keyboard.current.EndFrame();
            while (DestroyQueue.Count > 0)
            {
                var obj = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        /// Steps frames until `seconds` of game time have passed.
        public static void Run(float seconds, float deltaTime = 1f / 30f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) Frame(deltaTime);
        }

        /// Unloads every object, for a new game in the same process.
        public static void Clear()
        {
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent is null).ToList()) DestroyNow(go);
            DestroyQueue.Clear();
            Event.Queued.Clear();
            InputSystem.Keyboard.current.EndFrame();
        }

        /// Destroys an object (a GameObject with its children and components): each behaviour gets
        /// OnDisable and OnDestroy while the others are still alive, then all compare equal to null.
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is Transform t) obj = t.gameObject;
            var doomed = obj is GameObject go
                ? go.transform.Walk().SelectMany(x => x.gameObject.components.Cast<Object>().Append(x.gameObject)).ToList()
                : new List<Object> { obj };
            foreach (var b in doomed.OfType<MonoBehaviour>().ToList())
            {
                if (b.isActiveAndEnabled) Call(b, "OnDisable");
                Call(b, "OnDestroy");
            }
            (obj as GameObject)?.transform.SetParent(null, false);
            foreach (var o in doomed)
            {
                o.destroyed = true;
                Object.Live.Remove(o);
                if (o is Component c && !(o is Transform)) c.gameObject.components.Remove(c);
                if (o is MonoBehaviour b) Behaviours.Remove(b);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }
}
