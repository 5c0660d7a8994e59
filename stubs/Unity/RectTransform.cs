// Stand-in for Unity's engine core (UnityEngine.RectTransform, RectTransformUtility): rect from parent rect, anchors, pivot, size and position; a root rect fills the screen.
namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        Vector2 _amin = new Vector2(0.5f, 0.5f), _amax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        Vector2 _size = new Vector2(100f, 100f), _pos;

        public Vector2 anchorMin { get => _amin; set { if (!_amin.Equals(value)) { _amin = value; Changed(); } } }
        public Vector2 anchorMax { get => _amax; set { if (!_amax.Equals(value)) { _amax = value; Changed(); } } }
        public Vector2 pivot { get => _pivot; set { if (!_pivot.Equals(value)) { _pivot = value; Changed(); } } }
        public Vector2 sizeDelta { get => _size; set { if (!_size.Equals(value)) { _size = value; Changed(); } } }

        internal void Changed() => Broadcast(this, "OnRectTransformDimensionsChange");
        public Vector2 anchoredPosition { get => _pos; set => _pos = value; }
        public Vector3 anchoredPosition3D { get => new Vector3(_pos.x, _pos.y, lp.z); set { _pos = value; lp.z = value.z; } }

        public Vector2 offsetMin
        {
            get => _pos - Vector2.Scale(_size, _pivot);
            set { var d = value - offsetMin; sizeDelta = _size - d; _pos += Vector2.Scale(d, Vector2.one - _pivot); }
        }
        public Vector2 offsetMax
        {
            get => _pos + Vector2.Scale(_size, Vector2.one - _pivot);
            set { var d = value - offsetMax; sizeDelta = _size + d; _pos += Vector2.Scale(d, _pivot); }
        }

        bool IsRoot => !(parentT is RectTransform);
        Rect ParentRect => parentT is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsRoot)
                {
                    var s = localScale;
                    size = new Vector2(Screen.width / (s.x == 0 ? 1 : s.x), Screen.height / (s.y == 0 ? 1 : s.y));
                }
                else size = Vector2.Scale(ParentRect.size, _amax - _amin) + _size;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorRef()
        {
            var pr = ParentRect;
            var a = _amin + Vector2.Scale(_amax - _amin, _pivot);
            return pr.min + Vector2.Scale(pr.size, a);
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsRoot) return new Vector3(_pivot.x * Screen.width, _pivot.y * Screen.height, lp.z);
                var p = AnchorRef() + _pos;
                return new Vector3(p.x, p.y, lp.z);
            }
            set
            {
                lp.z = value.z;
                if (IsRoot) { _pos = new Vector2(value.x, value.y); return; }
                _pos = new Vector2(value.x, value.y) - AnchorRef();
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var s = _size; s[i] = size - ParentRect.size[i] * (_amax[i] - _amin[i]); sizeDelta = s;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public static partial class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored in this stub, which always returns the world x and y as they are,
        /// unlike Unity, which does that only when cam is null and otherwise projects the point
        /// through the camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var lp);
            return rect.rect.Contains(lp);
        }
    }
}
