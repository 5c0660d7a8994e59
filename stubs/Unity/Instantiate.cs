// Stand-in for Unity's engine core: Object.Instantiate copying a hierarchy, its components and their serialized fields (references inside it remapped).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    static class Clone
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Assembly Engine = typeof(Object).Assembly;

        internal static Object Make(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)Memberwise.Invoke(original, null);
                copy._id = Object.NewId();
                var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                var none = new Dictionary<Object, Object>();
                for (var k = original.GetType(); k != typeof(Object); k = k.BaseType)
                    foreach (var f in k.GetFields(Fields)) if (!f.IsLiteral) f.SetValue(copy, Copy(f.GetValue(original), none, seen));
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = Shell(srcGo, null, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in map.ToArray())
                if (kv.Key is Component c && !(c is Transform)) CopyFields(c, (Component)kv.Value, map);
            var rt = root.transform; var st = srcGo.transform;
            if (parent != null) rt.SetParent(parent, false);
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent == null || worldStays) { rt.rotation = st.rotation; rt.position = st.position; }
            GameObject.RefreshTree(rt);
            return map[original];
        }

        static GameObject Shell(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : null) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.SetActive(src.activeSelf);
            map[src] = go;
            var t = go.transform; var s = src.transform;
            if (parent != null) t.SetParent(parent, false);
            if (s is RectTransform sr && t is RectTransform tr)
            {
                tr.anchorMin = sr.anchorMin; tr.anchorMax = sr.anchorMax; tr.pivot = sr.pivot; tr.sizeDelta = sr.sizeDelta; tr.anchoredPosition3D = sr.anchoredPosition3D;
            }
            else t.localPosition = s.localPosition;
            t.localRotation = s.localRotation; t.localScale = s.localScale;
            map[s] = t;
            foreach (var c in src.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = go;
                go.comps.Add(n);
                map[c] = n;
            }
            foreach (var ch in s.children) Shell(ch.gameObject, t, map);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            for (var k = from.GetType(); k != typeof(Behaviour) && k != typeof(Component); k = k.BaseType)
                foreach (var f in k.GetFields(Fields))
                {
                    if (f.IsInitOnly && k.Assembly != Engine || f.IsLiteral) continue;
                    // Fields of types Unity cannot serialize, such as dictionaries, still pass
                    // this filter and are deep-copied by Copy, and shared references between plain
                    // class objects stay shared through seen; Unity's clone leaves such fields at
                    // their constructed values and gives each plain serializable class field its
                    // own copy.
                    if (k.Assembly != Engine && (f.IsDefined(typeof(NonSerializedAttribute), false) || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)))) continue;
                    f.SetValue(to, Copy(f.GetValue(from), map, seen));
                }
            if (from is Behaviour b) ((Behaviour)to)._enabled = b._enabled;
        }

        static object Copy(object v, Dictionary<Object, Object> map, Dictionary<object, object> seen)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type || v is MemberInfo || v is Assembly) return v;
            if (!t.IsValueType && seen.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = (Array)a.Clone(); seen[v] = na;
                if (!t.GetElementType().IsPrimitive) for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map, seen), i);
                return na;
            }
            var n = Memberwise.Invoke(v, null);
            if (!t.IsValueType) seen[v] = n;
            for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                foreach (var f in k.GetFields(Fields))
                    if (!f.IsLiteral && !(f.FieldType.IsPrimitive || f.FieldType.IsEnum)) f.SetValue(n, Copy(f.GetValue(v), map, seen));
            return n;
        }
    }
}
