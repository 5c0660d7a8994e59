/*
 * Pictures the player's head in a round masked portrait, with a name plate showing the level, a
 * red damage flash and an adrenaline ring. Tick drives this each frame: it updates the name,
 * creates a private camera, render texture and two lights the first time they are needed, finds
 * the head bone, and aims the camera at the face. The camera then either renders every other frame
 * or takes pairs of stills when the equipment changes. Global camera callbacks switch the lights
 * on only while that camera renders, and Dispose unsubscribes them. SetFaceless stops all camera
 * work.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD;

/// <summary>
/// Retrato do personagem: uma câmara própria fotografa a cabeça do jogador, com duas luzes só para ela, e a
/// imagem é mostrada numa máscara redonda com moldura, placa do nome e aro de adrenalina. Regras:
///  · Ao vivo (`Plugin.PortraitStill` desligado): o rosto é renderizado a cada 2.º frame.
///  · Parado (`PortraitStill` ligado): tiram-se duas fotos quando o equipamento muda (ou a cada 30 s),
///    a primeira 0,4 s depois da mudança, só quando a pose serve.
/// </summary>
internal class Portrait
{
    public RectTransform Root;
    private RawImage _view;
    private ShadowText _name;
    private RenderTexture _rt;
    private Camera _cam;
    private Light _light;
    private Light _fill;
    private Player _player;
    private Transform _head;
    /// <summary>
    /// The head bone that _faceLocal and _upLocal were calibrated on; when it differs from _head,
    /// the calibration does not apply.
    /// </summary>
    private Transform _calibHead;
    /// <summary>
    /// Face and up directions in head-local space, so after calibration the camera follows the
    /// head's animated tilt.
    /// </summary>
    private Vector3 _faceLocal;
    private Vector3 _upLocal;
    /// <summary>
    /// Seconds until the head bone and render layers are searched again.
    /// </summary>
    private float _rescan;
    private Image _flash;
    private float _flashAlpha;
    /// <summary>
    /// Equipment hash of the last still cycle. It is set to zero in live mode and when the texture
    /// is recreated.
    /// </summary>
    private int _lookHash;
    /// <summary>
    /// Stills left to take in the current cycle.
    /// </summary>
    private int _shots;
    private bool _plate;
    private bool _hasPhoto;
    /// <summary>
    /// Seconds spent waiting for a usable pose. Once it exceeds 8 with no photo taken yet, plain
    /// standing is accepted.
    /// </summary>
    private float _waiting;
    private float _shotTimer;
    /// <summary>
    /// Seconds until a still cycle is forced even without an equipment change.
    /// </summary>
    private float _refresh;
    private string _lastName;
    private int _nameLang;
    private GameObject _adrenRoot;
    private ArcGraphic _adrenFill;
    private NumberBadge _adrenText;
    /// <summary>
    /// -2 can never equal the -1 "no level" value, so the first UpdateName always writes the name.
    /// </summary>
    private int _lastLevel = -2;
    /// <summary>
    /// A negative value means the ring was hidden, so the next visible update jumps straight to the
    /// value instead of animating toward it.
    /// </summary>
    private float _adrenShown = -1f;
    private int _adrenLast = -1;
    private int _adrenLastMax = -1;

    public bool Face = true;

    /// <summary>Sem rosto: mostra um disco de pedra no lugar da câmara.</summary>
    public void SetFaceless()
    {
        Face = false;
        // With Face false, Tick returns before any camera setup or rendering.
        _view.texture = UI.StoneDisc;
        _view.color = Color.white;
    }

    public static Portrait Create(Transform parent, bool plate = true)
    {
        var a = new Portrait();
        a._plate = plate;
        // With a plate, the root is 190 wide and the circle is offset by 10 inside it. Without a
        // plate, the root is 170 wide and the circle sits at 0.
        float x0 = plate ? 10f : 0f;
        a.Root = UI.Rect("Retrato", parent, 0, 0, plate ? 190 : 170, 220);

        // Máscara redonda: recorta a imagem da câmara.
        var maskImg = UI.Img("Mascara", a.Root, "portrait_mask", x0, 0, 170, 170);
        // With showMaskGraphic off, the Mask clips its children to the mask sprite without drawing
        // the sprite itself.
        maskImg.gameObject.AddComponent<Mask>().showMaskGraphic = false;

        // A câmara fotografa para um RenderTexture, que aqui se pinta.
        var viewRt = UI.Rect("Rosto", maskImg.transform, 0, 0, 170, 170);
        a._view = viewRt.gameObject.AddComponent<RawImage>();
        a._view.raycastTarget = false;
        a._view.color = new Color(0.07f, 0.08f, 0.11f, 1f);

        // Flash vermelho de dano, dentro da máscara.
        a._flash = UI.Img("FlashDano", maskImg.transform, "portrait_mask", 0, 0, 170, 170);
        a._flash.color = new Color(0.9f, 0.05f, 0.02f, 0f);

        // Moldura em cima.
        UI.Img("Moldura", a.Root, "portrait_frame", x0, 0, 170, 170);

        // Aro da adrenalina à volta do retrato, com o número.
        var adren = UI.Rect("Adrenalina", a.Root, x0 - 15f, -15f, 200, 200);
        // The 200-wide ring at -15 extends 15 units past each side of the 170 circle.
        a._adrenRoot = adren.gameObject;
        UI.Img("Trilho", adren, "adren_track", 0, 0, 200, 200);
        a._adrenFill = ArcGraphic.Create(adren, "Cheio", "adren_fill", 0, 0, 200, 200, 82f, 97f);
        a._adrenText = NumberBadge.Create(adren, "Numero", 0, -32, 200, 28, 22, TextAlignmentOptions.Center, UI.AdrenText, true);
        // The ring stays hidden until SetAdrenaline sees it enabled with a positive max.
        a._adrenRoot.SetActive(false);

        if (plate)
        {
            UI.Img("Placa", a.Root, "nameplate", 0, 172, 190, 44);
            a._name = UI.Text(a.Root, "Nome", x0 + 4, 172, 162, 44, 22, TextAlignmentOptions.Center, UI.GoldText);
            foreach (var block in new[] { a._name.Main, a._name.Shadow })
            {
                // Both the main and the shadow text auto-size between 13 and 22, so the two stay
                // matched while a long name shrinks.
                block.enableAutoSizing = true;
                block.fontSizeMin = 13;
                block.fontSizeMax = 22;
            }
        }
        else
            a._name = UI.Text(a.Root, "Nome", -80, 250 - 12, 330, 34, 26, TextAlignmentOptions.Center, UI.GoldText);
        return a;
    }

    // Flash de dano no retrato.
    public void Flash() { _flashAlpha = 0.55f; }

    /// <summary>Aro de adrenalina: só existe quando conta; pisca quando está cheio.</summary>
    public void SetAdrenaline(float cur, float max, float dt, bool enabled, bool numbers = true)
    {
        bool counts = enabled && max > 0;
        if (_adrenRoot.activeSelf != counts) _adrenRoot.SetActive(counts);
        // Resetting _adrenShown makes the ring snap to its value the next time it appears.
        if (!counts) { _adrenShown = -1f; return; }

        float f = Mathf.Clamp01(cur / max);
        // The shown fraction moves 1.5 of the ring per second, so going from empty to full takes
        // about 0.67 s.
        _adrenShown = _adrenShown < 0 ? f : Mathf.MoveTowards(_adrenShown, f, dt * 1.5f);
        _adrenFill.SetRange(0f, 360f * _adrenShown);
        // At full (0.999 or more), the alpha pulses between 0.75 and 1.
        float alpha = f >= 0.999f ? 0.75f + 0.25f * Mathf.Abs(Mathf.Sin(Time.time * 4f)) : 1f;
        _adrenFill.color = new Color(1f, 1f, 1f, alpha);
        _adrenText.SetVisible(numbers);
        // Current is floored and max is ceiled, so 49.9 of 50 reads "49 / 50" until it is truly
        // full.
        int c = Mathf.FloorToInt(cur), m = Mathf.CeilToInt(max);
        if (numbers && (c != _adrenLast || m != _adrenLastMax))
        {
            _adrenLast = c;
            _adrenLastMax = m;
            _adrenText.Set(c + " / " + m);
        }
    }

    private void Setup()
    {
        // Everything is built on the first call, and later calls return at once.
        if (_cam != null) return;
        _rt = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32)
        {
            name = "ValheimHUD_Portrait",
            useMipMap = true,
            autoGenerateMips = true,
            filterMode = FilterMode.Trilinear
        };
        _rt.Create();
        var go = new GameObject("ValheimHUD_PortraitCam");
        _cam = go.AddComponent<Camera>();
        _cam.fieldOfView = 24f;
        _cam.nearClipPlane = 0.05f;
        _cam.farClipPlane = 2.5f;
        _cam.clearFlags = CameraClearFlags.SolidColor;
        _cam.backgroundColor = new Color(0.07f, 0.08f, 0.11f, 1f);
        _cam.targetTexture = _rt;
        _cam.depth = -99f;
        _cam.allowHDR = false;
        _cam.allowMSAA = false;
        _cam.useOcclusionCulling = false;
        // The camera is disabled so Unity never renders it on its own; Tick calls Render on it
        // explicitly.
        _cam.enabled = false;
        _light = PortraitLight(go.transform, "Luz", new Vector3(0.35f, 0.3f, 0.1f), 1.1f, new Color(1f, 0.9f, 0.78f));
        _fill = PortraitLight(go.transform, "Preenchimento", new Vector3(-0.4f, 0.05f, 0.1f), 0.45f, new Color(0.75f, 0.82f, 1f));
        _view.texture = _rt;
        _view.color = Color.white;
        // These global callbacks fire for every camera, which is why each handler checks for the
        // portrait camera.
        Camera.onPreCull += OnPreCull;
        Camera.onPostRender += OnPostRender;
    }

    private static Light PortraitLight(Transform parent, string name, Vector3 local, float intensity, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 3f;
        light.intensity = intensity;
        light.color = color;
        light.shadows = LightShadows.None;
        // The lights start off and are lit only between the portrait camera's OnPreCull and
        // OnPostRender.
        light.enabled = false;
        return light;
    }

    // As luzes do retrato só se acendem enquanto a câmara dele renderiza.
    private void OnPreCull(Camera c)
    {
        if (c != _cam) return;
        if (_light != null) _light.enabled = true;
        if (_fill != null) _fill.enabled = true;
    }

    private void OnPostRender(Camera c)
    {
        if (c != _cam) return;
        if (_light != null) _light.enabled = false;
        if (_fill != null) _fill.enabled = false;
    }

    private static Transform FindHead(Player p)
    {
        var animator = p.GetComponentInChildren<Animator>();
        // The humanoid Head bone is preferred. The fallback is the first transform named "Head",
        // inactive ones included, and null is returned if neither is found.
        if (animator != null && animator.isHuman)
        {
            var bone = animator.GetBoneTransform(HumanBodyBones.Head);
            if (bone != null) return bone;
        }
        foreach (var t in p.GetComponentsInChildren<Transform>(true))
            if (t.name == "Head") return t;
        return null;
    }

    private static int RenderMask(Player p)
    {
        int mask = 0;
        foreach (var r in p.GetComponentsInChildren<Renderer>())
        {
            // Particle, trail and line renderers are skipped, so their layers do not widen the
            // mask.
            if (!(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer))
                mask |= 1 << r.gameObject.layer;
        }
        if (mask == 0)
        {
            int layer = LayerMask.NameToLayer("character");
            // With no qualifying renderers, the mask uses the "character" layer, or every layer
            // (-1) if no layer has that name.
            mask = layer >= 0 ? 1 << layer : -1;
        }
        return mask;
    }

    public void Tick(Player p, bool enabled, float dt)
    {
        if (_flashAlpha > 0f)
        {
            // The flash fades at 1.4 alpha per second, so a 0.55 flash clears in about 0.39 s.
            _flashAlpha = Mathf.Max(0f, _flashAlpha - dt * 1.4f);
            _flash.color = new Color(0.9f, 0.05f, 0.02f, _flashAlpha);
        }
        if (!enabled || p == null)
        {
            // The flash fade above still runs while the portrait is off or there is no player.
            if (_cam != null && _cam.enabled) _cam.enabled = false;
            return;
        }
        // The name is updated even in faceless mode.
        UpdateName(p);
        if (!Face) return;
        Setup();
        if (p != _player)
        {
            _player = p;
            // A new player drops the cached head and forces an immediate rescan.
            _head = null;
            _rescan = 0f;
        }
        _rescan -= dt;
        if (_head == null || _rescan <= 0f)
        {
            // A rescan every 3 s picks up a replaced head bone or changed layers, and a failed
            // search keeps the previous head. The lights get the same mask, so they affect only
            // the player's layers.
            _rescan = 3f;
            var head = FindHead(p);
            if (head != null) _head = head;
            _cam.cullingMask = RenderMask(p);
            _light.cullingMask = _fill.cullingMask = _cam.cullingMask;
        }
        if (_head == null)
        {
            _cam.enabled = false;
            return;
        }

        var forward = p.transform.forward;
        forward.y = 0f;
        // If the player's forward is nearly vertical, world forward is used instead of normalizing
        // a near-zero vector.
        if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
        forward.Normalize();
        // Calibra a frente e o cima do rosto no osso da cabeça quando o jogador está parado de pé a olhar em frente.
        if (_calibHead != _head && GoodPose(p))
        {
            _calibHead = _head;
            // Storing the directions in head-local space lets later frames turn them with the
            // head.
            _faceLocal = _head.InverseTransformDirection(forward).normalized;
            _upLocal = _head.InverseTransformDirection(Vector3.up).normalized;
        }
        var face = forward;
        var up = Vector3.up;
        // Until this head is calibrated, the camera uses the flattened body forward and world up.
        if (_calibHead == _head)
        {
            face = _head.TransformDirection(_faceLocal);
            up = _head.TransformDirection(_upLocal);
        }
        var target = _head.position + up * 0.07f;
        // The camera aims at a point 0.07 above the head pivot and sits 0.8 in front of it and
        // 0.03 higher, well within the 2.5 far clip.
        _cam.transform.position = target + face * 0.8f + up * 0.03f;
        _cam.transform.rotation = Quaternion.LookRotation(target - _cam.transform.position, up);
        // Any enabled state is undone every tick, so rendering happens only through the explicit
        // Render calls.
        if (_cam.enabled) _cam.enabled = false;

        if (!Plugin.PortraitStill.Value)
        {
            _lookHash = 0;
            // Live mode renders only on even frame counts.
            if ((Time.frameCount & 1) == 0) _cam.Render();
            return;
        }
        // If the render texture is no longer created, it is recreated and the still cycle restarts
        // with no photo.
        if (!_rt.IsCreated())
        {
            _rt.Create();
            _lookHash = 0;
            _hasPhoto = false;
        }
        int hash = LookHash(p);
        _refresh -= dt;
        if (hash != _lookHash || _refresh <= 0f)
        {
            _lookHash = hash;
            _refresh = 30f;
            // Each cycle takes two stills, the first one 0.4 s after the trigger.
            _shots = 2;
            _shotTimer = 0.4f;
        }
        if (_shots <= 0) return;
        _shotTimer -= dt;
        if (_shotTimer > 0f) return;
        // Once this head is calibrated, any living state is enough. Otherwise a good pose is
        // required, or simple standing once more than 8 s have passed with no photo yet.
        bool ready = _calibHead == _head
            ? !p.IsDead()
            : GoodPose(p) || (!_hasPhoto && _waiting > 8f && Standing(p));
        if (!ready)
        {
            // Retries come every 0.25 s, adding 0.25 each time, so the standing fallback starts on
            // the 33rd retry.
            _waiting += 0.25f;
            _shotTimer = 0.25f;
            return;
        }
        _cam.Render();
        _hasPhoto = true;
        _waiting = 0f;
        _shots--;
        // The second still is taken 1.2 s after the first.
        _shotTimer = 1.2f;
    }

    private void UpdateName(Player p)
    {
        string name = p.GetPlayerName();
        // The level is looked up only when there is a plate; otherwise it is -1 and the plain name
        // is shown.
        int level = _plate && Levels.TryGet(p, out int lv, out float _) ? lv : -1;
        // The text is rewritten only when the name, the level or the language revision changes.
        if (name == _lastName && level == _lastLevel && _nameLang == Lang.Revision) return;
        _nameLang = Lang.Revision;
        _lastName = name;
        _lastLevel = level;
        _name.Set(level >= 0 ? name + "  " + Lang.F("hud.level", "Lv {0}", level) : name);
    }

    private static bool Standing(Player p)
    {
        return !p.IsDead() && !p.InBed() && !p.IsSleeping() && !p.IsAttached() && !p.IsSitting()
            && !p.InEmote() && !p.InIntro() && !p.InCutscene() && !p.IsTeleporting();
    }

    private bool GoodPose(Player p)
    {
        if (!Standing(p) || !p.IsOnGround()) return false;
        var velocity = p.GetVelocity();
        velocity.y = 0f;
        // Horizontal speed above 0.5 units per second (0.25 squared) rejects the pose.
        if (velocity.sqrMagnitude > 0.25f) return false;
        var look = p.GetLookDir();
        // A look direction with more than 0.3 of its length up or down rejects the pose.
        if (Mathf.Abs(look.y) > 0.3f) return false;
        look.y = 0f;
        var forward = p.transform.forward;
        forward.y = 0f;
        // Looking more than 15° away from the body forward rejects the pose. The angle check is
        // skipped when either flattened vector is near zero.
        if (look.sqrMagnitude > 0.01f && forward.sqrMagnitude > 0.01f && Vector3.Angle(look, forward) > 15f) return false;
        // The head must be more than 1.2 above the player's root.
        return _head != null && _head.position.y - p.transform.position.y > 1.2f;
    }

    // Muda quando o equipamento vestido muda.
    private static int LookHash(Player p)
    {
        // Only equipped items contribute, each through its shared name and variant.
        int hash = 17;
        foreach (var item in p.GetInventory().GetAllItems())
        {
            if (item.m_equipped)
                hash = hash * 31 + item.m_shared.m_name.GetHashCode() * 7 + item.m_variant;
        }
        return hash;
    }

    public void Dispose()
    {
        Camera.onPreCull -= OnPreCull;
        Camera.onPostRender -= OnPostRender;
        // Destroying the camera object also destroys the two child lights.
        if (_cam != null) Object.Destroy(_cam.gameObject);
        if (_rt != null)
        {
            // The GPU memory is released before the texture object is destroyed.
            _rt.Release();
            Object.Destroy(_rt);
        }
    }
}
