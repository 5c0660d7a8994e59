// Stand-in for Unity's UnityEngine.EventSystems (EventSystem with its mouse input module, pointer events, ExecuteEvents): only what this plugin calls.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public partial class BaseEventData
    {
        /// <summary>
        /// The eventSystem argument is ignored in this stub, unlike Unity, where BaseEventData
        /// keeps it and exposes the current input module and selected object through it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
        public void Reset() => used = false;
    }

    public partial struct RaycastResult
    {
        public GameObject gameObject;
        public int index, depth, sortingOrder;
        public Vector2 screenPosition;
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public List<GameObject> hovered = new List<GameObject>();
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject lastPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public bool eligibleForClick { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; }
        public bool dragging { get; set; }
        public InputButton button { get; set; }
    }

    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static T ValidateEventData<T>(BaseEventData data) where T : class =>
            data as T ?? throw new ArgumentException("Invalid type: " + data?.GetType() + " passed to event expecting " + typeof(T));
        static PointerEventData P(BaseEventData e) => ValidateEventData<PointerEventData>(e);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, e) => h.OnPointerEnter(P(e));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, e) => h.OnPointerExit(P(e));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, e) => h.OnPointerDown(P(e));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, e) => h.OnPointerUp(P(e));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick(P(e));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, e) => h.OnBeginDrag(P(e));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, e) => h.OnDrag(P(e));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, e) => h.OnEndDrag(P(e));
        public static EventFunction<IDropHandler> dropHandler { get; } = (h, e) => h.OnDrop(P(e));
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, e) => h.OnScroll(P(e));
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, e) => h.OnSelect(e);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, e) => h.OnDeselect(e);

        static List<T> Handlers<T>(GameObject go)
        {
            var list = new List<T>();
            if (go == null || !go.activeInHierarchy) return list;
            foreach (var c in go.GetComponents<Component>())
                if (c is T t && (!(c is Behaviour b) || b.isActiveAndEnabled)) list.Add(t);
            return list;
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var list = Handlers<T>(target);
            foreach (var h in list)
                try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); }
            return list.Count > 0;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData callbackData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, callbackData, callbackFunction)) return t.gameObject;
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => Handlers<T>(go).Count > 0;

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }

    public partial class EventSystem : UIBehaviour
    {
        static EventSystem s_Current;
        public static EventSystem current
        {
            get
            {
                // When no EventSystem exists, this stub finds one or creates a new GameObject
                // holding one, unlike Unity, where EventSystem.current stays null until an
                // EventSystem is enabled.
                if (s_Current == null) s_Current = FindObjectOfType<EventSystem>() ?? new GameObject("EventSystem").AddComponent<EventSystem>();
                return s_Current;
            }
            set => s_Current = value;
        }

        GameObject m_Selected;
        public int pixelDragThreshold { get; set; } = 10;
        public GameObject currentSelectedGameObject => m_Selected;
        public bool alreadySelecting { get; private set; }

        protected override void Awake() { if (s_Current == null) s_Current = this; }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call during a selection change returns silently here, unlike Unity, which
            // logs an error before returning.
            if (alreadySelecting || selected == m_Selected) return;
            alreadySelecting = true;
            ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.deselectHandler);
            m_Selected = selected;
            ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.selectHandler);
            alreadySelecting = false;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            GraphicRaycaster.RaycastAll(eventData.position, raycastResults);
        }
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        /// <summary>
        /// pointerId is ignored in this stub: any graphic hit under the mouse position gives true
        /// for every pointer, unlike Unity, which checks the input module's data for that pointer.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            var hits = new List<RaycastResult>();
            GraphicRaycaster.RaycastAll(Input.mousePosition, hits);
            return hits.Count > 0;
        }

        readonly PointerEventData[] m_Pointers = new PointerEventData[3];
        readonly List<GameObject> m_Hovered = new List<GameObject>();
        Vector2? m_LastPos;

        /// <summary>
        /// This stub handles only the mouse inside the EventSystem itself; Unity routes input
        /// through an input module that also handles touches and sends move, submit and cancel
        /// events, none of which happen here.
        /// </summary>
        protected virtual void Update()
        {
            if (!ReferenceEquals(s_Current, this)) return;
            Vector2 pos = Input.mousePosition;
            var delta = m_LastPos.HasValue ? pos - m_LastPos.Value : Vector2.zero;
            m_LastPos = pos;
            var hits = new List<RaycastResult>();
            GraphicRaycaster.RaycastAll(pos, hits);
            var hit = hits.Count > 0 ? hits[0] : default;
            var over = hit.gameObject;
            var now = new List<GameObject>();
            for (var t = over != null ? over.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            for (int b = 0; b < 3; b++)
            {
                var d = m_Pointers[b] ??= new PointerEventData(this) { pointerId = -1 - b, button = (PointerEventData.InputButton)b };
                d.Reset();
                d.position = pos; d.delta = delta; d.scrollDelta = Vector2.zero; d.pointerCurrentRaycast = hit;
                d.pointerEnter = over; d.hovered.Clear(); d.hovered.AddRange(now);
            }
            var left = m_Pointers[0];
            foreach (var g in m_Hovered) if (!now.Contains(g)) ExecuteEvents.Execute(g, left, ExecuteEvents.pointerExitHandler);
            for (int i = now.Count - 1; i >= 0; i--) if (!m_Hovered.Contains(now[i])) ExecuteEvents.Execute(now[i], left, ExecuteEvents.pointerEnterHandler);
            m_Hovered.Clear(); m_Hovered.AddRange(now);
            for (int b = 0; b < 3; b++) Button(m_Pointers[b], b, over);
            if (Input.mouseScrollDelta.sqrMagnitude > 0f && over != null)
            {
                left.scrollDelta = Input.mouseScrollDelta;
                ExecuteEvents.ExecuteHierarchy(over, left, ExecuteEvents.scrollHandler);
            }
        }

        void Button(PointerEventData d, int b, GameObject over)
        {
            if (Input.GetMouseButtonDown(b))
            {
                // No initializePotentialDrag event is sent on press in this stub, unlike Unity's
                // input module, which sends it to the drag handler before any drag begins.
                d.eligibleForClick = true; d.delta = Vector2.zero; d.dragging = false; d.useDragThreshold = true;
                d.pressPosition = d.position; d.pointerPressRaycast = d.pointerCurrentRaycast;
                if (ExecuteEvents.GetEventHandler<ISelectHandler>(over) != m_Selected) SetSelectedGameObject(null, d);
                var press = ExecuteEvents.ExecuteHierarchy(over, d, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                float time = Time.unscaledTime;
                d.clickCount = press != null && press == d.lastPress && time - d.clickTime < 0.3f ? d.clickCount + 1 : 1;
                d.clickTime = time;
                d.pointerPress = d.lastPress = press;
                d.rawPointerPress = over;
                d.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
            }
            if (Input.GetMouseButton(b) && d.pointerDrag != null)
            {
                if (!d.dragging && (d.position - d.pressPosition).sqrMagnitude >= pixelDragThreshold * pixelDragThreshold)
                {
                    ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.beginDragHandler);
                    d.dragging = true;
                }
                if (d.dragging)
                {
                    if (d.pointerPress != d.pointerDrag)
                    {
                        ExecuteEvents.Execute(d.pointerPress, d, ExecuteEvents.pointerUpHandler);
                        d.eligibleForClick = false; d.pointerPress = null; d.rawPointerPress = null;
                    }
                    ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.dragHandler);
                }
            }
            if (Input.GetMouseButtonUp(b))
            {
                ExecuteEvents.Execute(d.pointerPress, d, ExecuteEvents.pointerUpHandler);
                var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (d.pointerPress != null && d.pointerPress == click && d.eligibleForClick)
                    ExecuteEvents.Execute(d.pointerClick = click, d, ExecuteEvents.pointerClickHandler);
                if (d.pointerDrag != null && d.dragging)
                {
                    ExecuteEvents.ExecuteHierarchy(over, d, ExecuteEvents.dropHandler);
                    ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.endDragHandler);
                }
                d.eligibleForClick = false; d.pointerPress = null; d.rawPointerPress = null;
                d.dragging = false; d.pointerDrag = null;
            }
        }
    }
}
