// Stand-in for Valheim's game assembly (assembly_valheim): Minimap with its small and large map, marker, biome name and pins.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
        public RectTransform m_uiElement;
    }

    private static Minimap m_instance;
    public static Minimap instance => m_instance;

    public GameObject m_smallRoot, m_largeRoot;
    public RawImage m_mapImageSmall, m_mapImageLarge;
    public RectTransform m_pinRootSmall, m_pinRootLarge;
    public RectTransform m_smallMarker, m_largeMarker;
    public TMP_Text m_biomeNameSmall, m_biomeNameLarge;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_smallZoom = 0.01f, m_largeZoom = 0.1f;
    public Texture2D m_mapTexture;
    public MapMode m_mode = MapMode.None;
    private List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        m_instance = this;
        if (m_smallRoot == null) Build();
        m_largeRoot.SetActive(false);
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsOpen() => m_instance != null && m_instance.m_largeRoot.activeSelf;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_icon = StubUI.Sprite("mapicon_" + type.ToString().ToLower()) };
        // Pin markers are placed only under the small map's pin root and laid out with the small
        // zoom, so in this stub the large map never shows pins, unlike Valheim's large map.
        Image img = StubUI.Img("Pin", m_pinRootSmall, 0, 0, 24, 24, 0.5f, 0.5f);
        img.sprite = pin.m_icon;
        img.raycastTarget = false;
        StubUI.Text("Name", img.transform, name, 0, -18, 120, 18, 0.5f, 0.5f, 12);
        pin.m_uiElement = img.rectTransform;
        m_pins.Add(pin);
        UpdatePins();
        return pin;
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        bool typing = Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || InventoryGui.IsVisible();
        if (!typing && ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB"))) SetMapMode(MapMode.Small);
        Vector3 pos = p.transform.position;
        float mx = pos.x / m_pixelSize / m_textureSize + 0.5f, my = pos.z / m_pixelSize / m_textureSize + 0.5f;
        m_mapImageSmall.uvRect = new Rect(mx - m_smallZoom / 2f, my - m_smallZoom / 2f, m_smallZoom, m_smallZoom);
        m_mapImageLarge.uvRect = new Rect(mx - m_largeZoom / 2f, my - m_largeZoom / 2f, m_largeZoom, m_largeZoom);
        Vector3 fwd = p.transform.forward;
        Quaternion rot = Quaternion.Euler(0f, 0f, -Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg);
        m_smallMarker.localRotation = rot;
        m_largeMarker.localRotation = rot;
        string biome = StubUI.Loc("$biome_" + p.GetCurrentBiome().ToString().ToLower());
        m_biomeNameSmall.text = biome;
        m_biomeNameLarge.text = biome;
        UpdatePins();
    }

    private void UpdatePins()
    {
        Player p = Player.m_localPlayer;
        Vector2 size = m_mapImageSmall.rectTransform.rect.size;
        Vector3 c = p != null ? p.transform.position : Vector3.zero;
        float span = m_smallZoom * m_pixelSize * m_textureSize;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null) continue;
            Vector2 d = new Vector2((pin.m_pos.x - c.x) / span * size.x, (pin.m_pos.z - c.z) / span * size.y);
            bool inside = Mathf.Abs(d.x) <= size.x / 2f && Mathf.Abs(d.y) <= size.y / 2f;
            if (pin.m_uiElement.gameObject.activeSelf != inside) pin.m_uiElement.gameObject.SetActive(inside);
            pin.m_uiElement.anchoredPosition = d;
        }
    }

    private void Build()
    {
        // The texture is created blank and nothing in this stub ever paints it, whereas Valheim
        // draws the explored world into its map texture.
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize) { name = "MapTexture" };
        RectTransform small = StubUI.Img("small", transform, -20, -20, 260, 260, 1, 1, "minimap_frame").rectTransform;
        small.pivot = new Vector2(1, 1);
        m_smallRoot = small.gameObject;
        m_mapImageSmall = StubUI.Rect("map", small, 0, 0, 240, 240, 0.5f, 0.5f).gameObject.AddComponent<RawImage>();
        m_mapImageSmall.texture = m_mapTexture;
        m_pinRootSmall = StubUI.Rect("pin_root", small, 0, 0, 240, 240, 0.5f, 0.5f);
        m_smallMarker = StubUI.Img("player_marker", small, 0, 0, 24, 24, 0.5f, 0.5f, "mapicon_player").rectTransform;
        m_biomeNameSmall = StubUI.Text("biome", small, "", 0, -14, 240, 24, 0.5f, 0f);

        RectTransform large = StubUI.Img("large", transform, 0, 0, -200, -120, 0, 0, 1, 1, "woodpanel_512x512").rectTransform;
        m_largeRoot = large.gameObject;
        m_mapImageLarge = StubUI.Rect("map", large, 0, 0, -40, -40, 0, 0, 1, 1).gameObject.AddComponent<RawImage>();
        m_mapImageLarge.texture = m_mapTexture;
        m_pinRootLarge = StubUI.Rect("pin_root", large, 0, 0, -40, -40, 0, 0, 1, 1);
        m_largeMarker = StubUI.Img("player_marker", large, 0, 0, 32, 32, 0.5f, 0.5f, "mapicon_player").rectTransform;
        m_biomeNameLarge = StubUI.Text("biome", large, "", 0, -30, 400, 30, 0.5f, 1f);
    }
}
