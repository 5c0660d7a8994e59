// Stand-in for Unity's UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage, Mask, RectMask2D, VertexHelper): only the members this plugin calls.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public partial struct UIVertex
    {
        public Vector3 position, normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2;
        public static UIVertex simpleVert = new UIVertex
        { normal = new Vector3(0f, 0f, -1f), tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
    }

    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }

    public sealed partial class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        public bool cull { get; set; }
        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;
    }
}

namespace UnityEngine.UI
{
    public partial class VertexHelper
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        public int currentVertCount => m_Verts.Count;
        public void Clear() => m_Verts.Clear();
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Verts[i];
        public void AddVert(UIVertex v) => m_Verts.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert; v.position = position; v.color = color; v.uv0 = uv0; m_Verts.Add(v);
        }
        /// <summary>
        /// Triangle indices are discarded in this stub, unlike Unity, which stores them for the
        /// mesh; only the vertices are kept.
        /// </summary>
        public void AddTriangle(int idx0, int idx1, int idx2) { }
    }

    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer)), DisallowMultipleComponent]
    public abstract partial class Graphic : UIBehaviour
    {
        protected static Material s_DefaultUI;
        protected static Texture2D s_WhiteTexture = new Texture2D(4, 4) { name = "UnityWhite" };
        public static Material defaultGraphicMaterial => s_DefaultUI ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };

        protected Material m_Material;
        Color m_Color = Color.white;
        bool m_VertsDirty = true;
        readonly VertexHelper m_Geometry = new VertexHelper();

        public virtual Color color { get => m_Color; set { if (m_Color.Equals(value)) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c.isActiveAndEnabled) return c;
                return null;
            }
        }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set { m_Material = value; SetMaterialDirty(); } }
        public virtual Texture mainTexture => s_WhiteTexture;

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// Layout dirtying here, and material dirtying below, do nothing in this stub, whereas
        /// Unity queues the graphic for a layout or material rebuild; only the vertex flag is
        /// tracked.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() => m_VertsDirty = true;
        public virtual void SetMaterialDirty() { }
        protected override void OnEnable() => SetAllDirty();

        public VertexHelper mesh { get { Rebuild(); return m_Geometry; } }
        internal void Rebuild()
        {
            if (!m_VertsDirty) return;
            m_VertsDirty = false;
            m_Geometry.Clear();
            if (rectTransform != null) OnPopulateMesh(m_Geometry);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Quad(vh, GetPixelAdjustedRect(), new Rect(0f, 0f, 1f, 1f), color);
        }
        protected static void Quad(VertexHelper vh, Rect r, Rect uv, Color32 c)
        {
            int s = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), c, new Vector2(uv.xMin, uv.yMin));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), c, new Vector2(uv.xMin, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), c, new Vector2(uv.xMax, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), c, new Vector2(uv.xMax, uv.yMin));
            vh.AddTriangle(s, s + 1, s + 2);
            vh.AddTriangle(s + 2, s + 3, s);
        }
        /// <summary>
        /// Returns the raw rect without the pixel snapping Unity applies on a pixel-perfect canvas.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (var t = transform; t != null; )
            {
                bool goOn = true;
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is Canvas cv && cv.overrideSorting) goOn = false;
                    if (!(c is ICanvasRaycastFilter f)) continue;
                    if (c is CanvasGroup g)
                    {
                        if (!g.enabled || ignoreParentGroups) continue;
                        ignoreParentGroups = g.ignoreParentGroups;
                    }
                    if (!f.IsRaycastLocationValid(sp, eventCamera)) return false;
                }
                t = goOn ? t.parent : null;
            }
            return true;
        }

        /// <summary>
        /// The color is applied at once, ignoring duration and ignoreTimeScale, where Unity tweens
        /// it over the duration; CrossFadeAlpha below does the same with alpha.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            if (!useAlpha) targetColor.a = canvasRenderer.GetAlpha();
            canvasRenderer.SetColor(targetColor);
        }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic, ICanvasRaycastFilter
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        Sprite m_Sprite, m_OverrideSprite;
        Type m_Type;
        FillMethod m_FillMethod = FillMethod.Radial360;
        float m_FillAmount = 1f, m_Ppum = 1f;
        int m_FillOrigin;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set { m_OverrideSprite = value; SetAllDirty(); } }
        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get => m_FillMethod; set { if (m_FillMethod == value) return; m_FillMethod = value; m_FillOrigin = 0; SetVerticesDirty(); } }
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get => m_FillOrigin; set { m_FillOrigin = value; SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get => m_Ppum; set => m_Ppum = Mathf.Max(0.01f, value); }
        public override Texture mainTexture => overrideSprite != null && overrideSprite.texture != null ? overrideSprite.texture : s_WhiteTexture;
        /// <summary>
        /// Always accepts the point in this stub; Unity's Image also rejects points where the
        /// sprite's alpha is below alphaHitTestMinimumThreshold when that threshold is above zero.
        /// </summary>
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) => true;

        /// <summary>
        /// Only Horizontal and Vertical fills are cut; Sliced, Tiled, radial fills, preserveAspect
        /// and the sprite's own UV rectangle are ignored, so every other case draws one full quad
        /// over the rect, unlike Unity.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect(), uv = new Rect(0f, 0f, 1f, 1f);
            if (m_Type == Type.Filled)
            {
                if (m_FillAmount <= 0f) return;
                int ax = m_FillMethod == FillMethod.Horizontal ? 0 : m_FillMethod == FillMethod.Vertical ? 1 : -1;
                if (ax >= 0)
                {
                    float cut = 1f - m_FillAmount;
                    Vector2 min = r.min, size = r.size, umin = uv.min, usize = uv.size;
                    if (m_FillOrigin == 1) { min[ax] += size[ax] * cut; umin[ax] += cut; }
                    size[ax] *= m_FillAmount; usize[ax] *= m_FillAmount;
                    r = new Rect(min, size); uv = new Rect(umin, usize);
                }
            }
            Quad(vh, r, uv, color);
        }
    }

    public partial class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); } }
        public Rect uvRect { get => m_UVRect; set { m_UVRect = value; SetVerticesDirty(); } }
        public override Texture mainTexture => m_Texture != null ? m_Texture : s_WhiteTexture;
        protected override void OnPopulateMesh(VertexHelper vh) { vh.Clear(); Quad(vh, GetPixelAdjustedRect(), m_UVRect, color); }
    }

    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public partial class Mask : UIBehaviour, ICanvasRaycastFilter
    {
        public RectTransform rectTransform => transform as RectTransform;
        public bool showMaskGraphic { get; set; } = true;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => !isActiveAndEnabled || GraphicRaycaster.ScreenContains(rectTransform, sp, default);
    }

    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public partial class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        public RectTransform rectTransform => transform as RectTransform;
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => !isActiveAndEnabled || GraphicRaycaster.ScreenContains(rectTransform, sp, padding);
    }
}
