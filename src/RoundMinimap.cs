/*
 * Draws a round minimap in a HUD corner by mirroring the game's small minimap. Create builds the
 * fixed UI: a masked disk, an arrow, a ring, cardinal letters and an info line. Tick drives
 * everything else and lazily runs TryInit, which waits for Minimap.instance and then builds a
 * hidden camera and its own canvas on the configured layer, drawing a copy of the vanilla map
 * image into a 512x512 RenderTexture shown inside the disk. After setup, each Tick copies the
 * vanilla image state, refits the holder, can reparent the vanilla pin root under that holder,
 * turns the arrow and refreshes the info text. Dispose returns the pins to their vanilla parent
 * before destroying the camera, canvas and texture.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD
{
    /// <summary>
    /// Miniatura redonda no canto. Uma câmera fora de vista renderiza a textura do minimapa vanilla
    /// numa RenderTexture própria, e a miniatura mostra essa RT. A máscara corta o que vazar do
    /// quadrado para o redondo.
    /// </summary>
    internal class RoundMinimap
    {
        public RectTransform Root;

        RawImage _view;
        RectTransform _arrow;
        ShadowText _info;
        /// <summary>
        /// Counts down by dt, and the info text is rebuilt only when it reaches zero or below,
        /// which is every half second.
        /// </summary>
        float _infoTimer;
        RenderTexture _rt;
        Camera _cam;
        /// <summary>
        /// The canvas, holder and image below sit on the map layer, so only _cam sees them.
        /// </summary>
        GameObject _rtCanvas;
        RectTransform _holder;
        RawImage _rtImage;
        Minimap _minimap;
        RawImage _vanillaImg;
        RectTransform _vanillaMarker;
        /// <summary>Raiz do minimapa vanilla.</summary>
        public GameObject VanillaSmallRoot;

        // Pins de mapa do jogador: no vanilla eles moram no m_pinRootSmall, fora da textura
        // renderizada. Reparento para o holder enquanto o mini estiver de pé.
        RectTransform _pinRoot;
        /// <summary>
        /// These hold the pin root's original parent, sibling index and layout so RestorePins can
        /// undo the reparenting exactly; _pinsMoved says whether that undo is pending.
        /// </summary>
        Transform _pinParent;
        int _pinSibling;
        Vector2 _pinAnchorMin, _pinAnchorMax, _pinPivot, _pinPos, _pinSize;
        Vector3 _pinScale;
        bool _pinsMoved;

        public static RoundMinimap Create(Transform parent)
        {
            var m = new RoundMinimap();
            // The height is 360 rather than 320 because the info line sits at y 322, below the
            // disk.
            m.Root = UI.Rect("Minimapa", parent, 0f, 0f, 320f, 360f);

            // Máscara redonda *visual*: filhos renderizam recortados ao disco.
            var disk = UI.Img("Mascara", m.Root, "minimap_mask", 0f, 0f, 320f, 320f);
            // Children are clipped to the mask sprite's disk while the sprite itself is not drawn.
            disk.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            // A 244 square inset by 38 on each side is centred in the 320 disk (38 + 244 + 38 =
            // 320).
            var mapRt = UI.Rect("Mapa", disk.transform, 38f, 38f, 244f, 244f);
            m._view = mapRt.gameObject.AddComponent<RawImage>();
            m._view.raycastTarget = false;

            var arrow = UI.Img("Seta", m.Root, "map_arrow", 0f, 0f, 28f, 28f);
            m._arrow = arrow.rectTransform;
            // A centred pivot makes the arrow turn in place at the disk centre, 160 units in.
            m._arrow.pivot = new Vector2(.5f, .5f);
            m._arrow.anchoredPosition = new Vector2(160f, -160f);

            UI.Img("Anel", m.Root, "minimap_ring", 0f, 0f, 320f, 320f);

            // Direções cardeais na borda interna.
            string[] letters = {"N", "E", "S", "W"};
            Vector2[] dirs = {new Vector2(0f, -1f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(-1f, 0f)};
            for (int i = 0; i < 4; i++)
            {
                // For N this gives x = 160 and y = 160 - 138 = 22, so the 30x26 text box starts at
                // (145, 9) and centres the letter 138 units from the middle.
                float x = 160f + dirs[i].x * 138f; float y = 160f + dirs[i].y * 138f;
                UI.Text(m.Root, "Letra_" + letters[i], x - 15f, y - 13f, 30f, 26f, 17f, TextAlignmentOptions.Center,
                    UI.GoldText).Set(letters[i]);
            }

            m._info = UI.Text(m.Root, "Info", 0f, 322f, 320f, 30f, 22f, TextAlignmentOptions.Center, UI.TextColor);
            return m;
        }

        bool TryInit()
        {
            // A non-null _vanillaImg means setup is finished, so later calls return at once; a
            // missing Minimap.instance returns false and is retried on the next Tick.
            if (_vanillaImg != null) return true;
            _minimap = Minimap.instance;
            if (_minimap == null) return false;
            // The private fields are read by name, and the "as" casts turn an absent field or a
            // wrong type into null.
            _vanillaImg = UI.Field(_minimap, "m_mapImageSmall") as RawImage;
            VanillaSmallRoot = UI.Field(_minimap, "m_smallRoot") as GameObject;
            _vanillaMarker = UI.Field(_minimap, "m_smallMarker") as RectTransform;
            if (_vanillaImg == null)
            {
                Plugin.Log.LogWarning("Minimap.m_mapImageSmall não encontrado — minimapa redondo desativado.");
                return false;
            }

            int layer = Plugin.MapLayer.Value;
            _rt = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32) { name = "ValheimHUD_Minimap" };
            _rt.Create();

            // Câmera escondida bem abaixo do mundo, só enxerga a camada do minimapa.
            var camGo = new GameObject("ValheimHUD_MinimapCam");
            // The camera sits far below the world, and its culling mask limits it to the single
            // map layer bit.
            camGo.transform.position = new Vector3(0f, -30000f, 0f);
            _cam = camGo.AddComponent<Camera>();
            _cam.orthographic = true;
            _cam.orthographicSize = 1f;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _cam.cullingMask = 1 << layer;
            _cam.targetTexture = _rt;
            // SetShown disables this camera right after setup, so the only frames come from the
            // explicit Render calls in Tick.
            _cam.depth = -100f;
            _cam.nearClipPlane = 0.1f;
            _cam.farClipPlane = 50f;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            _cam.useOcclusionCulling = false;

            _rtCanvas = new GameObject("ValheimHUD_MinimapCanvas", typeof(RectTransform));
            _rtCanvas.layer = layer;
            var canvas = _rtCanvas.AddComponent<Canvas>();
            // In camera space the canvas fills _cam's 512x512 target, and planeDistance 5 lies
            // between the near clip of 0.1 and the far clip of 50.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = _cam;
            canvas.planeDistance = 5f;

            var holderGo = new GameObject("Holder", typeof(RectTransform));
            holderGo.layer = layer;
            _holder = (RectTransform)holderGo.transform;
            _holder.SetParent(_rtCanvas.transform, false);
            _holder.anchorMin = _holder.anchorMax = _holder.pivot = new Vector2(.5f, .5f);
            _holder.anchoredPosition = Vector2.zero;

            var mapGo = new GameObject("Mapa", typeof(RectTransform));
            mapGo.layer = layer;
            var mapRt = (RectTransform)mapGo.transform;
            mapRt.SetParent(_holder, false);
            // The map copy fills the holder, so the holder's size and scale decide how the map
            // covers the RenderTexture.
            UI.Stretch(mapRt);
            _rtImage = mapGo.AddComponent<RawImage>();
            _rtImage.raycastTarget = false;

            _view.texture = _rt;
            FitHolder();
            return true;
        }

        void FitHolder()
        {
            // The holder takes the vanilla image's size and is then scaled to fill 512: a 256x256
            // image gives a scale of 2. Sizes under 1, as before layout runs, fall back to 256 to
            // avoid dividing by zero.
            Vector2 size = _vanillaImg.rectTransform.rect.size;
            if (size.x < 1f || size.y < 1f) size = new Vector2(256f, 256f);
            _holder.sizeDelta = size;
            _holder.localScale = new Vector3(512f / size.x, 512f / size.y, 1f);
        }

        void MovePins(bool want)
        {
            if (want && !_pinsMoved)
            {
                _pinRoot = UI.Field(_minimap, "m_pinRootSmall") as RectTransform;
                // If the vanilla field is missing, _pinsMoved stays false and the lookup is tried
                // again on the next Tick.
                if (_pinRoot == null) return;
                _pinParent = _pinRoot.parent;
                _pinSibling = _pinRoot.GetSiblingIndex();
                _pinAnchorMin = _pinRoot.anchorMin; _pinAnchorMax = _pinRoot.anchorMax;
                _pinPivot = _pinRoot.pivot; _pinPos = _pinRoot.anchoredPosition;
                _pinSize = _pinRoot.sizeDelta; _pinScale = _pinRoot.localScale;
                // With worldPositionStays false the local values are kept, so they are reset to
                // centre the root at the holder's size, which lines the pins up with the map copy.
                _pinRoot.SetParent(_holder, false);
                _pinRoot.anchorMin = _pinRoot.anchorMax = _pinRoot.pivot = new Vector2(.5f, .5f);
                _pinRoot.anchoredPosition = Vector2.zero;
                _pinRoot.sizeDelta = _holder.sizeDelta;
                _pinRoot.localScale = Vector3.one;
                // As the last sibling, the pins draw over the map image.
                _pinRoot.SetAsLastSibling();
                _pinsMoved = true;
            }
            else if (!want && _pinsMoved)
            {
                RestorePins();
            }
        }

        void RestorePins()
        {
            if (!_pinsMoved) return;
            // The flag is cleared before the null checks, so a destroyed pin root is not retried.
            _pinsMoved = false;
            if (_pinRoot == null || _pinParent == null) return;
            _pinRoot.SetParent(_pinParent, false);
            _pinRoot.SetSiblingIndex(_pinSibling);
            _pinRoot.anchorMin = _pinAnchorMin; _pinRoot.anchorMax = _pinAnchorMax;
            _pinRoot.pivot = _pinPivot; _pinRoot.anchoredPosition = _pinPos;
            _pinRoot.sizeDelta = _pinSize; _pinRoot.localScale = _pinScale;
        }

        /// <summary>Alimenta o minimapa redondo. Devolve true quando está ativo.</summary>
        public bool Tick(Player p, bool enabled, float dt)
        {
            // On any failure the mini is hidden and the pins go back, so the vanilla map stays
            // whole.
            if (!enabled || p == null || !TryInit()) { SetShown(false); RestorePins(); return false; }
            // A missing vanilla root counts as visible, and the round map is shown only while that
            // root is active. A hidden mini still returns true because setup succeeded.
            bool vanilla = VanillaSmallRoot == null || VanillaSmallRoot.activeSelf;
            SetShown(vanilla);
            MovePins(vanilla && Plugin.MapPins.Value);
            if (!vanilla) return true;

            // Copia visual do mapa vanilla a cada frame (textura, material, uv, cor) e refaz o
            // encaixe do holder.
            _rtImage.texture = _vanillaImg.texture;
            // Copying uvRect as well as the texture keeps the same part of the map in view as the
            // vanilla minimap shows.
            _rtImage.material = _vanillaImg.material;
            _rtImage.uvRect = _vanillaImg.uvRect;
            _rtImage.color = _vanillaImg.color;
            FitHolder();
            // FitHolder may change the holder's size, so the moved pin root is resized to match
            // it.
            if (_pinsMoved) _pinRoot.sizeDelta = _holder.sizeDelta;

            // Seta segue o marcador vanilla; sem ele, a direção para onde o jogador olha.
            if (_vanillaMarker != null)
            {
                _arrow.localRotation = _vanillaMarker.localRotation;
            }
            else
            {
                var fwd = p.transform.forward;
                // Atan2(x, z) gives the heading in degrees clockwise from +z, and UI z rotation
                // turns counterclockwise, so the angle is negated. A forward of (1, 0, 0) gives 90
                // and a z rotation of -90.
                float f = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                _arrow.localRotation = Quaternion.Euler(0f, 0f, -f);
            }
            // Um quadro a cada dois frames.
            if (_cam != null && (Time.frameCount & 1) == 1) _cam.Render();

            bool showInfo = Plugin.MapInfo.Value;
            _info.SetVisible(showInfo);
            _infoTimer -= dt;
            // Reset to 0.5 seconds after each rebuild.
            if (showInfo && _infoTimer <= 0f) { _infoTimer = .5f; _info.Set(BuildInfo(p)); }
            return true;
        }

        static string BuildInfo(Player p)
        {
            string bio = "";
            // The key is "$biome_" plus the lowercased biome name; any exception leaves bio empty.
            try { bio = Localization.instance.Localize("$biome_" + p.GetCurrentBiome().ToString().ToLowerInvariant()); }
            catch { }
            string day = "";
            if (EnvMan.instance != null)
            {
                int d = CurrentDay();
                // The day fraction is turned into minutes of a 1440-minute day, and % 1440 wraps a
                // fraction of 1.0 back to 00:00. A fraction of 0.5 gives 720, which shows as
                // 12:00.
                int m = Mathf.FloorToInt(EnvMan.instance.GetDayFraction() * 24f * 60f) % 1440;
                day = Lang.F("hud.day", "Day {0}", d) + "  •  " + (m / 60).ToString("00") + ":" + (m % 60).ToString("00");
            }
            // Without a biome the separator is dropped and only the day part is shown.
            return string.IsNullOrEmpty(bio) ? day : bio + "  •  " + day;
        }

        // Dia corrente via reflexão em EnvMan.GetCurrentDay; sem o método, calcula pelo tempo do ZNet.
        static System.Reflection.MethodInfo _getCurrentDay;
        static bool _dayInit;
        static int CurrentDay()
        {
            EnvMan em = EnvMan.instance;
            if (em == null) return 0;
            if (!_dayInit)
            {
                _dayInit = true;
                // _dayInit makes the lookup happen once, even when the method is not found.
                _getCurrentDay = HarmonyLib.AccessTools.Method(typeof(EnvMan), "GetCurrentDay", System.Type.EmptyTypes);
            }
            try
            {
                if (_getCurrentDay != null) return (int)_getCurrentDay.Invoke(em, null);
            }
            catch { }
            if (ZNet.instance == null) return 0;
            // The day length is at least 1 second, so the division can't be by zero; 3600 s with
            // 1800 s days gives day 2.
            double len = System.Math.Max(1d, em.m_dayLengthSec);
            return (int)(ZNet.instance.GetTimeSeconds() / len);
        }

        void SetShown(bool v)
        {
            if (Root.gameObject.activeSelf != v) Root.gameObject.SetActive(v);
            if (_cam != null && _cam.enabled) _cam.enabled = false;
        }

        public void Dispose()
        {
            RestorePins();
            // Pins are restored first because they sit under the holder, which is destroyed with
            // _rtCanvas.
            if (_cam != null) Object.Destroy(_cam.gameObject);
            if (_rtCanvas != null) Object.Destroy(_rtCanvas);
            // Release frees the texture's GPU memory, and Destroy then removes the object itself.
            if (_rt != null) { _rt.Release(); Object.Destroy(_rt); }
        }
    }
}
