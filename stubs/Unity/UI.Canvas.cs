// Stand-in for Unity's Canvas, CanvasGroup (UnityEngine) and GraphicRaycaster (UnityEngine.UI): only the members this plugin calls.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public partial class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;

        float m_ScaleFactor = 1f;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor
        {
            get => isRootCanvas ? m_ScaleFactor : rootCanvas.scaleFactor;
            set
            {
                m_ScaleFactor = Mathf.Max(0.0001f, value);
                if (isRootCanvas && renderMode == RenderMode.ScreenSpaceOverlay) transform.localScale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
            }
        }
        public bool isRootCanvas => rootCanvas == this;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c.isActiveAndEnabled) root = c;
                return root;
            }
        }

        public static void ForceUpdateCanvases()
        {
            willRenderCanvases?.Invoke();
            foreach (var r in Engine.Roots)
                foreach (var g in r.GetComponentsInChildren<Graphic>(false)) g.Rebuild();
        }
    }

    public partial class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : UIBehaviour
    {
        /// <summary>
        /// Unlike Unity's raycaster, which tests only the graphics registered to its own canvas and
        /// honours blockingObjects and ignoreReversedGraphics, this stub hit-tests every drawn
        /// graphic in the scene and keeps those under the same root canvas; the event camera is
        /// never consulted.
        /// </summary>
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var all = new List<RaycastResult>();
            RaycastAll(eventData.position, all);
            var root = GetComponent<Canvas>().rootCanvas;
            foreach (var r in all)
                if (r.gameObject.GetComponentInParent<Canvas>() is Canvas c && c.rootCanvas == root) resultAppendList.Add(r);
        }

        internal static bool ScreenContains(RectTransform rt, Vector2 sp, Vector4 pad)
        {
            if (rt == null) return false;
            var r = rt.rect;
            var a = rt.TransformPoint(new Vector3(r.xMin + pad.x, r.yMin + pad.y, 0f));
            var b = rt.TransformPoint(new Vector3(r.xMax - pad.z, r.yMax - pad.w, 0f));
            return sp.x >= Mathf.Min(a.x, b.x) && sp.x < Mathf.Max(a.x, b.x) && sp.y >= Mathf.Min(a.y, b.y) && sp.y < Mathf.Max(a.y, b.y);
        }

        static void Walk(Transform t, Canvas canvas, int order, List<(Graphic g, int order)> list)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var c = t.GetComponent<Canvas>();
            if (c != null && c.enabled)
            {
                // A top-level canvas that renders through a camera is skipped with its whole
                // subtree, so in this stub only overlay or camera-less canvases can be hit, unlike
                // Unity.
                if (canvas == null && c.renderMode != RenderMode.ScreenSpaceOverlay && c.worldCamera != null) return;
                if (canvas == null || c.overrideSorting) order = c.sortingOrder;
                canvas = c;
            }
            if (canvas != null)
                foreach (var g in t.GetComponents<Graphic>())
                    if (g.enabled && !g.canvasRenderer.cull) list.Add((g, order));
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), canvas, order, list);
        }

        internal static void RaycastAll(Vector2 sp, List<RaycastResult> results)
        {
            var drawn = new List<(Graphic g, int order)>();
            foreach (var root in Engine.Roots) Walk(root.transform, null, 0, drawn);
            var hits = new List<RaycastResult>();
            for (int i = 0; i < drawn.Count; i++)
            {
                var g = drawn[i].g;
                if (g.raycastTarget && ScreenContains(g.rectTransform, sp, default) && g.Raycast(sp, null))
                    hits.Add(new RaycastResult { gameObject = g.gameObject, depth = i, sortingOrder = drawn[i].order, screenPosition = sp });
            }
            hits.Sort((x, y) => x.sortingOrder != y.sortingOrder ? y.sortingOrder.CompareTo(x.sortingOrder) : y.depth.CompareTo(x.depth));
            for (int i = 0; i < hits.Count; i++) { var h = hits[i]; h.index = results.Count; results.Add(h); }
        }
    }
}
