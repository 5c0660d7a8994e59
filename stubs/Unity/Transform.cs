// Stand-in for Unity's engine core (UnityEngine.Transform): parenting, sibling order and local/world position, rotation, scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{

    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        Quaternion _lr = Quaternion.identity;
        Vector3 _ls = Vector3.one;

        public virtual Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? _lr : parentT.rotation * _lr;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? _ls : Vector3.Scale(parentT.lossyScale, _ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p) => Div(Quaternion.Inverse(rotation) * (p - position), lossyScale);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static Vector3 Div(Vector3 v, Vector3 s) => new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        /// <summary>
        /// An index outside the child list throws the List's ArgumentOutOfRangeException in this
        /// stub, where Unity throws a UnityException reporting that the transform child is out of
        /// bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : Engine.roots.IndexOf(go);
        public void SetSiblingIndex(int index)
        {
            if (parentT == null) { Move(Engine.roots, go, index); return; }
            Move(parentT.children, this, index);
        }
        static void Move<T>(List<T> list, T item, int index)
        {
            list.Remove(item);
            list.Insert(Mathf.Clamp(index, 0, list.Count), item);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentT) if (t == parent) return true;
            return false;
        }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform hit = null;
                if (part == "..") hit = t.parentT;
                else foreach (var c in t.children) if (c.name == part) { hit = c; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT || destroyed) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make a transform a child of itself."); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool was = go.activeInHierarchy;
            if (parentT == null) Engine.roots.Remove(go); else parentT.children.Remove(this);
            parentT = p;
            if (p == null) Engine.roots.Add(go); else p.children.Add(this);
            if (worldPositionStays)
            {
                localRotation = p == null ? wr : Quaternion.Inverse(p.rotation) * wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = Div(ws, ps);
                position = wp;
            }
            if (was != go.activeInHierarchy) GameObject.RefreshTree(this);
            Broadcast(this, "OnTransformParentChanged");
            if (this is RectTransform r) r.Changed();
        }

        internal static void Broadcast(Transform t, string message)
        {
            foreach (var c in t.go.comps.ToArray()) if (c is MonoBehaviour b && b.live) Engine.SendMessage(b, message);
            foreach (var ch in t.children.ToArray()) if (ch.go.activeInHierarchy) Broadcast(ch, message);
        }
    }
}
