/*
 * Renders the local Player into a RenderTexture shown by a RawImage in the inventory window, using
 * a dedicated camera that culls only one unnamed layer. Create builds the UI and the texture. The
 * first LateUpdate with the inventory open calls Setup, which creates the camera and two point
 * lights and hooks the global camera events. After that, each LateUpdate rescans renderers every
 * 0.4 s, eases yaw and zoom toward their targets and places the camera. The pointer handlers only
 * change those targets or equip a dragged item. BeforeCull and AfterRender share _rends, _saved
 * and _swapped to move renderers onto the layer and back.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimHUD
{
    // Retrato vivo na janela: câmera dedicada filmando o próprio Player numa layer livre.
    // Arrastar gira, a roda aproxima, clicar com um item arrastado equipa na hora e o duplo
    // clique volta ao enquadramento padrão.
    //
    // Os renderers do Player só passam para a layer da câmera entre o culling e o fim da
    // renderização dela; logo depois voltam para a layer de origem.
    internal class CharacterStage : MonoBehaviour, IDragHandler, IScrollHandler, IPointerClickHandler
    {
        /// <summary>
        /// Stays -1 until Setup finds a free layer, and Setup disables the component if none is
        /// found.
        /// </summary>
        private int _layer = -1;
        private readonly List<Renderer> _rends = new List<Renderer>();
        /// <summary>
        /// Parallel to _rends: holds each renderer's original layer at the same index, or -1 for a
        /// renderer that was already destroyed.
        /// </summary>
        private readonly List<int> _saved = new List<int>();
        /// <summary>
        /// _yaw is the target angle set by input, and _yawShown is the eased value that LateUpdate
        /// actually uses.
        /// </summary>
        private float _yaw = DefaultYaw, _yawShown = DefaultYaw;
        /// <summary>
        /// One scratch list shared by every instance and refilled on each Rescan.
        /// </summary>
        private static readonly List<Renderer> Found = new List<Renderer>();

        public static CharacterStage Create(RectTransform stage, float w, float h)
        {
            var border = UI.Rect("Personagem3D_Borda", stage, 0, 0, w, h);
            // The soft mask feathers the portrait's edges by 46 pixels.
            border.gameObject.AddComponent<RectMask2D>().softness = new Vector2Int(46, 46);

            var rect = UI.Rect("Personagem3D", border, 0, 0, w, h);
            var stagePart = rect.gameObject.AddComponent<CharacterStage>();
            stagePart._view = rect.gameObject.AddComponent<RawImage>();
            // Stays fully transparent until LateUpdate has positioned the camera, so an unrendered
            // texture is never shown.
            stagePart._view.color = new Color(1, 1, 1, 0);
            stagePart._view.raycastTarget = true;

            // Largura fixa; a altura segue a proporção do retrato, dentro de limites.
            const int texW = 768;
            // For a 300x400 portrait, 768*400/300 gives 1024. A zero width is treated as 1, so the
            // value runs high and clamps to 1536.
            int texH = Mathf.Clamp(Mathf.RoundToInt(texW * h / Mathf.Max(1f, w)), 128, 1536);
            stagePart._rt = new RenderTexture(texW, texH, 24, RenderTextureFormat.ARGB32) { name = "ValheimHUD_PersonagemInventario" };
            stagePart._rt.Create();
            stagePart._view.texture = stagePart._rt;
            return stagePart;
        }

        // Primeira layer sem nome entre 30 e 20 que não seja a do mapa.
        private static int FreeLayer()
        {
            // The map's layer is excluded so the two cameras never share a culling layer.
            int mapLayer = Plugin.MapLayer.Value;
            for (int l = 30; l >= 20; l--)
                if (l != mapLayer && string.IsNullOrEmpty(LayerMask.LayerToName(l))) return l;
            return -1;
        }

        private const float Fov = 26f;
        private const float DefaultYaw = 18f;
        private static readonly Color Backdrop = new Color(0.10f, 0.075f, 0.05f, 1f);

        private Camera _cam;
        private Light _key, _rim;
        private RenderTexture _rt;
        private RawImage _view;
        private Player _player;
        private float _rescan;
        private bool _swapped;
        private float _zoom, _zoomShown;
        private float _height = 1.85f;

        private void Setup()
        {
            // Runs once: after the camera exists, later calls return immediately.
            if (_cam != null) return;
            _layer = FreeLayer();
            if (_layer < 0)
            {
                Plugin.Log.LogWarning("[Personagem] nenhuma layer livre pra filmar o personagem.");
                enabled = false;
                return;
            }
            var go = new GameObject("ValheimHUD_PersonagemCam");
            _cam = go.AddComponent<Camera>();
            _cam.fieldOfView = Fov;
            _cam.nearClipPlane = 0.2f;
            // The far plane of 12 covers the largest framing distance, about 6.3 with the height
            // clamped to 2.6.
            _cam.farClipPlane = 12f;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Backdrop;
            // The camera sees only the borrowed layer, so only the renderers moved there by
            // BeforeCull appear.
            _cam.cullingMask = 1 << _layer;
            _cam.targetTexture = _rt;
            _cam.renderingPath = RenderingPath.UsePlayerSettings;
            // The low depth makes this camera render before cameras with a higher depth.
            _cam.depth = -98f;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            _cam.useOcclusionCulling = false;
            // LateUpdate turns the camera on only while the inventory is visible.
            _cam.enabled = false;

            _key = MakeLight(go.transform, "Chave", new Vector3(0.9f, 1.1f, 0.3f), 1.35f, new Color(1f, 0.93f, 0.82f));
            _rim = MakeLight(go.transform, "Contorno", new Vector3(-1.2f, 0.6f, 4.6f), 1.6f, new Color(1f, 0.62f, 0.32f));

            // These are static events that fire for every camera, which is why both handlers
            // filter on _cam and OnDestroy must unsubscribe.
            Camera.onPreCull += BeforeCull;
            Camera.onPostRender += AfterRender;
        }

        private Light MakeLight(Transform parent, string name, Vector3 local, float intensity, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 9f;
            l.intensity = intensity;
            l.color = color;
            l.shadows = LightShadows.None;
            // The lights affect only the borrowed layer and are switched on just for this camera's
            // render, so the world is never lit by them.
            l.cullingMask = 1 << _layer;
            l.enabled = false;
            return l;
        }

        // Junta os renderers visíveis do Player (sem partículas, rastros e linhas) e mede a
        // altura pelo topo dos SkinnedMeshRenderer.
        private void Rescan()
        {
            _rends.Clear();
            if (_player == null) return;
            // Starts at one metre above the feet, so a player with no skinned mesh still gets a
            // height, clamped up to 1.2.
            float top = _player.transform.position.y + 1f;
            _player.GetComponentsInChildren(Found);
            foreach (var r in Found)
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                _rends.Add(r);
                if (r is SkinnedMeshRenderer) top = Mathf.Max(top, r.bounds.max.y);
            }
            // For example, a mesh top 1.9 above the feet gives _height 1.9, while anything past
            // 2.6 is capped there.
            _height = Mathf.Clamp(top - _player.transform.position.y, 1.2f, 2.6f);
        }

        private void BeforeCull(Camera c)
        {
            // The _swapped check stops a second pre-cull from overwriting the saved layers with
            // the borrowed one.
            if (c != _cam || _swapped) return;
            _saved.Clear();
            for (int i = 0; i < _rends.Count; i++)
            {
                var r = _rends[i];
                // Adds -1 so indices stay aligned with _rends, and AfterRender skips that entry.
                if (r == null) { _saved.Add(-1); continue; }
                _saved.Add(r.gameObject.layer);
                r.gameObject.layer = _layer;
            }
            _swapped = true;
            _key.enabled = _rim.enabled = true;
        }

        private void AfterRender(Camera c)
        {
            if (c != _cam || !_swapped) return;
            // Both counts are checked in case Rescan changed _rends between the swap and the
            // restore.
            for (int i = 0; i < _rends.Count && i < _saved.Count; i++)
                if (_rends[i] != null && _saved[i] >= 0)
                    _rends[i].gameObject.layer = _saved[i];
            _swapped = false;
            _key.enabled = _rim.enabled = false;
        }

        private void LateUpdate()
        {
            Player p = Player.m_localPlayer;
            // The camera is switched off whenever the portrait can't be seen, so it costs nothing
            // while the inventory is closed.
            if (p == null || !InventoryGui.IsVisible() || !gameObject.activeInHierarchy)
            {
                if (_cam != null && _cam.enabled) _cam.enabled = false;
                return;
            }
            Setup();
            if (_cam == null) return;
            // A new player object forces an immediate rescan on this frame.
            if (p != _player) { _player = p; _rescan = 0f; }
            _rescan -= Time.unscaledDeltaTime;
            if (_rescan <= 0f)
            {
                // Uses unscaled time, so the rescan still runs while the game is paused.
                _rescan = 0.4f; // equipamento troca no inventário
                Rescan();
            }

            float dt = Time.unscaledDeltaTime;
            // Frame-rate independent easing: at 60 fps each frame covers 1-exp(-14/60), about 21%
            // of the remaining angle.
            _yawShown = Mathf.LerpAngle(_yawShown, _yaw, 1f - Mathf.Exp(-dt * 14f));
            _zoomShown = Mathf.Lerp(_zoomShown, _zoom, 1f - Mathf.Exp(-dt * 10f));

            Vector3 sideFwd = p.transform.forward; sideFwd.y = 0f;
            if (sideFwd.sqrMagnitude < 1e-3f) sideFwd = Vector3.forward; sideFwd.Normalize();
            Vector3 dir = Quaternion.Euler(0f, _yawShown, 0f) * sideFwd;
            // Metade do campo de visão vertical, em radianos.
            const float HalfV = 0.2268928f;
            // HalfV is half of Fov (13° in radians). The distance fits 0.56 of the height into
            // half the view: at height 1.85 that is 1.036/tan(13°), about 4.49.
            float hSolve = _height * 0.56f / Mathf.Tan(HalfV);
            // Full zoom brings the camera in to 38% of that distance, about 1.71 for the same
            // height.
            float dist = Mathf.Lerp(hSolve, hSolve * 0.38f, _zoomShown);
            // Zooming also raises the focus from mid-body (0.5 of the height) toward the face
            // (0.86).
            Vector3 focus = p.transform.position + Vector3.up * Mathf.Lerp(_height * 0.5f, _height * 0.86f, _zoomShown);
            // The camera is lifted by 6% of the distance so it looks slightly down at the focus.
            _cam.transform.position = focus + dir * dist + Vector3.up * (dist * 0.06f);
            _cam.transform.LookAt(focus);
            if (!_cam.enabled) _cam.enabled = true;
            if (_view.color.a < 1f) _view.color = Color.white;
        }

        public void OnDrag(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left && e.button != PointerEventData.InputButton.Right) return;
            // Each pixel of horizontal drag turns the view by 0.45°, so 100 px turns it by 45°.
            _yaw -= e.delta.x * 0.45f;
        }

        /// <summary>
        /// With scrollDelta.y at 1 per notch, about nine notches go from the default framing to
        /// full zoom.
        /// </summary>
        public void OnScroll(PointerEventData e) { _zoom = Mathf.Clamp01(_zoom + e.scrollDelta.y * 0.12f); }

        /// <summary>
        /// Reads InventoryGui's private drag item and drag inventory directly, so a click here can
        /// tell whether an item is being carried.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> _dragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> _dragInv = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");

        public void OnPointerClick(PointerEventData e)
        {
            // Ignores the click that ends a rotate drag.
            if (e.dragging) return;
            // Clique com um item do próprio inventário arrastado: equipa e solta o item.
            var gui = InventoryGui.instance;
            var p = Player.m_localPlayer;
            if (gui != null && p != null && e.button == PointerEventData.InputButton.Left)
            {
                var item = _dragItem(gui);
                var from = _dragInv(gui);
                if (item != null && from != null)
                {
                    if (item.IsEquipable() && from == p.GetInventory())
                    {
                        p.UseItem(from, item, true);
                        // Calls SetupDragItem with null values, so the item is no longer carried
                        // after equipping.
                        Traverse.Create(gui).Method("SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) }).GetValue(null, null, 1);
                    }
                    // A click while carrying an item never resets the view, even when the item was
                    // not equipped.
                    return;
                }
            }
            // A double click restores the default yaw and removes all zoom.
            if (e.clickCount >= 2) { _yaw = DefaultYaw; _zoom = 0f; }
        }

        private void OnDestroy()
        {
            Camera.onPreCull -= BeforeCull;
            Camera.onPostRender -= AfterRender;
            // If the object is destroyed between cull and render, the player's layers are restored
            // first.
            if (_swapped) AfterRender(_cam);
            if (_cam != null) Destroy(_cam.gameObject);
            if (_rt != null) { _rt.Release(); Destroy(_rt); }
        }
    }
}
