using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ValheimHUD
{
    // ---------------------------------------------------------------------
    // ExtraSlots — 2 linhas EXTRAS no inventário do jogador (desligado
    // automaticamente se outro mod de inventário estiver presente):
    //   - equipamento: capacete, peitoral, calças, capa, utilidade, trinket
    //     + 2 utilidades extras
    //   - atalhos: 3 flechas + 3 comidas
    // O servidor pode desabilitar (ServerRules.SlotsAllowed).
    //
    // O inventário real cresce de (NormalRows) → (NormalRows + 2) linhas; as
    // fileiras extras são reposicionadas para um painel próprio (ver LayoutGrid).
    // ---------------------------------------------------------------------
    internal static class ExtraSlots
    {
        /// <summary>Linhas normais do inventário (sem as extras).</summary>
        public static int NormalRows = 4;
        public const int ExtraRows  = 2;
        /// <summary>
        /// Both rows follow NormalRows. With 4 normal rows, equipment is row 4 and hotkeys are row
        /// 5, so changing NormalRows moves them.
        /// </summary>
        public static int EquipRow => NormalRows;
        public static int QuickRow => NormalRows + 1;
        public const int ExtraUtilX = 6;
        public const int UtilitySlots = 2;
        public static bool Active;

        /// <summary>
        /// This order is the column order of the equipment row (0 helmet … 5 trinket). It must
        /// match EquipFields and the first six SilNames, and index 4 must stay Utility because
        /// TryExtraUtility reads EquipFieldInfos[4].
        /// </summary>
        static readonly ItemDrop.ItemData.ItemType[] EquipTypes = {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,   ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Trinket,
        };
        static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> InvList
            = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
        static readonly FieldInfo    InvHeight  = AccessTools.Field(typeof(Inventory), "m_height");
        static readonly MethodInfo   InvChanged = AccessTools.Method(typeof(Inventory), "Changed",
                                                    new[] { typeof(bool), typeof(bool) });
        static readonly MethodInfo   TakeInputM = AccessTools.Method(typeof(Player), "TakeInput");
        static readonly string[]     EquipFields = { "m_helmetItem", "m_chestItem", "m_legItem",
                                                     "m_shoulderItem", "m_utilityItem", "m_trinketItem" };
        /// <summary>
        /// Entries stay null when a field is not found, so every reader uses ?. or a null check.
        /// </summary>
        static readonly FieldInfo[]  EquipFieldInfos = new FieldInfo[EquipFields.Length];

        static ExtraSlots()
        {
            for (int i = 0; i < EquipFields.Length; i++)
                EquipFieldInfos[i] = AccessTools.Field(typeof(Humanoid), EquipFields[i]);
        }

        /// <summary>Itens desequipados que ficaram no slot de equipamento por falta de espaço
        /// nas linhas normais: a validação não os reequipa.</summary>
        static readonly HashSet<ItemDrop.ItemData> StuckUnequipped = new HashSet<ItemDrop.ItemData>();

        /// <summary>Enquanto setado, OnEquipped/OnUnequipped/TryExtraUtility não fazem nada.</summary>
        internal static bool Suppress;

        /// <summary>Setado durante um equip interno: OnUnequipped o ignora.</summary>
        internal static bool InEquip;

        static float _timer;
        static Player _migratedFor;

        // Efeitos das utilidades extras — DESACOPLADOS do equipamento de verdade:
        // damos o m_equipStatusEffect direto no SEMan e só removemos o efeito que
        // nós demos e que o equipamento do jogo não segura.
        static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>> WornEffects
            = AccessTools.FieldRefAccess<Humanoid, HashSet<StatusEffect>>("m_equipmentStatusEffects");
        static readonly Dictionary<int, KeyValuePair<StatusEffect, int>> WantEffects
            = new Dictionary<int, KeyValuePair<StatusEffect, int>>();   // efeitos que o inventário quer
        static readonly HashSet<int> OurEffects = new HashSet<int>();   // efeitos que DEMOS no SEMan
        static readonly List<int> Drop = new List<int>();
        static Player _effectsFor;                     // trocou de personagem: limpa o estado antigo

        static bool Worn(Player p, int hash)           // aba do jogo carrega o efeito?
        {
            var set = WornEffects(p);
            if (set != null)
                foreach (var se in set)
                    if (se != null && se.NameHash() == hash) return true;
            return false;
        }

        public static void UpdateExtraUtilities(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            // On a character change, only the hash set is reset. The effects already given stay in
            // the old player's SEMan.
            if (_effectsFor != p) { OurEffects.Clear(); _effectsFor = p; }
            // When inactive, keep going while we still hold effects. WantEffects stays empty
            // below, so every one of ours is dropped.
            if (!Active && OurEffects.Count == 0) return;
            var man = p.GetSEMan();
            if (man == null) return;

            WantEffects.Clear();
            if (Active && !p.IsDead())
            {
                var inv = p.GetInventory();
                for (int x = ExtraUtilX; x < ExtraUtilX + UtilitySlots; x++)
                {
                    var it = inv.GetItemAt(x, EquipRow);
                    var se = IsUtility(it) && !Compat.LockedByProgression(it)
                        ? it.m_shared.m_equipStatusEffect : null;
                    // Keyed by effect name hash: two extra utilities with the same effect make one
                    // entry, and the one at column 7 sets the quality.
                    if (se != null) WantEffects[se.NameHash()] = new KeyValuePair<StatusEffect, int>(se, it.m_quality);
                }
            }
            // Hashes to drop are collected first because OurEffects cannot be changed while it is
            // enumerated.
            Drop.Clear();
            foreach (int h in OurEffects) if (!WantEffects.ContainsKey(h)) Drop.Add(h);
            foreach (int h in Drop)
            {
                OurEffects.Remove(h);
                // Skip the removal when the game's own equipment also carries this effect;
                // removing it would strip the bonus from the real utility slot. The hash still
                // leaves OurEffects, so it is never removed later either.
                if (!Worn(p, h)) man.RemoveStatusEffect(h, true);
            }
            foreach (var kv in WantEffects)
            {
                OurEffects.Add(kv.Key);
                // Only add when missing, so the effect is not re-added every tick. An effect
                // already present, from the game's kit or an earlier pass, is left as is, but its
                // hash is still claimed in OurEffects.
                if (!man.HaveStatusEffect(kv.Key))
                    man.AddStatusEffect(kv.Value.Key, false, kv.Value.Value, 0f);
            }
        }

        /// <summary>Inventário do jogador atual (null fora do jogo).</summary>
        public static Inventory PlayerInv => Player.m_localPlayer
            ? Player.m_localPlayer.GetInventory() : null;
        public static bool IsPlayerInv(Inventory inv) => Active && inv != null && ReferenceEquals(inv, PlayerInv);
        public static bool IsSpecial(Vector2i p)      => p.y >= NormalRows;
        public static int  EquipIndex(ItemDrop.ItemData item)
        {
            if (item == null) return -1;
            var t = item.m_shared.m_itemType;
            for (int i = 0; i < EquipTypes.Length; i++) if (EquipTypes[i] == t) return i;
            return -1;
        }
        public static bool IsAmmo(ItemDrop.ItemData item)    => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
        public static bool IsUtility(ItemDrop.ItemData item) => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
        public static bool IsFood(ItemDrop.ItemData item)    => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        /// <summary>Regra de posição: linha de equip → só o slot do tipo (6..7: utilidades);
        /// linha de atalhos → flecha/comida conforme a coluna.</summary>
        public static bool Allowed(ItemDrop.ItemData item, Vector2i p)
        {
            if (p.y < NormalRows) return true;                        // normais: qualquer item
            // An empty item fits anywhere, so clearing a cell is always allowed.
            if (item == null) return true;
            if (p.y == EquipRow)
            {
                // Column 0..5 accepts only the type whose EquipIndex equals the column.
                if (p.x < ExtraUtilX) return EquipIndex(item) == p.x;     // 0..5: esse tipo
                return p.x < ExtraUtilX + UtilitySlots && IsUtility(item);   // 6..7 utilidades
            }
            if (p.y == QuickRow)                                      // 0..2 flecha, 3..5 comida
            {
                // Columns 6 and 7 of the hotkey row fall through to false, as does any row past
                // the hotkey row.
                if (p.x < 3) return IsAmmo(item);
                if (p.x < 6) return IsFood(item);
            }
            return false;
        }

        public static void SetHeight(Inventory inv, int h) => InvHeight?.SetValue(inv, h);
        /// <summary>
        /// Exceptions from the game's Changed are swallowed, so a failing refresh never aborts a
        /// move.
        /// </summary>
        public static void Changed(Inventory inv) { try { InvChanged?.Invoke(inv, new object[] { false, false }); } catch { } }
        /// <summary>Player.TakeInput via reflexão (true se indisponível ou se falhar).</summary>
        public static bool TakeInput(Player p)
        {
            // If Player.TakeInput cannot be resolved or throws, input is assumed allowed so the
            // hotkeys keep working.
            try { return TakeInputM == null || (bool)TakeInputM.Invoke(p, null); }
            catch { return true; }
        }

        // ----------------------------------------------------- posições
        /// <summary>Primeira célula normal livre (linhas 0..NormalRows-1), topo→baixo ou baixo→topo; (-1,-1) se cheio.</summary>
        public static Vector2i FindNormalEmpty(Inventory inv, bool topFirst)
        {
            int w = inv.GetWidth();
            if (topFirst)
            {
                for (int y = 0; y < NormalRows; y++)
                    for (int x = 0; x < w; x++)
                        if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
            else
            {
                for (int y = NormalRows - 1; y >= 0; y--)
                    for (int x = 0; x < w; x++)
                        if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
            return new Vector2i(-1, -1);
        }
        public static int NormalEmptyCount(Inventory inv)
        {
            int used = 0;
            foreach (var it in InvList(inv))
                if (it.m_gridPos.y < NormalRows && it.m_gridPos.y >= 0 && it.m_gridPos.x >= 0 && it.m_gridPos.x < inv.GetWidth()) used++;
            // Max keeps the result at zero or above if several items share a cell. With width 8
            // and 4 rows the total is 32 cells.
            return Mathf.Max(0, inv.GetWidth() * NormalRows - used);
        }
        /// <summary>
        /// No occupancy check: callers must pick an empty cell or handle the swap themselves.
        /// </summary>
        static void Move(Inventory inv, ItemDrop.ItemData item, Vector2i to)
        { item.m_gridPos = to; Changed(inv); }
        /// <summary>Leva o item imediatamente para as linhas normais.</summary>
        static bool MoveToNormal(Inventory inv, ItemDrop.ItemData item)
        {
            var p = FindNormalEmpty(inv, true);
            if (p.x < 0) return false;
            Move(inv, item, p); return true;
        }

        /// <summary>Leva o item para o slot do seu tipo na linha de equipamento. Se o slot já tem
        /// outro item, ele vai para a posição de origem (swap); se a origem é um slot especial
        /// que não o aceita, vai para a primeira célula normal livre — sem espaço, nada muda.</summary>
        static void MoveIntoEquipSlot(Inventory inv, ItemDrop.ItemData item)
        {
            int idx = EquipIndex(item);
            if (idx < 0) return;
            var target = new Vector2i(idx, EquipRow);
            if (item.m_gridPos == target) return;
            var occupant = inv.GetItemAt(target.x, target.y);
            if (occupant != null && !ReferenceEquals(occupant, item))
            {
                // The occupant swaps into the item's old cell only if that cell accepts it.
                // Otherwise it goes to a free normal cell, and with none free the whole move is
                // abandoned and nothing changes.
                if (IsSpecial(item.m_gridPos) && !Allowed(occupant, item.m_gridPos))
                {
                    if (!MoveToNormal(inv, occupant)) return;
                }
                else occupant.m_gridPos = item.m_gridPos;
            }
            Move(inv, item, target);
        }

        /// <summary>
        /// One shared buffer: Copy returns the same list each time, so a second Copy call while the
        /// first result is being iterated would overwrite it. Migrate and Validate iterate it so
        /// the live list is not enumerated while they move or equip items.
        /// </summary>
        static List<ItemDrop.ItemData> Snapshot = new List<ItemDrop.ItemData>();
        static List<ItemDrop.ItemData> Copy(Inventory inv) { Snapshot.Clear(); Snapshot.AddRange(InvList(inv)); return Snapshot; }

        public const string WearKey = "ValheimHUD_vestir";

        /// <summary>Hook do patch de Humanoid.EquipItem: leva o item equipado do jogador
        /// local para o slot do seu tipo na linha de equipamento.</summary>
        /// <param name="h">Quem equipou.</param>
        /// <param name="item">Item que foi equipado.</param>
        public static void OnEquipped(Humanoid h, ItemDrop.ItemData item)
        {
            if (Suppress) return;
            if (!(h is Player p) || p != Player.m_localPlayer) return;
            if (!Active) return;                    // slots desligados: nada mexe no grid
            if (item == null || EquipIndex(item) < 0 || !p.IsItemEquiped(item)) return;
            var inv = p.GetInventory();
            // An item equipped before it is in this inventory has no cell yet, so it is left
            // alone.
            if (!inv.ContainsItem(item)) return;    // equip automático pré-inventário
            StuckUnequipped.Remove(item);           // readmitiu o kit equipado: pode mover agora
            MoveIntoEquipSlot(inv, item);           // slot ocupado: o que estava lá vai para o retirado
        }

        /// <summary>Hook do patch de Humanoid.UnequipItem: o item desequipado sai da linha de
        /// equipamento para as normais; com o inventário cheio fica no slot, marcado em
        /// StuckUnequipped.</summary>
        /// <param name="h">Quem desequipou.</param>
        /// <param name="item">Item retirado.</param>
        public static void OnUnequipped(Humanoid h, ItemDrop.ItemData item)
        {
            if (Suppress || InEquip) return;
            if (!(h is Player p) || p != Player.m_localPlayer) return;
            if (!Active) return;                    // slots desligados: nada mexe no grid
            if (item == null || EquipIndex(item) < 0 || p.IsItemEquiped(item)) return;
            var inv = p.GetInventory();
            // Only items sitting in the equipment row are moved. An unequipped item elsewhere
            // keeps its place.
            if (!inv.ContainsItem(item) || item.m_gridPos.y != EquipRow) return;
            if (MoveToNormal(inv, item)) return;
            // inventário lotado: fica desequipado no slot; a validação não o reequipa.
            StuckUnequipped.Add(item);
            p.Message(MessageHud.MessageType.Center, "$inventory_full");
        }

        /// <summary>Manutenção periódica: ligado, migra e valida a cada 0,4 s; desligado, a cada 2 s
        /// traz de volta itens fora das linhas normais. Sempre atualiza os efeitos das utilidades extras.</summary>
        public static void Tick(float dt)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            var inv = p.GetInventory();
            if (inv == null) return;

            if (!Active)
            {
                if (Compat.OtherInventory) return;       // outro mod de inventário: não mexe
                _timer -= dt;
                if (_timer > 0f) return;                  // a cada 2 s
                _timer = 2f;
                // Inactive means the height is just the normal rows, so items at or below it are
                // pulled into free normal cells.
                if (RescueBeforeShrink(p, inv.GetHeight()) > 0) Changed(inv);
                // Still run while inactive so the effects given to extra utilities get removed.
                UpdateExtraUtilities(p);
                return;
            }

            // One timer serves both modes; after a switch the remaining time carries over.
            _timer -= dt;
            if (_timer > 0f) return;                      // valida a cada 0.4 s
            _timer = 0.4f;

            // Only the first pass for a new player shows the "stored" message, so it is not
            // repeated every 0.4 s.
            bool announce = _migratedFor != p;            // 1ª passada após o spawn
            _migratedFor = p;
            Migrate(p, inv, announce);
            Validate(p, inv);
            UpdateExtraUtilities(p);
        }

        /// <summary>Leva itens fora de lugar (fora da grade, em posição não permitida ou num slot
        /// especial dividido com outro item) para o slot certo ou para as linhas normais.</summary>
        static void Migrate(Player p, Inventory inv, bool announce)
        {
            int moved = 0, stuck = 0;
            foreach (var it in Copy(inv))
            {
                var gp = it.m_gridPos;
                bool inside = gp.x >= 0 && gp.x < inv.GetWidth() && gp.y >= 0 && gp.y < NormalRows + ExtraRows;
                // A valid item stays put. Two items in one special cell both count as taken, so
                // the first one enumerated is moved out and the other then stays.
                if (inside && Allowed(it, gp) && !(IsSpecial(gp) && SlotTakenByOther(inv, it))) continue;
                var to = new Vector2i(-1, -1);
                int ix = EquipIndex(it);
                // Only an equipped item goes straight to its type slot, and only when that slot is
                // empty. Others fall back to the hotkey columns or to the normal rows.
                if (ix >= 0 && it.m_equipped && inv.GetItemAt(ix, EquipRow) == null) to = new Vector2i(ix, EquipRow);
                else if (IsAmmo(it)) to = FreeIn(inv, QuickRow, 0, 3);
                else if (IsFood(it)) to = FreeIn(inv, QuickRow, 3, 6);
                if (to.x < 0) to = FindNormalEmpty(inv, true);
                // With nowhere to go, the item keeps its position and is only counted.
                if (to.x >= 0) { it.m_gridPos = to; moved++; }
                else stuck++;
            }
            if (moved > 0) Changed(inv);
            if (moved > 0 || (stuck > 0 && announce))
                Plugin.Log.LogInfo($"Slots extras: {moved} item(ns) reorganizado(s), {stuck} sem espaço (continuam guardados).");
            if (stuck > 0 && announce)
                p.Message(MessageHud.MessageType.Center, Lang.T("msg.slots_stored", "Inventory full: some items from old slots are stored. Free up space."));
        }

        static bool SlotTakenByOther(Inventory inv, ItemDrop.ItemData it)
        {
            foreach (var other in InvList(inv))
                if (!ReferenceEquals(other, it) && other.m_gridPos == it.m_gridPos) return true;
            return false;
        }

        /// <summary>Clique numa utilidade: se ela está num slot extra de utilidade, volta para as
        /// normais; se outra utilidade já está equipada pelo jogo, vai para um slot extra livre.
        /// Retorna true quando o clique foi tratado aqui (o jogo não equipa/desequipa).</summary>
        public static bool TryExtraUtility(Humanoid h, ItemDrop.ItemData item)
        {
            if (Suppress || !Active || !(h is Player p) || p != Player.m_localPlayer) return false;
            if (!IsUtility(item)) return false;
            var inv = p.GetInventory();
            if (!inv.ContainsItem(item)) return false;

            var pos = item.m_gridPos;
            // está num slot extra de utilidade: volta para as normais
            if (pos.y == EquipRow && pos.x >= ExtraUtilX) { if (!MoveToNormal(inv, item)) p.Message(MessageHud.MessageType.Center, "$inventory_full"); UpdateExtraUtilities(p); return true; }

            if (pos.y == EquipRow && pos.x == EquipIndex(item)) return false;                 // no slot da aba do jogo: fluxo normal
            var cur = EquipFieldInfos[4]?.GetValue(p) as ItemDrop.ItemData;    // utilidade equipada pelo jogo
            if (cur == null || ReferenceEquals(cur, item)) return false;       // slot vazio: equipa comum
            var dst = FreeIn(inv, EquipRow, ExtraUtilX, ExtraUtilX + UtilitySlots);
            // Both extra slots taken: fall through to the game's own equip, which replaces its
            // utility.
            if (dst.x < 0) return false;                                       // ambos ocupados: fluxo normal
            Move(inv, item, dst);               // coloca no slot extra livre (1 clique = 1 ação)
            UpdateExtraUtilities(p);
            // The game's utility stays equipped, so this one only adds its effect through
            // UpdateExtraUtilities.
            return true;                        // sem chamar o toggle: não toca no m_utilityItem da aba
        }

        static Vector2i FreeIn(Inventory inv, int row, int x0, int x1)
        {
            // x1 is exclusive: FreeIn(inv, QuickRow, 0, 3) checks columns 0, 1 and 2.
            for (int x = x0; x < x1; x++) if (inv.GetItemAt(x, row) == null) return new Vector2i(x, row);
            return new Vector2i(-1, -1);
        }

        /// <summary>Define as linhas normais do inventário de um jogador (0..9) mais as extras;
        /// itens fora da grade vão para células normais livres.</summary>
        /// <param name="p">Dono do inventário.</param>
        /// <param name="rows">Novo número de linhas normais (0..9).</param>
        public static void ApplyInventorySize(Player p, int rows)
        {
            rows = Mathf.Clamp(rows, 0, 9);
            var inv = p.GetInventory();
            // NormalRows is global, so only the local player's size (or any size before a player
            // exists) changes it.
            if (p == Player.m_localPlayer || Player.m_localPlayer == null) NormalRows = rows;
            // The height always includes the two extra rows: 4 normal rows give a height of 6.
            SetHeight(inv, rows + ExtraRows);
            p.AddUniqueKeyValue("invrows", rows.ToString());
            if (InventoryGui.instance != null) InventoryGui.instance.SetInventorySize(rows);
            // itens fora da grade vão para células normais livres
            int relocated = 0;
            foreach (var it in InvList(inv).ToArray())
            {
                var gp = it.m_gridPos;
                // Out of bounds is measured against the full height, but relocation only targets
                // normal rows. Without a free cell the item stays outside the grid.
                bool oob = gp.x < 0 || gp.y < 0 || gp.x >= inv.GetWidth() || gp.y >= inv.GetHeight();
                if (!oob) continue;
                var free = FindNormalEmpty(inv, true);
                if (free.x >= 0) { it.m_gridPos = free; relocated++; }
            }
            if (relocated > 0) Changed(inv);
            Plugin.Log.LogInfo($"[Slots] inventário: {rows} linhas normais + {ExtraRows} extras ({relocated} item(ns) reposicionado(s), nada foi largado no chão).");
        }

        /// <summary>Antes de encolher: itens fora das primeiras <paramref name="rows"/> linhas vão para
        /// células livres delas; sem espaço, ficam onde estão. Retorna quantos foram movidos.</summary>
        public static int RescueBeforeShrink(Player p, int rows)
        {
            int rescued = 0;
            try
            {
                var inv = p.GetInventory();
                rows = Mathf.Clamp(rows, 0, 9);
                int w = inv.GetWidth();
                foreach (var it in InvList(inv).ToArray())
                {
                    // Items already inside the first rows are kept. The others take free cells in
                    // row-major order.
                    if (it.m_gridPos.y < rows && it.m_gridPos.y >= 0 && it.m_gridPos.x >= 0 && it.m_gridPos.x < w) continue;
                    bool placed = false;
                    for (int y = 0; y < rows && !placed; y++)
                        for (int x = 0; x < w && !placed; x++)
                            if (inv.GetItemAt(x, y) == null) { it.m_gridPos = new Vector2i(x, y); placed = true; rescued++; }
                }
                if (rescued > 0)
                    Plugin.Log.LogInfo($"[Slots] {rescued} item(ns) das linhas extras voltaram pro inventário normal.");
            }
            catch (Exception e) { Plugin.Log.LogError("[Slots] RescueBeforeShrink: " + e); }
            return rescued;
        }

        /// <summary>Marca no customData os itens equipados; Validate lê, limpa a marca e
        /// devolve o item ao seu slot de equipamento se estiver livre.</summary>
        /// <param name="p">Dono.</param>
        public static void MarkWornForDeath(Player p)
        {
            if (!Active || p == null || p != Player.m_localPlayer) return;
            for (int i = 0; i < EquipFieldInfos.Length; i++)
            {
                var it = EquipFieldInfos[i]?.GetValue(p) as ItemDrop.ItemData;
                if (it == null) continue;
                if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
                it.m_customData[WearKey] = "1";
            }
        }

        private static void Validate(Player p, Inventory inv)
        {
            foreach (var it in Copy(inv))
            {
                if (it.m_customData != null && it.m_customData.ContainsKey(WearKey))
                {
                    it.m_customData.Remove(WearKey);
                    int ix = EquipIndex(it);
                    // The mark is removed even when the slot is taken. In that case the item stays
                    // where it is, and later passes do not try again.
                    if (ix >= 0 && it.m_gridPos != new Vector2i(ix, EquipRow)
                        && inv.GetItemAt(ix, EquipRow) == null)
                        Move(inv, it, new Vector2i(ix, EquipRow));
                }
            }

            // Equip fantasma: item equipado que não está mais no inventário é desequipado.
            for (int i = 0; i < EquipFieldInfos.Length; i++)
            {
                if (EquipFieldInfos[i] == null) continue;
                var it = EquipFieldInfos[i].GetValue(p) as ItemDrop.ItemData;
                // Unequip anything the game still holds as equipped that is no longer in the
                // inventory.
                if (it != null && !inv.ContainsItem(it)) p.UnequipItem(it, false);
            }

            // Slots 0..5: só o item do tipo; o equipado vai para o seu slot; o que está
            // no slot é equipado.
            for (int x = 0; x < ExtraUtilX; x++)
            {
                var occ = inv.GetItemAt(x, EquipRow);
                var eq  = EquipFieldInfos[x]?.GetValue(p) as ItemDrop.ItemData;
                if (occ != null && EquipIndex(occ) != x) MoveToNormal(inv, occ);
                else if (eq != null && inv.ContainsItem(eq) && eq.m_gridPos != new Vector2i(x, EquipRow)) MoveIntoEquipSlot(inv, eq);
                else if (occ != null && !p.IsItemEquiped(occ) && !StuckUnequipped.Contains(occ)) p.EquipItem(occ, false);  // readmitido
            }
            // Items no longer in the inventory or no longer in the equipment row stop being
            // marked.
            StuckUnequipped.RemoveWhere(it =>
                it == null || !inv.ContainsItem(it) || it.m_gridPos.y != EquipRow);
            for (int x = 0; x < inv.GetWidth(); x++)
            {
                var q = inv.GetItemAt(x, QuickRow);
                // MoveToNormal may fail with no free cell; the item then stays in place and is
                // retried next pass.
                if (q != null && !Allowed(q, q.m_gridPos)) MoveToNormal(inv, q);
                var cu = inv.GetItemAt(x, EquipRow);
                if (x >= ExtraUtilX && cu != null && !Allowed(cu, cu.m_gridPos)) MoveToNormal(inv, cu);
            }
        }

        // ----------------------------------------------------- input + efeitos
        /// <summary>Teclas de atalho das comidas (slots 3..5 da linha de atalhos).</summary>
        public static void UpdateInput()
        {
            if (!Active) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !TakeInput(p)) return;
            // chat com foco: nada de atalhos
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            // console, campo de texto, menu ou mapa abertos: nada de atalhos
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || Minimap.IsOpen()) return;

            for (int i = 0; i < 3; i++)
            {
                var cfg = i == 0 ? Plugin.QuickFood1 : i == 1 ? Plugin.QuickFood2 : Plugin.QuickFood3;
                if (!cfg.Value.IsDown()) continue;
                var inv = p.GetInventory();
                var it = inv.GetItemAt(3 + i, QuickRow);
                // Each pressed key fires on the same frame, so two keys can eat two foods at once.
                if (it != null) p.UseItem(inv, it, false);
            }
        }

        /// <summary>Recalcula o estado pela regra do servidor (SlotsAllowed) + compat.
        /// Desligar move os itens das linhas extras de volta para as normais ANTES de
        /// encolher o inventário.</summary>
        public static void Reevaluate()
        {
            bool want = ServerRules.SlotsAllowed && !Compat.OtherInventory;
            var p = Player.m_localPlayer;
            if (want == Active) return;
            // With no player, only the flag changes. The height is adjusted on the next call that
            // finds a change.
            if (p == null) { Active = want; return; }
            var inv = p.GetInventory();
            if (want)
            {
                // The current height is taken as the normal rows before growing, which assumes it
                // does not yet include the extras.
                NormalRows = inv.GetHeight();
                Active = true;
                SetHeight(inv, NormalRows + ExtraRows);
            }
            else
            {
                // Rescue first. After shrinking, items in the extra rows would be outside the
                // grid.
                int rescued = RescueBeforeShrink(p, NormalRows);
                Active = false;
                SetHeight(inv, NormalRows);
                if (rescued > 0)
                    p.Message(MessageHud.MessageType.Center, Lang.T("msg.slots_off", "The server disabled the extra slots: items went back to your bag."));
            }
            Changed(inv);
        }

        /// <summary>Rótulo da tecla de atalho para o HUD.</summary>
        /// <param name="i">Índice do atalho: 0..2.</param>
        public static string KeyLabel(int i)
        {
            var cfg = i == 0 ? Plugin.QuickFood1 : i == 1 ? Plugin.QuickFood2 : Plugin.QuickFood3;
            var s = cfg.Value.MainKey.ToString();
            // Number-row keys drop their prefix: "Alpha1" becomes "1".
            return s.StartsWith("Alpha") ? s.Substring(5) : s;
        }

        // ----------------------------------------------------- painel visual
        /// <summary>RectTransform do painel das fileiras especiais (null se ainda não montado).</summary>
        public static RectTransform Panel => _panel;

        static RectTransform _panel;                 // fileiras extras
        static Image _panelBg;
        static bool _panelVanilla;
        static InventoryGrid _panelGrid;             // grid que montou _panel
        // campos do jogo via reflexão, resolvidos uma vez.
        static readonly FieldInfo ElementsF = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        static readonly FieldInfo ElementSpaceF = AccessTools.Field(typeof(InventoryGrid), "m_elementSpace");
        static readonly FieldInfo PlayerPanelF = AccessTools.Field(typeof(InventoryGui), "m_player");
        static readonly FieldInfo GridRootF = AccessTools.Field(typeof(InventoryGrid), "m_gridRoot");
        static readonly FieldInfo InvRootF = AccessTools.Field(typeof(InventoryGui), "m_inventoryRoot");
        static RectTransform _playerPanel;           // card do jogador (ancoragem do painel lateral)
        static readonly Vector3[] Corners = new Vector3[4];
        // Silhuetas: slot vazio mostra o que vai ali e some quando entra item.
        static readonly string[] SilNames = { "helmet", "chest", "legs", "cape", "utility", "trinket", "wishbone", "wisp" };
        static readonly Dictionary<GameObject, Image> Silhouettes = new Dictionary<GameObject, Image>();
        const float Pad = 14f, GroupGap = 10f, FlikWidth = 74f;
        static readonly HashSet<string> _logged = new HashSet<string>();
        static void LogOnce(string key, string msg) { if (_logged.Add(key)) Plugin.Log.LogInfo($"[Slots] {msg}"); }

        /// <summary>Chamado a cada frame: as células das linhas especiais do jogador saem do grid
        /// do jogo — para a coluna do kit da página aberta (InventoryScreen.SlotAnchor) ou para o
        /// painel próprio, ao lado do card do jogador. O grid do jogo fica só com as normais.</summary>
        public static void LayoutGrid(InventoryGrid grid)
        {
            if (!Active || grid == null) return;
            var inv = grid.GetInventory();
            if (!IsPlayerInv(inv) || InventoryGui.instance == null) return;
            var list = ElementsF?.GetValue(grid) as System.Collections.IList;
            if (list == null)
            { LogOnce("noel", "InventoryGrid.m_elements não encontrado."); return; }
            // The game's grid must already have cells for the extra rows. With width 8 and 6 rows
            // that is 48. Each different short count is logged once.
            if (list.Count < inv.GetWidth() * (NormalRows + ExtraRows))
            { LogOnce("count" + list.Count, $"grade com {list.Count} slots (esperado {inv.GetWidth() * (NormalRows + ExtraRows)}), altura do inventário = {inv.GetHeight()}."); return; }

            float space = ElementSpaceF != null ? (float)ElementSpaceF.GetValue(grid) : 70f;
            EnsurePanel(grid, space);
            // Grade do jogo só com as normais.
            var gridRoot = GridRootF?.GetValue(grid) as RectTransform;
            // The game's grid root is cut to the normal rows, for example 4 × 70 = 280.
            if (gridRoot != null) gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, NormalRows * space);

            if (_panelVanilla != Look.Vanilla) { _panelVanilla = Look.Vanilla; Look.Set(_panelBg, "ui_panel", InventorySkin.PanelBorder); }
            bool pageOpen = InventoryScreen.Active;
            // While the page is open, the slots sit in its kit columns and the side panel is
            // hidden.
            if (_panel.gameObject.activeSelf == pageOpen) _panel.gameObject.SetActive(!pageOpen);
            var playerPanel = _playerPanel != null ? _playerPanel : gridRoot;
            if (playerPanel != null && !pageOpen)
            {
                // Página fechada: painel à direita do canto superior-direito do card
                // do jogador (Corners[2]).
                playerPanel.GetWorldCorners(Corners);              // 0 BL, 1 TL, 2 TR, 3 BR (overlay)
                float sc = _panel.lossyScale.x;
                // Offsets are multiplied by the panel's world scale so the gap keeps its size at
                // any UI scale.
                _panel.position = new Vector3(Corners[2].x + FlikWidth * sc, Corners[2].y + 8f * sc, _panel.position.z);
            }

            int w = inv.GetWidth();
            for (int i = 0; i < list.Count; i++)
            {
                // Element index to cell: with width 8, index 37 gives x 5, y 4.
                int x = i % w, y = i / w;
                if (y < NormalRows) continue;                       // normais ficam no grid do jogo
                var el = list[i] as Component;
                if (el == null) continue;
                var slot = (RectTransform)el.transform;
                // The equipment row shows 8 cells (6 types plus 2 utilities), and the hotkey row
                // shows 6. The rest are hidden.
                bool wanted = y == EquipRow ? x < ExtraUtilX + UtilitySlots : x < ExtraUtilX;
                if (el.gameObject.activeSelf != wanted) el.gameObject.SetActive(wanted);
                if (!wanted) continue;
                var anchor = InventoryScreen.SlotAnchor(x, y == EquipRow);
                if (anchor != null)                                              // coluna do kit da página aberta
                {
                    if (slot.parent != anchor)
                    {
                        slot.SetParent(anchor, false);    // vai para a coluna do kit
                        slot.anchorMin = slot.anchorMax = new Vector2(0.5f, 0.5f);
                        if (!Silhouettes.ContainsKey(el.gameObject)) AddDecor(el.gameObject, x, y);
                    }
                    // Centraliza no anchor, escalado para a largura dele.
                    var sr = slot.rect.size;
                    // The slot is scaled to the anchor's width. A 70 wide slot in a 60 wide anchor
                    // gets k ≈ 0.857.
                    var k = sr.x > 0 ? anchor.rect.width / sr.x : 1f;
                    slot.localScale = new Vector3(k, k, 1f);
                    // The offset from the pivot keeps the slot centred on the anchor whatever its
                    // pivot.
                    slot.anchoredPosition = new Vector2((slot.pivot.x - 0.5f) * sr.x * k, (slot.pivot.y - 0.5f) * sr.y * k);
                    UpdateSilhouette(el.gameObject, inv, x, y);
                    continue;
                }
                if (slot.parent != _panel)
                {
                    slot.SetParent(_panel, false);
                    slot.anchorMin = slot.anchorMax = new Vector2(0f, 1f);
                    slot.localScale = Vector3.one;
                    // Silhueta do item esperado e a tecla do atalho no slot de comida.
                    if (!Silhouettes.ContainsKey(el.gameObject)) AddDecor(el.gameObject, x, y);
                }
                // Three columns per panel row. The equipment row fills rows 0..2 and the hotkey
                // row fills 3..4, so equipment x 7 goes to c 1, r 2 and hotkey x 4 goes to c 1, r
                // 4.
                int c = x % 3, r = y == EquipRow ? x / 3 : 3 + x / 3;
                float px = Pad + c * space, py = Pad + r * space + (r >= 3 ? GroupGap : 0f);
                var sz = slot.rect.size;
                // Converts the top-left corner to a pivot-based anchoredPosition under a top-left
                // anchor. Y is negative because it grows downward.
                slot.anchoredPosition = new Vector2(px + sz.x * slot.pivot.x, -(py + sz.y * (1f - slot.pivot.y)));
                UpdateSilhouette(el.gameObject, inv, x, y);
            }
        }

        /// <summary>Mostra a silhueta só em slot vazio e reativa o marcador de equipado de
        /// uma utilidade num slot extra.</summary>
        /// <param name="el">Célula do slot.</param>
        /// <param name="inv">Inventário do jogador.</param>
        /// <param name="x">Coluna: 0..7.</param>
        /// <param name="y">Linha do inventário.</param>
        private static void UpdateSilhouette(GameObject el, Inventory inv, int x, int y)
        {
            bool empty = inv.GetItemAt(x, y) == null;
            if (Silhouettes.TryGetValue(el, out var sil) && sil != null && sil.enabled != empty) sil.enabled = empty;
            // Extra utilities are not equipped in the game's slots, so their equipped marker is
            // turned back on here.
            if (!empty && y == EquipRow && x >= ExtraUtilX && el.TryGetComponent<InventoryElement>(out var ie)
                && ie.m_equiped != null && !ie.m_equiped.enabled) ie.m_equiped.enabled = true;
        }

        /// <summary>Monta, uma vez por grid, o painel das linhas especiais (3 colunas × 5 linhas:
        /// equipamento em cima, atalhos em baixo) com uma divisória entre os grupos.</summary>
        private static void EnsurePanel(InventoryGrid grid, float space)
        {
            // A new panel is built whenever a different grid asks for one, and the silhouette map
            // is reset with it.
            if (_panel != null && _panelGrid == grid) return;
            _playerPanel = PlayerPanelF?.GetValue(InventoryGui.instance) as RectTransform;
            var container = InvRootF?.GetValue(InventoryGui.instance) as Transform;
            if (container == null) container = _playerPanel != null && _playerPanel.parent != null ? _playerPanel.parent : grid.transform.parent;
            var go = new GameObject("ValheimHUD_SlotsExtras", typeof(RectTransform)) { layer = container.gameObject.layer };
            _panel = (RectTransform)go.transform;
            _panel.SetParent(container, false);
            // pivot (0,1): posicionado pelo canto superior-esquerdo em LayoutGrid.
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0f, 1f);
            _panel.SetAsLastSibling();               // por cima dos irmãos
            // With space 70: width 28 + 210 = 238, height 28 + 350 + 10 = 388.
            _panel.sizeDelta = new Vector2(Pad * 2 + 3 * space, Pad * 2 + 5 * space + GroupGap);
            _panelGrid = grid;
            Silhouettes.Clear();
            _panelBg = go.AddComponent<Image>();
            _panelBg.raycastTarget = false;
            // Set to the opposite of the current look so LayoutGrid styles the background on its
            // first frame.
            _panelVanilla = !Look.Vanilla;           // força o Set do primeiro frame
            // divisória entre o grupo de equipamento e o de atalhos.
            var div = UI.Rect("Separador", _panel, Pad, Pad + 3 * space + 5f - 1, 3 * space, 2f).gameObject.AddComponent<Image>();
            div.color = new Color(0.45f, 0.36f, 0.24f, 0.8f);
            div.raycastTarget = false;
        }

        /// <summary>Silhueta do item esperado e, nos slots de comida, a tecla do atalho.</summary>
        /// <param name="el">Slot.</param>
        /// <param name="x">Coluna: 0..7.</param>
        /// <param name="y">Linha do inventário.</param>
        private static void AddDecor(GameObject el, int x, int y)
        {
            // Equipment columns 0..7 index SilNames directly, and the hotkey row uses ammo for
            // 0..2 and food for 3..5.
            string name = y == EquipRow ? SilNames[x] : x < 3 ? "ammo" : "food";
            // Silhueta atrás do conteúdo da célula.
            var silT = UI.Rect("Silhueta", el.transform, 0f, 0f, 0f, 0f);
            silT.anchorMin = new Vector2(0.18f, 0.18f);
            silT.anchorMax = new Vector2(0.82f, 0.82f);
            silT.offsetMin = silT.offsetMax = Vector2.zero;
            // First sibling, so the silhouette is drawn behind the cell's icon.
            silT.SetAsFirstSibling();
            var sil = silT.gameObject.AddComponent<Image>();
            sil.sprite = Tex.Silhouette(name, out _);
            sil.color = new Color(1f, 1f, 1f, 0.22f);
            sil.raycastTarget = false;
            sil.preserveAspect = true;
            Silhouettes[el] = sil;
            if (y == QuickRow && x >= 3)
            {
                // Tecla do atalho (slots de comida 3..5).
                var ft = UI.Text(el.transform, "Tecla", 4f, 2f, 30f, 20f, 16f, TextAlignmentOptions.TopLeft, UI.GoldText);
                ft.Set(KeyLabel(x - 3));
            }
        }
    }
}
