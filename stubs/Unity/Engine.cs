// Stand-in for Unity's engine core: the player loop (stub-only Engine: frames, messages, deferred Destroy, scene roots) and Time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<(Object obj, float at)> _doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static IReadOnlyList<GameObject> Roots => roots.ToArray();

        internal static void AddRoot(GameObject go) => roots.Add(go);

        public static void Run(int frames, float dt = 1f / 60f) { for (int i = 0; i < frames; i++) Frame(dt); }

        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            var live = roots.ToArray().SelectMany(r => r.Tree(false)).SelectMany(g => g.comps.OfType<MonoBehaviour>()).Where(b => b.live).ToList();
            foreach (var b in live)
                if (!b.started && b.live && !b.destroyed) { b.started = true; SendMessage(b, "Start"); }
            // Frame never sends FixedUpdate or OnGUI in this stub, unlike Unity's player loop,
            // which calls both each frame.
            foreach (var b in live) if (b.live && !b.destroyed) SendMessage(b, "Update");
            foreach (var b in live) if (b.live && !b.destroyed) SendMessage(b, "LateUpdate");
            var cams = roots.ToArray().SelectMany(r => r.Tree(false)).SelectMany(g => g.comps.OfType<Camera>()).Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToList();
            foreach (var c in cams)
                if (c.isActiveAndEnabled)
                    try { c.Render(); } catch (Exception e) { Exceptions.Add(e); Debug.LogException(e); }
            // Due destroys run here only after the cameras have rendered, whereas Unity destroys
            // objects after the update loop but before rendering, so a camera in this stub still
            // sees objects destroyed during this frame.
            var due = _doomed.Where(d => d.at <= Time.time).ToList();
            _doomed.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) DestroyNow(d.obj);
            Input.EndFrame();
        }

        public static void Clear()
        {
            foreach (var r in roots.ToArray()) if (!r.dontDestroy) DestroyNow(r);
            _doomed.Clear();
            Input.Reset();
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (!_doomed.Any(d => ReferenceEquals(d.obj, obj))) _doomed.Add((obj, Time.time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Component c) DestroyComponent(c);
            else obj.OnDestroyed();
        }

        static void DestroyGameObject(GameObject go)
        {
            var all = go.Tree(true).ToList();
            foreach (var g in all) foreach (var b in g.comps.OfType<Behaviour>().ToArray())
                    if (b.live) { b.live = false; b.Send("OnDisable"); }
            foreach (var g in all) foreach (var b in g.comps.OfType<Behaviour>().ToArray())
                    if (b.awoken && !b.destroyed) b.Send("OnDestroy");
            var t = go.transform;
            if (t.parentT == null) roots.Remove(go); else t.parentT.children.Remove(t);
            foreach (var g in all) { foreach (var c in g.comps) c.OnDestroyed(); g.OnDestroyed(); }
        }

        static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                if (b.live) { b.live = false; b.Send("OnDisable"); }
                if (b.awoken) b.Send("OnDestroy");
            }
            c.go?.comps.Remove(c);
            c.OnDestroyed();
        }

        internal static IEnumerable<Object> SceneObjects(Type type, bool includeInactive)
        {
            foreach (var r in roots.ToArray())
                foreach (var g in r.Tree(includeInactive))
                {
                    if (type.IsInstanceOfType(g)) yield return g;
                    foreach (var c in g.comps.ToArray())
                        if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
                }
        }

        static MethodInfo FindMessage(Type t, string name)
        {
            if (_messages.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && k != typeof(Behaviour) && k != typeof(Object); k = k.BaseType)
            {
                m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0);
                if (m != null) break;
            }
            return _messages[(t, name)] = m;
        }

        internal static void SendMessage(Object target, string name)
        {
            var m = FindMessage(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Exceptions.Add(e.InnerException); Debug.LogException(e.InnerException); }
        }
    }

    public partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
    }
}
