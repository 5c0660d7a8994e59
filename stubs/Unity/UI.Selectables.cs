// Stand-in for Unity's UnityEngine.UI controls (Selectable, Button, Toggle, Scrollbar, ScrollRect): only the members this plugin calls.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public partial struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public partial struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [DisallowMultipleComponent]
    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        Transition m_Transition = Transition.ColorTint;
        ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        SpriteState m_SpriteState;
        Graphic m_TargetGraphic;
        bool m_Interactable = true, m_Inside, m_Down, m_Selected;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get => m_Transition; set { m_Transition = value; Refresh(true); } }
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; Refresh(true); } }
        public SpriteState spriteState { get => m_SpriteState; set { m_SpriteState = value; Refresh(true); } }
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; Refresh(true); } }
        public Image image { get => m_TargetGraphic as Image; set => targetGraphic = value; }
        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                // Unity checks that EventSystem.current is not null before this; the stub reads it
                // directly, as do Select and OnPointerDown below.
                if (!value && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null);
                Refresh(true);
            }
        }

        protected override void Awake() { if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>(); }
        protected override void OnEnable() { m_Down = false; Refresh(true); }
        protected override void OnDisable() { m_Inside = m_Down = m_Selected = false; DoStateTransition(SelectionState.Normal, true); }

        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }

        protected SelectionState currentSelectionState =>
            !IsInteractable() ? SelectionState.Disabled : m_Down ? SelectionState.Pressed : m_Selected ? SelectionState.Selected
            : m_Inside ? SelectionState.Highlighted : SelectionState.Normal;

        void Refresh(bool instant) { if (isActiveAndEnabled) DoStateTransition(currentSelectionState, instant); }

        /// <summary>
        /// The Animation transition does nothing in this stub, while Unity sets the matching
        /// Animator trigger.
        /// </summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (m_Transition == Transition.ColorTint && m_TargetGraphic != null)
            {
                var c = state == SelectionState.Highlighted ? m_Colors.highlightedColor : state == SelectionState.Pressed ? m_Colors.pressedColor
                      : state == SelectionState.Selected ? m_Colors.selectedColor : state == SelectionState.Disabled ? m_Colors.disabledColor : m_Colors.normalColor;
                m_TargetGraphic.CrossFadeColor(c * m_Colors.colorMultiplier, instant ? 0f : m_Colors.fadeDuration, true, true);
            }
            else if (m_Transition == Transition.SpriteSwap && image != null)
                image.overrideSprite = state == SelectionState.Highlighted ? m_SpriteState.highlightedSprite : state == SelectionState.Pressed ? m_SpriteState.pressedSprite
                      : state == SelectionState.Selected ? m_SpriteState.selectedSprite : state == SelectionState.Disabled ? m_SpriteState.disabledSprite : null;
        }

        public virtual void Select() { if (!EventSystem.current.alreadySelecting) EventSystem.current.SetSelectedGameObject(gameObject); }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            m_Down = true; Refresh(false);
        }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) { m_Down = false; Refresh(false); } }
        public virtual void OnPointerEnter(PointerEventData eventData) { m_Inside = true; Refresh(false); }
        public virtual void OnPointerExit(PointerEventData eventData) { m_Inside = false; Refresh(false); }
        public virtual void OnSelect(BaseEventData eventData) { m_Selected = true; Refresh(false); }
        public virtual void OnDeselect(BaseEventData eventData) { m_Selected = false; Refresh(false); }
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
    }

    public partial class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool m_IsOn;
        ToggleGroup m_Group;
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public ToggleGroup group
        {
            get => m_Group;
            set { m_Group?.m_Toggles.Remove(this); m_Group = value; if (value != null) { value.m_Toggles.Add(this); if (m_IsOn) value.NotifyToggleOn(this); } }
        }
        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool send)
        {
            if (m_IsOn == value) return;
            if (!value && m_Group != null && !m_Group.allowSwitchOff && IsActive()) return;
            m_IsOn = value;
            if (value && m_Group != null) m_Group.NotifyToggleOn(this, send);
            if (graphic != null) graphic.CrossFadeAlpha(m_IsOn ? 1f : 0f, 0f, true);
            if (send) onValueChanged.Invoke(m_IsOn);
        }

        void Flip() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Flip(); }
    }

    public partial class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> m_Toggles = new List<Toggle>();
        public bool allowSwitchOff { get; set; }
        /// <summary>
        /// Unity throws an ArgumentException when the toggle is not in this group; this stub has no
        /// such check.
        /// </summary>
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            bool old = allowSwitchOff; allowSwitchOff = true;
            foreach (var t in m_Toggles.ToArray()) if (t != toggle) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
            allowSwitchOff = old;
        }
    }

    public partial class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        RectTransform m_HandleRect;
        Direction m_Direction;
        float m_Value, m_Size = 0.2f;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public float value { get => m_Value; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool send)
        {
            input = Mathf.Clamp01(input);
            if (m_Value == input) return;
            m_Value = input;
            UpdateVisuals();
            if (send) onValueChanged.Invoke(m_Value);
        }

        void UpdateVisuals()
        {
            if (m_HandleRect == null) return;
            int axis = m_Direction <= Direction.RightToLeft ? 0 : 1;
            Vector2 min = Vector2.zero, max = Vector2.one;
            float move = m_Value * (1f - m_Size);
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            min[axis] = reverse ? 1f - move - m_Size : move;
            max[axis] = min[axis] + m_Size;
            m_HandleRect.anchorMin = min;
            m_HandleRect.anchorMax = max;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        Scrollbar m_V;
        Vector2 m_Prev;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Scrollbar verticalScrollbar { get => m_V; set => Hook(ref m_V, value, v => SetNormalized(v, 1)); }

        static void Hook(ref Scrollbar field, Scrollbar value, UnityAction<float> call)
        {
            // This clears every listener on the old scrollbar's event, not only the one this
            // ScrollRect added, which is all that Unity removes.
            field?.onValueChanged.RemoveAllListeners();
            field = value;
            value?.onValueChanged.AddListener(call);
        }

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        Rect Bounds()
        {
            var v = View;
            var cs = new Vector3[4];
            content.GetWorldCorners(cs);
            Vector2 a = v.InverseTransformPoint(cs[0]), b = v.InverseTransformPoint(cs[2]);
            Vector2 min = Vector2.Min(a, b), size = Vector2.Max(a, b) - min, excess = v.rect.size - size;
            for (int i = 0; i < 2; i++) if (excess[i] > 0f) { min[i] -= excess[i] * content.pivot[i]; size[i] = v.rect.size[i]; }
            return new Rect(min, size);
        }

        float GetNormalized(int ax)
        {
            if (content == null) return 0f;
            Rect cb = Bounds(), vb = View.rect;
            if (cb.size[ax] <= vb.size[ax] + 0.001f) return vb.min[ax] > cb.min[ax] ? 1f : 0f;
            return (vb.min[ax] - cb.min[ax]) / (cb.size[ax] - vb.size[ax]);
        }

        void SetNormalized(float value, int ax)
        {
            if (content == null) return;
            Rect cb = Bounds(), vb = View.rect;
            float offset = vb.min[ax] - value * (cb.size[ax] - vb.size[ax]) - cb.min[ax];
            if (Mathf.Abs(offset) <= 0.01f) return;
            var p = content.anchoredPosition; p[ax] += offset; content.anchoredPosition = p;
            UpdateBars();
        }

        public Vector2 normalizedPosition { get => new Vector2(GetNormalized(0), GetNormalized(1)); set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); } }

        Vector2 ClampOffset(Vector2 delta)
        {
            var off = Vector2.zero;
            if (movementType == MovementType.Unrestricted) return off;
            Rect cb = Bounds(), vb = View.rect;
            for (int i = 0; i < 2; i++)
            {
                if (i == 0 ? !horizontal : !vertical) continue;
                float lo = vb.min[i] - (cb.min[i] + delta[i]), hi = vb.max[i] - (cb.max[i] + delta[i]);
                if (i == 0) off[i] = lo < -0.001f ? lo : hi > 0.001f ? hi : 0f;
                else off[i] = hi > 0.001f ? hi : lo < -0.001f ? lo : 0f;
            }
            return off;
        }

        void Move(Vector2 pos)
        {
            if (!horizontal) pos.x = content.anchoredPosition.x;
            if (!vertical) pos.y = content.anchoredPosition.y;
            if (pos != content.anchoredPosition) { content.anchoredPosition = pos; UpdateBars(); }
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            var d = data.scrollDelta;
            d.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(d.x) > Mathf.Abs(d.y)) d.y = d.x; d.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(d.y) > Mathf.Abs(d.x)) d.x = d.y; d.y = 0f; }
            var pos = content.anchoredPosition + d * scrollSensitivity;
            Move(pos + ClampOffset(pos - content.anchoredPosition));
        }

        /// <summary>
        /// Elastic movement is clamped at once, here and in OnScroll, exactly like Clamped, whereas
        /// Unity springs the content back over the elasticity time.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (content == null) return;
            Move(content.anchoredPosition + ClampOffset(Vector2.zero));
            UpdateBars();
            var pos = normalizedPosition;
            if (pos != m_Prev) { m_Prev = pos; onValueChanged.Invoke(pos); }
        }

        void UpdateBars()
        {
            if (m_V == null) return;
            Rect cb = Bounds(), vb = View.rect;
            // AutoHideAndExpandViewport acts like AutoHide in this stub: the bar is shown or
            // hidden but the viewport is never resized, unlike Unity.
            if (verticalScrollbarVisibility != ScrollbarVisibility.Permanent)
            {
                bool need = cb.size[1] > vb.size[1] + 0.01f;
                if (m_V.gameObject.activeSelf != need) m_V.gameObject.SetActive(need);
            }
            m_V.size = cb.size[1] > 0f ? Mathf.Clamp01(vb.size[1] / cb.size[1]) : 1f;
            m_V.SetValueWithoutNotify(GetNormalized(1));
        }
    }
}
