using System.IO;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD
{
    // Disposição do HUD (setting Layout).
    public enum HudLayout
    {
        // Medalhão compacto no canto inferior esquerdo: vida/stamina/eitr em arcos à volta do retrato.
        Medalhao,
        // Retrato e barras longas no canto superior esquerdo.
        Barras,
    }

    // O HUD viking: uma raiz "ValheimHUD" dentro da raiz do HUD do jogo. Monta as peças, alimenta-as a
    // cada frame com o jogador e as settings (lidas ao vivo) e esconde as peças do jogo que substitui,
    // devolvendo-as quando a parte desliga, quando o HUD desliga e quando a raiz é destruída.
    internal class VikingHud : MonoBehaviour
    {
        public static VikingHud Instance;

        // Tábua da hotbar: 8 slots de 96 num passo de 102, com 30 de margem de cada lado.
        private const float PlankW = 30f + 7 * 102f + 96f + 30f, PlankH = 120f;
        // Quanto o medalhão e a hotbar sobem quando as dicas de tecla aparecem.
        private const float HintLift = 90f;
        // Segundos sem mexer na hotbar até ela começar a apagar.
        private const float IdleDelay = 4f;
        // Espaço no topo das barras para o número da adrenalina, que o retrato põe 47 acima de si.
        private const float BarsTop = 47f;

        private Hud _hud;
        private RectTransform _root;
        private readonly Hider _hider = new Hider();
        private HotkeyBar[] _gameHotbars;

        private Image _vignette, _eventBg;
        private Medallion _medal;
        // Layout Barras
        private RectTransform _bars, _foodRow;
        private Portrait _portrait;
        private Bar _health, _stamina;
        private VBar _eitr;
        private FoodSlot[] _foods;
        private GuardianSlot _guardian;
        // Hotbar + slots rápidos (3 flechas + 3 comidas)
        private RectTransform _hotbar, _quick;
        private Image _plank;
        private HotSlot[] _slots;
        private QuickSlot[] _quickSlots;
        private readonly KeyCode[] _quickKeys = { KeyCode.None, KeyCode.None, KeyCode.None };
        private RoundMinimap _map;
        private StatusRow _status;
        private MountPanel _mount;
        private ActionBar _action;

        private Player _lastPlayer;
        private float _lastHp = -1f;
        private float _lift, _idle, _deco = 1f, _vigA;
        private int _hotSig;
        private bool _failed;
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>Chamado depois do Awake do Hud do jogo (Hud_Awake_Patch).</summary>
        public static void Create(Hud hud)
        {
            if (Instance != null) Destroy(Instance.gameObject);

            // Fonte: a primeira utilizável entre os textos do HUD do jogo.
            foreach (var t in hud.GetComponentsInChildren<TMP_Text>(true))
                if (UI.Usable(t.font)) { UI.Font = t.font; break; }

            // Dentro da raiz do HUD do jogo: some e volta com ela (tecla de esconder, morte).
            var parent = hud.m_rootObject != null ? hud.m_rootObject.transform : hud.transform;
            var root = UI.Rect("ValheimHUD", parent, 0f, 0f, 0f, 0f);
            root.anchorMin = root.anchorMax = root.pivot = Vector2.zero;
            root.anchoredPosition = Vector2.zero;
            // Primeiro filho: o que o jogo desenha por cima (barra de evento, mira) continua por cima.
            root.SetAsFirstSibling();

            var v = root.gameObject.AddComponent<VikingHud>();
            v._hud = hud;
            v._root = root;
            v.Build();
            Instance = v;
        }

        private void Build()
        {
            _gameHotbars = _hud.GetComponentsInChildren<HotkeyBar>(true);
            FitRoot();

            // Vinheta vermelha de vida baixa: a tela toda, atrás de tudo.
            _vignette = UI.Img("Vinheta", _root, "vignette", 0f, 0f, 0f, 0f);
            UI.Stretch(_vignette.rectTransform);
            _vignette.color = new Color(0.75f, 0.02f, 0.02f, 0f);
            _vignette.enabled = false;

            // Fundo de madeira e ferro da barra de evento (segue o retângulo da barra do jogo).
            _eventBg = UI.Img("FundoEvento", _root, null, 0f, 0f, 0f, 0f);
            _eventBg.sprite = Tex.GetSliced("event_frame", new Vector4(32f, 32f, 32f, 32f));
            _eventBg.type = Image.Type.Sliced;
            _eventBg.rectTransform.anchorMin = _eventBg.rectTransform.anchorMax = _eventBg.rectTransform.pivot = Vector2.zero;
            _eventBg.gameObject.SetActive(false);

            // === Medalhão (canto inferior esquerdo) ===
            _medal = Medallion.Create(_root);

            // === Barras (canto superior esquerdo) ===
            _bars = UI.Rect("Barras", _root, 0f, 0f, 1000f, 360f);
            _portrait = Portrait.Create(_bars, true);
            _eitr = VBar.Create(_bars);
            _health = Bar.Create(_bars, "health");
            _stamina = Bar.Create(_bars, "stamina");
            _foodRow = UI.Rect("Comidas", _bars, 0f, 0f, 3 * 124f, 130f);
            _foods = new FoodSlot[3];
            for (var i = 0; i < 3; i++) _foods[i] = FoodSlot.Create(_foodRow, i);
            _guardian = GuardianSlot.Create(_bars, true);
            ArrangeBars(true, true, true);

            // === Hotbar (embaixo, no centro) ===
            _hotbar = UI.Rect("Hotbar", _root, 0f, 0f, PlankW, PlankH);
            _hotbar.anchorMin = _hotbar.anchorMax = _hotbar.pivot = new Vector2(0.5f, 0f);
            _plank = UI.Img("Tabua", _hotbar, "hotbar_plank", 0f, 0f, PlankW, PlankH);
            _slots = new HotSlot[8];
            for (var i = 0; i < 8; i++) _slots[i] = HotSlot.Create(_hotbar, i);
            // Flechas à esquerda da tábua, comidas rápidas à direita.
            _quick = UI.Rect("Rapidos", _hotbar, 0f, 0f, PlankW, PlankH);
            _quickSlots = new QuickSlot[6];
            for (var i = 0; i < 3; i++)
            {
                _quickSlots[i] = QuickSlot.Create(_quick, -268f + i * 86f, 20f, "ammo", "");
                _quickSlots[3 + i] = QuickSlot.Create(_quick, PlankW + 16f + i * 86f, 20f, "food", ExtraSlots.KeyLabel(i));
                _quickKeys[i] = FoodKey(i).Value.MainKey;
            }

            // === Minimapa redondo e buffs (canto superior direito) ===
            _map = RoundMinimap.Create(_root);
            _map.Root.anchorMin = _map.Root.anchorMax = _map.Root.pivot = Vector2.one;
            _status = StatusRow.Create(_root);

            // === Montaria e barra de ação (acima da hotbar) ===
            _mount = MountPanel.Create(_root);
            _action = ActionBar.Create(_root);
            _mount.Root.gameObject.SetActive(false);
            _action.Root.gameObject.SetActive(false);

            Plugin.Enabled.SettingChanged += OnEnabledChanged;
            Plugin.DumpHud.SettingChanged += OnDumpChanged;
        }

        private static ConfigEntry<KeyboardShortcut> FoodKey(int i)
            => i == 0 ? Plugin.QuickFood1 : i == 1 ? Plugin.QuickFood2 : Plugin.QuickFood3;

        // Retrato | eitr | barras; comidas e guardião por baixo. Quem some abre espaço.
        private void ArrangeBars(bool face, bool eitr, bool food)
        {
            var x0 = face ? 200f : 0f;
            var bx = x0 + (eitr ? 70f : 0f);
            Pos(_portrait.Root, new Vector2(0f, -BarsTop));
            Pos(_eitr.Root, new Vector2(x0 - 60f, -BarsTop));
            Pos(_health.Root, new Vector2(bx, -BarsTop));
            Pos(_stamina.Root, new Vector2(bx, -BarsTop - 96f));
            Pos(_foodRow, new Vector2(bx + 50f, -BarsTop - 214f));
            Pos(_guardian.Root, new Vector2(bx + 50f + (food ? 3 * 124f + 16f : 0f), -BarsTop - 214f));
        }

        // Raiz do tamanho do pai (a tela) dividido pela escala: os cantos continuam nos cantos da tela.
        private void FitRoot()
        {
            var s = Mathf.Max(0.05f, Plugin.Scale.Value);
            Scl(_root, s);
            var pr = _root.parent as RectTransform;
            var size = pr != null ? pr.rect.size : Vector2.zero;
            if (size.x < 1f || size.y < 1f) size = new Vector2(Screen.width, Screen.height);
            var want = size / s;
            if (_root.sizeDelta != want) _root.sizeDelta = want;
        }

        private void Update()
        {
            // O Hud do jogo morreu (saiu do mundo): a raiz vai junto.
            if (_hud == null) { Destroy(gameObject); return; }
            CheckDump();
            if (!Plugin.Enabled.Value) { GiveBack(); gameObject.SetActive(false); return; }
            try { Tick(Time.deltaTime); }
            catch (System.Exception e)
            {
                if (!_failed) { _failed = true; Plugin.Log.LogError("HUD: " + e); }
            }
        }

        private void Tick(float dt)
        {
            FitRoot();
            var p = Player.m_localPlayer;
            var on = p != null;
            var layout = Plugin.LayoutMode.Value;
            var bars = on && Plugin.BarsEnabled.Value;
            var food = Plugin.FoodEnabled.Value;
            var nums = Plugin.ShowNumbers.Value;
            var hp = on ? p.GetHealth() : 0f;
            var maxHp = on ? p.GetMaxHealth() : 0f;
            // Dano = a vida caiu desde o frame anterior (mesmo jogador).
            var hurt = on && p == _lastPlayer && _lastHp >= 0f && hp < _lastHp - 0.01f;
            _lastPlayer = p;
            _lastHp = on ? hp : -1f;
            var flash = hurt && Plugin.DamageFlash.Value;
            var eitr = on && (Plugin.EitrAlways.Value || p.GetMaxEitr() > 0f);
            var adrenaline = Plugin.ExtraAdrenaline.Value;

            // Dicas de tecla: escondidas de vez, ou o HUD sobe enquanto as grandes aparecem.
            var kh = KeyHints.instance;
            var hints = Plugin.KeyHintsShow.Value;
            if (kh != null) _hider.Apply(kh.transform, !hints);
            var up = hints && Plugin.ExtraMoveHints.Value && HintsUp(kh);
            _lift = Mathf.MoveTowards(_lift, up ? HintLift : 0f, dt * 600f);

            // === Medalhão ===
            if (Show(_medal.Root, bars && layout == HudLayout.Medalhao))
            {
                _medal.Set(p, dt, nums, !Plugin.NumbersOnChange.Value, eitr);
                if (Show(_medal.FoodRow, food)) FeedFoods(_medal.Foods, p);
                _medal.Guardian.Set(p);
                _medal.Portrait.Tick(p, true, dt);
                _medal.Portrait.SetAdrenaline(p.GetAdrenaline(), p.GetMaxAdrenaline(), dt, adrenaline, nums);
                if (flash) _medal.Portrait.Flash();
                Pos(_medal.Root, new Vector2(Plugin.MedalX.Value, Plugin.MedalY.Value + _lift));
            }

            // === Barras ===
            if (Show(_bars, bars && layout == HudLayout.Barras))
            {
                var face = Plugin.ShowPortrait.Value;
                Show(_portrait.Root, face);
                _portrait.Tick(p, face, dt);
                _portrait.SetAdrenaline(p.GetAdrenaline(), p.GetMaxAdrenaline(), dt, adrenaline, nums);
                if (flash) _portrait.Flash();
                _health.Set(hp, maxHp, dt, nums, true);
                _stamina.Set(p.GetStamina(), p.GetMaxStamina(), dt, nums, true);
                if (Show(_eitr.Root, eitr)) _eitr.Set(p.GetEitr(), p.GetMaxEitr(), dt, nums);
                if (Show(_foodRow, food)) FeedFoods(_foods, p);
                _guardian.Set(p);
                ArrangeBars(face, eitr, food);
                Pos(_bars, new Vector2(Plugin.BarsX.Value, -Plugin.BarsY.Value));
            }
            else _portrait.Tick(p, false, dt);

            // Peças do jogo que as barras substituem (nos dois layouts).
            _hider.Apply(_hud.m_healthBarRoot, bars);
            _hider.Apply(_hud.m_staminaBar2Root, bars);
            _hider.Apply(_hud.m_eitrBarRoot, bars);
            _hider.Apply(_hud.m_gpRoot, bars);
            _hider.Apply(_hud.m_foodBarRoot, bars && food);
            HideAll(_hud.m_foodIcons, bars && food);
            HideAll(_hud.m_foodBars, bars && food);
            HideAll(_hud.m_foodTime, bars && food);

            // === Hotbar ===
            var hot = on && Plugin.HotbarEnabled.Value;
            if (Show(_hotbar, hot)) FeedHotbar(p, hurt, dt);
            foreach (var hb in _gameHotbars)
                if (hb != null) _hider.Apply(hb.transform, hot);

            // === Minimapa ===
            var mapShown = _map.Tick(p, on && Plugin.MapEnabled.Value, dt);
            if (_map.VanillaSmallRoot != null) _hider.Apply(_map.VanillaSmallRoot.transform, mapShown);
            Compat.HideNpcClock(mapShown && _map.Root.gameObject.activeSelf && Plugin.MapInfo.Value);
            var ms = Plugin.MapScale.Value;
            Pos(_map.Root, new Vector2(-Plugin.MapX.Value, -Plugin.MapY.Value));
            Scl(_map.Root, ms);

            // === Buffs: embaixo do minimapa, ou do lado dele com o PartyHud à direita ===
            var st = on && Plugin.ExtraStatus.Value;
            if (Show(_status.Root, st))
            {
                _status.Set(p);
                Pos(_status.Root, Compat.PartyHudOnRight
                    ? new Vector2(-(Plugin.MapX.Value + 320f * ms + 12f), -Plugin.MapY.Value)
                    : new Vector2(-Plugin.MapX.Value, -(Plugin.MapY.Value + 360f * ms + 8f)));
            }
            _hider.Apply(_hud.m_statusEffectListRoot, st);

            // === Montaria e ação, acima da hotbar ===
            var top = Plugin.HotbarY.Value + _lift + (hot ? PlankH * Plugin.HotbarScale.Value : 0f) + 10f;
            var mountOn = on && Plugin.ExtraMount.Value;
            var riding = mountOn ? _mount.Set(p) : Show(_mount.Root, false);
            Pos(_mount.Root, new Vector2(0f, top));
            _hider.Apply(UI.AsTransform(_hud.m_mountPanel), mountOn);
            var actionOn = on && Plugin.ExtraAction.Value;
            if (actionOn) _action.Set(p);
            else Show(_action.Root, false);
            Pos(_action.Root, new Vector2(0f, top + (riding ? 118f : 0f)));
            _hider.Apply(UI.AsTransform(_hud.m_actionBarRoot), actionOn);

            // === Vinheta: pulsa com a vida abaixo de 30% ===
            var low = on && Plugin.LowHealthVignette.Value && maxHp > 0f && hp < maxHp * 0.3f;
            var va = low ? 0.3f + 0.3f * Mathf.Abs(Mathf.Sin(Time.time * 3f)) : Mathf.MoveTowards(_vigA, 0f, dt * 2f);
            if (!Mathf.Approximately(va, _vigA))
            {
                _vigA = va;
                var c = _vignette.color; c.a = va; _vignette.color = c;
            }
            if (_vignette.enabled != _vigA > 0f) _vignette.enabled = _vigA > 0f;

            // === Fundo da barra de evento, enquanto ela aparece ===
            var ev = _hud.m_eventBar;
            if (Show(_eventBg, Plugin.ExtraEventStyle.Value && ev != null && ev.activeInHierarchy))
                FitTo(_eventBg.rectTransform, ev.transform as RectTransform, 14f);
        }

        private void FeedHotbar(Player p, bool hurt, float dt)
        {
            var inv = p.GetInventory();
            var sig = 17;
            for (var i = 0; i < _slots.Length; i++)
            {
                var it = inv.GetItemAt(i, 0);
                _slots[i].Set(it);
                sig = sig * 31 + (it == null ? 0 : it.GetHashCode() + it.m_stack * 7 + (it.m_equipped ? 1 : 0));
            }
            Pos(_hotbar, new Vector2(0f, Plugin.HotbarY.Value + _lift));
            Scl(_hotbar, Plugin.HotbarScale.Value);

            // Apaga depois de uns segundos sem troca, uso ou dano; volta de uma vez com atividade.
            if (sig != _hotSig || hurt) { _hotSig = sig; _idle = 0f; }
            else _idle += dt;
            var target = Plugin.HotbarFade.Value && _idle > IdleDelay ? Plugin.HotbarIdleAlpha.Value : 1f;
            _deco = target >= _deco ? target : Mathf.MoveTowards(_deco, target, dt * 0.8f);
            foreach (var s in _slots) s.SetDeco(_deco);
            var pc = _plank.color;
            if (!Mathf.Approximately(pc.a, _deco)) { pc.a = _deco; _plank.color = pc; }

            // Slots rápidos: fileira de atalhos do inventário (0..2 flechas, 3..5 comidas).
            if (!Show(_quick, Plugin.SlotsOnHud.Value && ExtraSlots.Active)) return;
            for (var i = 0; i < 6; i++)
                _quickSlots[i].Set(inv.GetItemAt(i, ExtraSlots.QuickRow));
            for (var i = 0; i < 3; i++)
            {
                var k = FoodKey(i).Value.MainKey;
                if (k == _quickKeys[i]) continue;
                _quickKeys[i] = k;
                _quickSlots[3 + i].SetKey(ExtraSlots.KeyLabel(i));
            }
        }

        private static void FeedFoods(FoodSlot[] slots, Player p)
        {
            var foods = p.GetFoods();
            for (var i = 0; i < slots.Length; i++)
                slots[i].Set(foods != null && i < foods.Count ? foods[i] : null);
        }

        // Dicas grandes (construção, inventário, pesca) na tela.
        private static bool HintsUp(KeyHints kh)
        {
            return kh != null && (On(kh.m_buildHints) || On(kh.m_inventoryHints)
                || On(kh.m_inventoryWithContainerHints) || On(kh.m_fishingHints));
        }

        private static bool On(GameObject g) => g != null && g.activeInHierarchy;

        // Cobre o retângulo de tela de outro RectTransform, com folga.
        private void FitTo(RectTransform r, RectTransform target, float pad)
        {
            if (target == null) return;
            target.GetWorldCorners(Corners);
            Vector2 a = _root.InverseTransformPoint(Corners[0]);
            Vector2 b = _root.InverseTransformPoint(Corners[2]);
            Pos(r, a - new Vector2(pad, pad));
            var size = b - a + new Vector2(pad * 2f, pad * 2f);
            if (r.sizeDelta != size) r.sizeDelta = size;
        }

        private void HideAll(Component[] list, bool hide)
        {
            if (list == null) return;
            foreach (var c in list)
                if (c != null) _hider.Apply(c.transform, hide);
        }

        private static bool Show(Component c, bool v)
        {
            var g = c.gameObject;
            if (g.activeSelf != v) g.SetActive(v);
            return v;
        }

        private static void Pos(RectTransform r, Vector2 v)
        {
            if (r.anchoredPosition != v) r.anchoredPosition = v;
        }

        private static void Scl(Transform t, float s)
        {
            var v = new Vector3(s, s, 1f);
            if (t.localScale != v) t.localScale = v;
        }

        // GerarMapaDoHud: escreve hud_dump.txt e volta a setting para false.
        private void CheckDump()
        {
            if (!Plugin.DumpHud.Value || _hud == null) return;
            var path = Path.Combine(Plugin.ModConfigDir, "hud_dump.txt");
            try
            {
                File.WriteAllText(path, HudDumper.Dump(_hud));
                Plugin.Log.LogInfo("Mapa do HUD escrito em " + path);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Mapa do HUD: " + e.Message); }
            Plugin.DumpHud.Value = false;
        }

        private void OnDumpChanged(object sender, System.EventArgs e) => CheckDump();

        // Update não roda com a raiz desligada: é daqui que o HUD volta.
        private void OnEnabledChanged(object sender, System.EventArgs e)
        {
            if (this == null) return;
            var on = Plugin.Enabled.Value;
            if (!on) GiveBack();
            if (gameObject.activeSelf != on) gameObject.SetActive(on);
        }

        // Devolve tudo o que foi escondido do jogo.
        private void GiveBack()
        {
            _hider.RestoreAll();
            Compat.HideNpcClock(false);
            // Sem jogador o minimapa redondo se esconde e devolve os marcadores ao mapa do jogo.
            _map?.Tick(null, false, 0f);
        }

        private void OnDestroy()
        {
            Plugin.Enabled.SettingChanged -= OnEnabledChanged;
            Plugin.DumpHud.SettingChanged -= OnDumpChanged;
            GiveBack();
            _portrait?.Dispose();
            _medal?.Portrait?.Dispose();
            _map?.Dispose();
            if (Instance == this) Instance = null;
        }
    }
}
