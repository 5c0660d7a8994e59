/*
 * Builds and refreshes one 80x80 quick-access slot in the HUD. Create layers a frame, a faint
 * silhouette placeholder, an item icon, a key label and a stack count. Set is then called with the
 * slot's item, or null, to switch between those layers, and writes to a component only when its
 * value differs.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD
{
    internal class QuickSlot
    {
        public RectTransform Root;
        Image _frame, _icon, _sil;
        ShadowText _count, _key;
        Sprite _normal, _selected;
        string _kind;
        bool _silDone;

        public static QuickSlot Create(Transform parent, float x, float y, string kind, string key)
        {
            var s = new QuickSlot();
            s._normal = Tex.Get("slot");
            s._selected = Tex.Get("slot_selected");
            s._frame = UI.Img("Rapido", parent, "slot", x, y, 80, 80);
            s.Root = s._frame.rectTransform;
            s._kind = kind;

            s._sil = UI.Img("Silhueta", s.Root, null, 16, 16, 48, 48);
            // Silhouette reports through _silDone whether the sprite is final; Set retries it
            // while the slot is empty and this is false.
            s._sil.sprite = Tex.Silhouette(kind, out s._silDone);
            s._sil.color = new Color(1f, 1f, 1f, 0.22f);
            s._sil.preserveAspect = true;

            s._icon = UI.Img("Icone", s.Root, null, 13, 11, 54, 54);
            s._icon.preserveAspect = true;
            s._icon.enabled = false;

            s._key = UI.Text(s.Root, "Tecla", 7, 3, 60, 20, 16, TMPro.TextAlignmentOptions.TopLeft, UI.GoldText);
            s._key.Set(key ?? "");

            s._count = UI.Text(s.Root, "Qtd", 6, 52, 68, 24, 17,
                TMPro.TextAlignmentOptions.BottomRight, UI.TextColor);
            return s;
        }

        public void SetKey(string key) { _key.Set(key ?? ""); }

        public void Set(ItemDrop.ItemData it)
        {
            bool has = it != null;
            // The silhouette shows only while the slot is empty.
            if (_sil.enabled == has) _sil.enabled = !has;
            if (!has && !_silDone) _sil.sprite = Tex.Silhouette(_kind, out _silDone);
            if (_icon.enabled != has) _icon.enabled = has;
            // Items with a max stack of 1 hide the count.
            _count.SetVisible(has && it.m_shared.m_maxStackSize > 1);

            var want = has && it.m_equipped ? _selected : _normal;
            if (_frame.sprite != want) _frame.sprite = want;

            // Resetting to -1 makes the next item's count always rewrite, even if its stack equals
            // the last one shown.
            if (!has) { _lastStack = -1; return; }
            var icon = it.GetIcon();
            if (_icon.sprite != icon) _icon.sprite = icon;
            if (it.m_stack != _lastStack)
            {
                _lastStack = it.m_stack;
                _count.Set(it.m_stack.ToString());
            }
        }
        /// <summary>
        /// Last stack written to the count text, or -1 after an empty slot.
        /// </summary>
        int _lastStack = -1;
    }
}
