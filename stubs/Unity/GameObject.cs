// Stand-in for Unity's engine core (UnityEngine.GameObject): a real hierarchy with components and active state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool dontDestroy;
        bool _active = true;
        Transform _transform;
        /// <summary>
        /// Any int is stored as the layer in this stub, whereas Unity rejects values outside 0 to
        /// 31 with an error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            _transform = rect ? new RectTransform() : new Transform();
            _transform.go = this;
            comps.Add(_transform);
            Engine.AddRoot(this);
            if (components != null)
                foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => !destroyed && _active && (_transform.parent == null || _transform.parent.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value || destroyed) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) RefreshTree(_transform);
        }

        internal static void RefreshTree(Transform t)
        {
            foreach (var c in t.go.comps.ToArray()) if (c is Behaviour b) b.Refresh();
            foreach (var ch in t.children.ToArray()) if (ch.go.activeSelf) RefreshTree(ch);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (destroyed) throw new InvalidOperationException("GameObject destroyed");
            if (componentType == typeof(Transform)) return null;
            if (componentType == typeof(RectTransform)) return _transform is RectTransform r0 ? null : ToRect();
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null) return null;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            comps.Add(c);
            if (c is Behaviour b) b.Refresh();
            return c;
        }

        RectTransform ToRect()
        {
            var old = _transform;
            var r = new RectTransform { go = this };
            r.localRotation = old.localRotation; r.localScale = old.localScale;
            r.parentT = old.parentT;
            r.children.AddRange(old.children);
            foreach (var ch in r.children) ch.parentT = r;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = r;
            r.localPosition = old.localPosition;
            comps[0] = r; _transform = r;
            old.destroyed = true;
            return r;
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => comps.Where(c => !c.destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => comps.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (var ch in _transform.children.ToArray())
                foreach (var g in ch.go.Tree(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Up(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t.parentT)
                if (includeInactive || t.go.activeInHierarchy) yield return t.go;
        }
        static IEnumerable<T> Of<T>(IEnumerable<GameObject> gos) => gos.SelectMany(g => g.comps.Where(c => !c.destroyed).OfType<T>());
        static IEnumerable<Component> Of(IEnumerable<GameObject> gos, Type t) => gos.SelectMany(g => g.comps.Where(c => !c.destroyed && t.IsInstanceOfType(c)));

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Of<T>(Tree(includeInactive)).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Of(Tree(includeInactive), type).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Of<T>(Tree(includeInactive)).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Of<T>(Tree(includeInactive))); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Of(Tree(includeInactive), type).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Of<T>(Up(includeInactive)).FirstOrDefault();
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Of(Up(includeInactive), type).FirstOrDefault();

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            string path = name.TrimStart('/'); int cut = path.IndexOf('/');
            string first = cut < 0 ? path : path.Substring(0, cut);
            foreach (var r in Engine.Roots)
                foreach (var g in rooted ? r.Tree(false).Take(1) : r.Tree(false))
                {
                    if (g.name != first) continue;
                    var t = cut < 0 ? g.transform : g.transform.Find(path.Substring(cut + 1));
                    if (t != null && t.go.activeInHierarchy) return t.go;
                }
            return null;
        }
    }
}
