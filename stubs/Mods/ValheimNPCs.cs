// Stand-in for the ValheimNPCs plugin (morgnar.valheimnpcs): only its on-screen clock, ValheimNPCs_Clock under the game's GUI, showing the game's time of day.
using BepInEx;
using TMPro;
using UnityEngine;

namespace ValheimNPCs
{
    [BepInPlugin("morgnar.valheimnpcs", "ValheimNPCs", "1.0.0")]
    public class ValheimNPCsPlugin : BaseUnityPlugin
    {
        public const string ClockName = "ValheimNPCs_Clock";
        GameObject _clock;
        TextMeshProUGUI _text;

        void Update()
        {
            if (Hud.instance == null) return;
            if (_clock == null)
            {
                _clock = StubUI.Img(ClockName, Hud.instance.transform.parent, -20, -250, 120, 36, 1f, 1f, "npcs_clock").gameObject;
                _text = StubUI.Text("Time", _clock.transform, "", 0, 0, 120, 36, 0.5f, 0.5f);
            }
            if (EnvMan.instance == null) return;
            int m = Mathf.FloorToInt(EnvMan.instance.GetDayFraction() * 1440f) % 1440;
            _text.text = (m / 60).ToString("00") + ":" + (m % 60).ToString("00");
        }
    }
}
