// Stand-in for Valheim's game assembly (assembly_valheim): Hud and its vanilla pieces, RandEventSystem's event for the event bar.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    private static Hud m_instance;
    public static Hud instance => m_instance;

    public GameObject m_rootObject;
    public RectTransform m_healthPanel, m_healthBarRoot;
    public GuiBar m_healthBarFast, m_healthBarSlow;
    public TMP_Text m_healthText;
    public RectTransform m_staminaBar2Root;
    public GuiBar m_staminaBar2Fast, m_staminaBar2Slow;
    public TMP_Text m_staminaText;
    public RectTransform m_eitrBarRoot;
    public GuiBar m_eitrBarFast, m_eitrBarSlow;
    public TMP_Text m_eitrText;
    public RectTransform m_foodBarRoot;
    public Image[] m_foodBars, m_foodIcons;
    public TMP_Text[] m_foodTime;
    public RectTransform m_gpRoot;
    public TMP_Text m_gpName, m_gpCooldown;
    public Image m_gpIcon;
    public RectTransform m_statusEffectListRoot, m_statusEffectTemplate;
    public float m_statusEffectSpacing = 55f;
    private readonly List<RectTransform> m_statusIcons = new List<RectTransform>();
    private readonly List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();
    public GameObject m_mountPanel;
    public GuiBar m_mountHealthBarFast, m_mountStaminaBar;
    public TMP_Text m_mountHealthText, m_mountStaminaText, m_mountNameText;
    public Image m_mountIcon;
    public GameObject m_actionBarRoot;
    public GuiBar m_actionProgress;
    public TMP_Text m_actionName;
    public GameObject m_eventBar;
    public TMP_Text m_eventName;
    public GameObject m_buildHud, m_pieceSelectionWindow;
    public TMP_Text m_buildSelection;
    public Image m_crosshair;
    public bool m_userHidden;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        if (m_rootObject == null) Build();
        m_pieceSelectionWindow.SetActive(false);
        m_statusEffectTemplate.gameObject.SetActive(false);
        m_eventBar.SetActive(false);
        m_gpRoot.gameObject.SetActive(false);
        m_mountPanel.SetActive(false);
        m_actionBarRoot.SetActive(false);
        m_buildHud.SetActive(false);
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsUserHidden() => m_instance != null && m_instance.m_userHidden;

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (ZInput.GetButtonDown("Hide") && !InventoryGui.IsVisible()) m_userHidden = !m_userHidden;
        bool show = !m_userHidden && p != null && !p.IsDead();
        if (m_rootObject.activeSelf != show) m_rootObject.SetActive(show);
        if (p == null) return;
        float dt = Time.deltaTime;
        Bar(m_healthBarFast, m_healthBarSlow, m_healthText, p.GetHealth(), p.GetMaxHealth(), dt);
        Bar(m_staminaBar2Fast, m_staminaBar2Slow, m_staminaText, p.GetStamina(), p.GetMaxStamina(), dt);
        float maxEitr = p.GetMaxEitr();
        if (m_eitrBarRoot.gameObject.activeSelf != maxEitr > 0f) m_eitrBarRoot.gameObject.SetActive(maxEitr > 0f);
        Bar(m_eitrBarFast, m_eitrBarSlow, m_eitrText, p.GetEitr(), maxEitr, dt);
        UpdateFood(p);
        UpdateGuardianPower(p);
        UpdateStatusEffects(p);
        UpdateMount(p);
        UpdateActionProgress(p);
        UpdateEvent();
        bool build = p.InPlaceMode() && !InventoryGui.IsVisible();
        if (m_buildHud.activeSelf != build) m_buildHud.SetActive(build);
    }

    private static void Bar(GuiBar fast, GuiBar slow, TMP_Text text, float v, float max, float dt)
    {
        fast.SetMaxValue(max); fast.SetValue(v);
        slow.SetMaxValue(max); slow.SetValue(Mathf.MoveTowards(slow.GetSmoothValue(), v, max * dt));
        text.text = Mathf.CeilToInt(v).ToString();
    }

    private void UpdateFood(Player p)
    {
        List<Player.Food> foods = p.GetFoods();
        for (int i = 0; i < m_foodIcons.Length; i++)
        {
            bool has = i < foods.Count;
            m_foodIcons[i].gameObject.SetActive(has);
            m_foodBars[i].gameObject.SetActive(has);
            m_foodTime[i].gameObject.SetActive(has);
            if (!has) continue;
            Player.Food f = foods[i];
            m_foodIcons[i].sprite = f.m_item.GetIcon();
            // This stub always shows whole minutes, rounded up, so 30 seconds left reads "1m",
            // unlike the game, which switches to a seconds count once under a minute remains.
            m_foodTime[i].text = Mathf.CeilToInt(f.m_time / 60f) + "m";
        }
    }

    private void UpdateGuardianPower(Player p)
    {
        p.GetGuardianPowerHUD(out StatusEffect se, out float cooldown);
        bool on = se != null;
        if (m_gpRoot.gameObject.activeSelf != on) m_gpRoot.gameObject.SetActive(on);
        if (!on) return;
        m_gpIcon.sprite = se.m_icon;
        m_gpIcon.color = cooldown <= 0f ? Color.white : new Color(1f, 0f, 1f, 0f);
        m_gpName.text = StubUI.Loc(se.m_name);
        m_gpCooldown.text = cooldown > 0f ? Mathf.CeilToInt(cooldown).ToString() : StubUI.Loc("$hud_ready");
    }

    private void UpdateStatusEffects(Player p)
    {
        m_tempStatusEffects.Clear();
        p.GetSEMan().GetHUDStatusEffects(m_tempStatusEffects);
        while (m_statusIcons.Count < m_tempStatusEffects.Count)
        {
            RectTransform rt = Instantiate(m_statusEffectTemplate.gameObject, m_statusEffectListRoot).GetComponent<RectTransform>();
            m_statusIcons.Add(rt);
        }
        for (int i = 0; i < m_statusIcons.Count; i++)
        {
            RectTransform rt = m_statusIcons[i];
            bool on = i < m_tempStatusEffects.Count;
            if (rt.gameObject.activeSelf != on) rt.gameObject.SetActive(on);
            if (!on) continue;
            StatusEffect se = m_tempStatusEffects[i];
            rt.anchoredPosition = new Vector2(-4f - i * m_statusEffectSpacing, 0f);
            rt.Find("Icon").GetComponent<Image>().sprite = se.m_icon;
            // This stub shows the effect name exactly as stored in m_name, so a $ token appears
            // raw, unlike the game, which localizes it; the guardian power name above does go
            // through StubUI.Loc.
            rt.Find("Name").GetComponent<TMP_Text>().text = se.m_name;
            rt.Find("TimeText").GetComponent<TMP_Text>().text = se.GetIconText();
        }
    }

    private void UpdateMount(Player p)
    {
        Sadle s = p.IsRiding() ? p.GetDoodadController() as Sadle : null;
        Character mount = s != null ? s.GetCharacter() : null;
        bool on = mount != null;
        if (m_mountPanel.activeSelf != on) m_mountPanel.SetActive(on);
        if (!on) return;
        m_mountHealthBarFast.SetMaxValue(mount.GetMaxHealth()); m_mountHealthBarFast.SetValue(mount.GetHealth());
        m_mountHealthText.text = Mathf.CeilToInt(mount.GetHealth()).ToString();
        m_mountStaminaBar.SetMaxValue(s.GetMaxStamina()); m_mountStaminaBar.SetValue(s.GetStamina());
        m_mountStaminaText.text = Mathf.CeilToInt(s.GetStamina()).ToString();
        m_mountNameText.text = mount.GetHoverName();
        m_mountIcon.sprite = s.m_mountIcon;
    }

    private void UpdateActionProgress(Player p)
    {
        string name = null; float progress = 0f;
        p.GetActionProgress(ref name, ref progress);
        bool on = !string.IsNullOrEmpty(name) && progress > 0f;
        if (m_actionBarRoot.activeSelf != on) m_actionBarRoot.SetActive(on);
        if (!on) return;
        m_actionName.text = StubUI.Loc(name);
        m_actionProgress.SetValue(progress);
    }

    private void UpdateEvent()
    {
        RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
        bool on = ev != null && ev.GetTime() > 3f;
        if (m_eventBar.activeSelf != on) m_eventBar.SetActive(on);
        if (on) m_eventName.text = StubUI.Loc(ev.GetHudText());
    }

    private void Build()
    {
        RectTransform root = StubUI.Rect("hudroot", transform, 0, 0, 0, 0, 0, 0, 1, 1);
        m_rootObject = root.gameObject;
        m_crosshair = StubUI.Img("crosshair", root, 0, 0, 8, 8, 0.5f, 0.5f);
        m_healthPanel = StubUI.Rect("healthpanel", root, 120, 120, 220, 220, 0, 0);
        m_healthBarRoot = StubUI.Rect("Health", m_healthPanel, 0, 0, 60, 200, 0.5f, 0.5f);
        Bar(m_healthBarRoot, "health", 200, true, out m_healthBarSlow, out m_healthBarFast, out m_healthText);
        m_foodBarRoot = StubUI.Rect("foodbar", m_healthPanel, 0, 0, 220, 220, 0.5f, 0.5f);
        m_foodIcons = new Image[3]; m_foodBars = new Image[3]; m_foodTime = new TMP_Text[3];
        for (int i = 0; i < 3; i++)
        {
            RectTransform slot = StubUI.Rect("food" + i, m_healthPanel, 150, 40 + i * 60, 50, 50, 0, 0);
            m_foodBars[i] = StubUI.Img("foodbar", slot, 0, 0, 50, 50, 0.5f, 0.5f);
            m_foodIcons[i] = StubUI.Img("foodicon", slot, 0, 0, 40, 40, 0.5f, 0.5f);
            m_foodTime[i] = StubUI.Text("time", slot, "", 0, -30, 60, 20, 0.5f, 0.5f);
        }
        m_staminaBar2Root = StubUI.Rect("staminapanel", root, 0, 160, 400, 24, 0.5f, 0);
        Bar(m_staminaBar2Root, "stamina", 400, false, out m_staminaBar2Slow, out m_staminaBar2Fast, out m_staminaText);
        m_eitrBarRoot = StubUI.Rect("eitrpanel", root, 0, 190, 400, 24, 0.5f, 0);
        Bar(m_eitrBarRoot, "eitr", 400, false, out m_eitrBarSlow, out m_eitrBarFast, out m_eitrText);

        m_gpRoot = StubUI.Rect("GuardianPower", root, 300, 80, 90, 110, 0, 0);
        m_gpIcon = StubUI.Img("GPIcon", m_gpRoot, 0, 20, 64, 64, 0.5f, 0.5f);
        m_gpName = StubUI.Text("GPName", m_gpRoot, "", 0, -30, 120, 24, 0.5f, 0.5f);
        m_gpCooldown = StubUI.Text("GPCooldown", m_gpRoot, "", 0, 20, 90, 30, 0.5f, 0.5f);

        m_statusEffectListRoot = StubUI.Rect("StatusEffects", root, -300, -40, 500, 60, 1, 1);
        m_statusEffectTemplate = StubUI.Rect("StatusEffectTemplate", m_statusEffectListRoot, -4, 0, 50, 50, 1, 1);
        StubUI.Img("Icon", m_statusEffectTemplate, 0, 0, 40, 40, 0.5f, 0.5f);
        StubUI.Text("Name", m_statusEffectTemplate, "", 0, -30, 100, 20, 0.5f, 0.5f);
        StubUI.Text("TimeText", m_statusEffectTemplate, "", 0, 0, 50, 20, 0.5f, 0.5f);

        RectTransform mount = StubUI.Rect("MountPanel", root, 0, 240, 300, 80, 0.5f, 0);
        m_mountPanel = mount.gameObject;
        m_mountIcon = StubUI.Img("MountIcon", mount, -120, 0, 50, 50, 0.5f, 0.5f);
        m_mountNameText = StubUI.Text("MountName", mount, "", 20, 28, 220, 24, 0.5f, 0.5f);
        m_mountHealthBarFast = GuiBar.Create("mount_health", mount, 220, false);
        m_mountHealthText = StubUI.Text("MountHealthText", mount, "", 20, 0, 80, 20, 0.5f, 0.5f);
        m_mountStaminaBar = GuiBar.Create("mount_stamina", mount, 220, false);
        m_mountStaminaText = StubUI.Text("MountStaminaText", mount, "", 20, -24, 80, 20, 0.5f, 0.5f);

        RectTransform action = StubUI.Rect("ActionProgress", root, 0, -120, 300, 30, 0.5f, 0.5f);
        m_actionBarRoot = action.gameObject;
        m_actionProgress = GuiBar.Create("bar", action, 300, false);
        m_actionName = StubUI.Text("ActionName", action, "", 0, 24, 300, 24, 0.5f, 0.5f);

        RectTransform ev = StubUI.Img("EventBar", root, 0, -120, 500, 50, 0.5f, 1, "eventbar_bkg").rectTransform;
        m_eventBar = ev.gameObject;
        m_eventName = StubUI.Text("EventName", ev, "", 0, 0, 480, 40, 0.5f, 0.5f);

        RectTransform build = StubUI.Rect("BuildHud", root, 0, 0, 0, 0, 0, 0, 1, 1);
        m_buildHud = build.gameObject;
        m_pieceSelectionWindow = StubUI.Rect("PieceSelection", build, 0, 0, 800, 500, 0.5f, 0.5f).gameObject;
        m_buildSelection = StubUI.Text("SelectedText", build, "", 0, 80, 300, 30, 0.5f, 0);

        RectTransform bar = StubUI.Rect("HotKeyBar", root, 40, -40, 600, 80, 0, 1);
        bar.pivot = new Vector2(0, 1);
        bar.gameObject.AddComponent<HotkeyBar>();
    }

    private static void Bar(RectTransform root, string name, float len, bool vertical, out GuiBar slow, out GuiBar fast, out TMP_Text text)
    {
        slow = GuiBar.Create(name + "_slow", root, len, vertical);
        fast = GuiBar.Create(name + "_fast", root, len, vertical);
        text = StubUI.Text(name + "Text", root, "", 0, 0, 80, 24, 0.5f, 0.5f);
    }
}

public partial class RandEventSystem : MonoBehaviour
{
    private static RandEventSystem m_instance;
    public static RandEventSystem instance => m_instance;
    private RandomEvent m_activeEvent;
    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
    private void Update() { if (m_activeEvent != null) m_activeEvent.m_time += Time.deltaTime; }
    public RandomEvent GetActiveEvent() => m_activeEvent;
    /// <summary>
    /// Here end only decides whether ev is stored or the slot is cleared, and no activate or
    /// deactivate hook runs on either event, unlike the game, which passes end on to the old
    /// event's deactivate hook and activates the new one.
    /// </summary>
    public void SetActiveEvent(RandomEvent ev, bool end = false) { m_activeEvent = end ? null : ev; }
}

public partial class RandomEvent
{
    public string m_name = "";
    public string m_startMessage = "";
    public float m_time;
    public float m_duration = 60f;
    public string GetHudText() => m_startMessage;
    public float GetTime() => m_time;
}
