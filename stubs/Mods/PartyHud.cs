// Stand-in for the PartyHud plugin (com.dhack.partyhud): a party panel with the members' names and health, placed by its General/Enabled, Layout/OnLeft and Layout/AnchorBottom entries.
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PartyHud
{
    [BepInPlugin("com.dhack.partyhud", "PartyHud", "1.0.0")]
    public class PartyHudPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> Enabled, OnLeft, AnchorBottom;
        RectTransform _panel;
        TextMeshProUGUI _name;
        Image _health;

        void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true, "Shows the party panel.");
            OnLeft = Config.Bind("Layout", "OnLeft", false, "Panel on the left edge of the screen (else on the right).");
            AnchorBottom = Config.Bind("Layout", "AnchorBottom", false, "Panel along the bottom edge of the screen.");
        }

        void Update()
        {
            if (Hud.instance == null) return;
            if (_panel == null)
            {
                _panel = StubUI.Img("PartyHud", Hud.instance.transform.parent, 0, 0, 220, 60, 1f, 0.5f, "panel").rectTransform;
                _name = StubUI.Text("Name", _panel, "", 0, -6, 200, 24, 0.5f, 1f);
                var bg = StubUI.Img("HealthBg", _panel, 0, 8, 200, 14, 0.5f, 0f, "bar_bg");
                _health = StubUI.Img("Health", bg.transform, 0, 0, 200, 14, 0.5f, 0.5f, "bar_fill");
                _health.type = Image.Type.Filled;
                _health.fillMethod = Image.FillMethod.Horizontal;
            }
            Player p = Player.m_localPlayer;
            bool on = Enabled.Value && p != null;
            if (_panel.gameObject.activeSelf != on) _panel.gameObject.SetActive(on);
            if (!on) return;
            Vector2 a = AnchorBottom.Value ? new Vector2(0.5f, 0f) : OnLeft.Value ? new Vector2(0f, 0.5f) : new Vector2(1f, 0.5f);
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = a;
            _panel.anchoredPosition = AnchorBottom.Value ? new Vector2(0, 130) : new Vector2(OnLeft.Value ? 20 : -20, 0);
            _name.text = p.GetPlayerName();
            _health.fillAmount = p.GetMaxHealth() > 0f ? p.GetHealth() / p.GetMaxHealth() : 0f;
        }
    }
}
