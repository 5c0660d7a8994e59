using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD
{
    // Desativa os slots extras do ValheimHUD quando outro mod de inventario esta presente (ver Compat.cs).
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class Slots_PlayerAwake
    {
        /// <summary>
        /// Runs on every Awake, so Active is recomputed per player. The player's grid gets two rows
        /// beyond NormalRows.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            // Com outro mod de inventario o ValheimHUD nao mexe na grade do jogador.
            ExtraSlots.Active = ServerRules.SlotsAllowed && !Compat.OtherInventory;
            // Warns only when the server would allow the slots, so the warning means the other
            // add-on is what switched them off.
            if (ServerRules.SlotsAllowed && Compat.OtherInventory)
                Plugin.Log.LogWarning(Compat.OtherInventoryName + " detectado: os slots extras do ValheimHUD ficam desligados pra não conflitar.");

            if (ExtraSlots.Active)
                ExtraSlots.SetHeight(__instance.GetInventory(), ExtraSlots.NormalRows + ExtraSlots.ExtraRows);
        }
    }

    // Mantem a grade do jogador com a altura certa (normal + faixa de slots especiais).
    [HarmonyPatch(typeof(Player), "SetInventorySize")]
    internal static class Slots_SetInventorySize
    {
        // Com slots extras ativos: recalcula tudo e pula a logica vanilla.
        private static bool Prefix(Player __instance, int rows)
        {
            if (!ExtraSlots.Active)
            {
                // With another inventory add-on present, its own layout is left untouched.
                if (!Compat.OtherInventory)
                    ExtraSlots.RescueBeforeShrink(__instance, rows);   // sem slots extras: ao diminuir a grade, guarda antes
                return true;
            }

            // If the custom resize throws, the vanilla resize runs instead.
            try { ExtraSlots.ApplyInventorySize(__instance, rows); return false; }
            catch (Exception ex) { Plugin.Log.LogError("[Slots] SetInventorySize: " + ex); return true; }
        }
    }

    // No inventario do jogador, espaco vazio e procurado so na grade normal.
    [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
    internal static class Slots_FindEmptySlot
    {
        private static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            if (!ExtraSlots.IsPlayerInv(__instance)) return true;
            // Searches the normal rows only, so ordinary pickups never land in the special rows.
            __result = ExtraSlots.FindNormalEmpty(__instance, topFirst);
            return false;
        }
    }

    // Espacos vazios do inventario do jogador: conta so a grade normal.
    [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
    internal static class Slots_GetEmptySlots
    {
        private static bool Prefix(Inventory __instance, ref int __result)
        {
            if (!ExtraSlots.IsPlayerInv(__instance)) return true;
            __result = ExtraSlots.NormalEmptyCount(__instance);
            return false;
        }
    }

    // So ha espaco vazio se houver na grade normal.
    [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
    internal static class Slots_HaveEmptySlot
    {
        private static bool Prefix(Inventory __instance, ref bool __result)
        {
            if (!ExtraSlots.IsPlayerInv(__instance)) return true;
            __result = ExtraSlots.NormalEmptyCount(__instance) > 0;
            return false;
        }
    }

    // Capacidade real de aceitar um item: espaco que sobra nas pilhas iguais + espacos vazios
    // da grade normal vezes o tamanho maximo da pilha.
    [HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class Slots_CanAddItem
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            // Can only turn a true result into false. A false from vanilla is never overridden.
            if (!__result || !ExtraSlots.IsPlayerInv(__instance) || item == null) return;

            // A non-positive stack means the whole stack of the item.
            if (stack <= 0) stack = item.m_stack;
            int free = 0;
            foreach (ItemDrop.ItemData it in __instance.GetAllItems())
                if (it.m_shared.m_name == item.m_shared.m_name && it.m_worldLevel == item.m_worldLevel
                    && it.m_quality == item.m_quality)
                    free += Mathf.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
            // With max stack 50, partial stacks of 30 and 45 leave 20 + 5 = 25. Two empty normal
            // slots add 100, for 125 in all, so a stack of 120 fits.
            free += ExtraSlots.NormalEmptyCount(__instance) * item.m_shared.m_maxStackSize;

            __result = free >= stack;
        }
    }

    // Durante o StackAll, esconde os itens das linhas extras do inventario de origem
    // pra que nao sejam movidos, e devolve tudo depois.
    [HarmonyPatch(typeof(Inventory), "StackAll")]
    internal static class Slots_StackAll
    {
        /// <summary>
        /// Edits the private list directly, which skips the inventory's change notification. The
        /// Finalizer raises it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> InvList =
            AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

        private static void Prefix(Inventory fromInventory, out List<ItemDrop.ItemData> __state)
        {
            __state = null;
            if (!ExtraSlots.IsPlayerInv(fromInventory)) return;

            List<ItemDrop.ItemData> all = InvList(fromInventory);
            // Any row at or below NormalRows counts as extra, not just the two added ones.
            __state = all.FindAll(it => it.m_gridPos.y >= ExtraSlots.NormalRows);
            if (__state.Count > 0) all.RemoveAll(it => it.m_gridPos.y >= ExtraSlots.NormalRows);
        }

        /// <summary>
        /// Harmony runs a Finalizer even when StackAll throws, so hidden items always come back.
        /// </summary>
        private static void Finalizer(Inventory fromInventory, List<ItemDrop.ItemData> __state)
        {
            if (__state == null || __state.Count == 0 || fromInventory == null) return;
            List<ItemDrop.ItemData> all = InvList(fromInventory);
            foreach (ItemDrop.ItemData it in __state)
                if (!all.Contains(it)) all.Add(it);
            ExtraSlots.Changed(fromInventory);
        }
    }

    // Antes do equip vanilla, o ExtraSlots pode tratar o item como utilitario extra.
    // Depois do equip, avisa o ExtraSlots.
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    [HarmonyPriority(Priority.Low)]
    internal static class Slots_Equip
    {
        /// <summary>
        /// Low priority lets this run after other prefixes. If one already skipped the original,
        /// this keeps it skipped and adds nothing.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            // An item taken as an extra utility counts as equipped and never reaches the vanilla
            // equip.
            if (ExtraSlots.TryExtraUtility(__instance, item)) { __result = true; return false; }
            ExtraSlots.InEquip = true;
            return true;
        }

        /// <summary>
        /// InEquip is cleared here, not in the Postfix, so an exception inside EquipItem cannot
        /// leave it set.
        /// </summary>
        private static void Finalizer()
        {
            ExtraSlots.InEquip = false;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (__result) ExtraSlots.OnEquipped(__instance, item);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class Slots_Unequip
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            ExtraSlots.OnUnequipped(__instance, item);
        }
    }

    // Depois de atualizar os efeitos do equipamento do jogador local, atualiza os utilitarios extras.
    [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
    internal static class Slots_EquipEffects
    {
        private static void Postfix(Humanoid __instance)
        {
            // Only the local player's extra utilities are refreshed.
            if (__instance is Player p && p == Player.m_localPlayer)
                ExtraSlots.UpdateExtraUtilities(p);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipAllItems")]
    internal static class Slots_UnequipAll
    {
        /// <summary>
        /// Suppress is set for the whole unequip-all and cleared by the Finalizer even if it
        /// throws.
        /// </summary>
        private static void Prefix()  { ExtraSlots.Suppress = true;  }
        private static void Finalizer() { ExtraSlots.Suppress = false; }
    }

    // Na morte, marca o que esta vestido nos slots antes de os itens serem soltos.
    [HarmonyPatch(typeof(Player), "UnequipDeathDropItems")]
    internal static class Slots_DeathDrop
    {
        private static void Prefix(Player __instance)
        {
            // Worn items must be marked before unequipping starts, or they would already be off
            // when the drop happens.
            ExtraSlots.MarkWornForDeath(__instance);
            ExtraSlots.Suppress = true;
        }
        private static void Finalizer()  { ExtraSlots.Suppress = false; }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class Slots_TombStone
    {
        /// <summary>
        /// Marks again right before the tombstone is built.
        /// </summary>
        private static void Prefix(Player __instance) { ExtraSlots.MarkWornForDeath(__instance); }
    }

    // Impede soltar itens em slots especiais que nao os aceitam, e trocas que levariam
    // um item pra um slot especial onde ele nao cabe.
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class Slots_DropItem
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            Inventory inv = __instance.GetInventory();
            // O inventario do jogador pode ser o destino ou a origem.
            Inventory pinv = ExtraSlots.IsPlayerInv(inv) ? inv : ExtraSlots.IsPlayerInv(fromInventory) ? fromInventory : null;
            // Drops that involve neither the player's inventory nor an item are left to vanilla.
            if (pinv == null || item == null) return true;

            bool blocked = false;

            if (inv == pinv)
            {
                ItemDrop.ItemData at = inv.GetItemAt(pos.x, pos.y);
                if (ExtraSlots.IsSpecial(pos))
                {
                    if (!ExtraSlots.Allowed(item, pos)) blocked = true;            // item nao aceito neste slot especial
                    else if (at != null && at != item && fromInventory != inv) blocked = true;  // nao cai por cima de outro item vindo de fora
                }
                // Numa troca dentro do grid, o item que estava no destino tem que caber no lugar de origem.
                if (!blocked && fromInventory == inv && at != null && at != item && !ExtraSlots.Allowed(at, item.m_gridPos))
                    blocked = true;
            }
            else if (fromInventory == pinv && ExtraSlots.IsSpecial(item.m_gridPos))
            {
                // Arrastando de um slot especial pra outro grid: o item trocado tem que caber no slot especial.
                ItemDrop.ItemData at = inv != null ? inv.GetItemAt(pos.x, pos.y) : null;
                if (at != null && at != item && !ExtraSlots.Allowed(at, item.m_gridPos)) blocked = true;
            }

            // Setting the result and skipping the original refuses the drop, so both items stay
            // where they were.
            if (blocked) { __result = false; return false; }
            return true;
        }

        /// <summary>
        /// Harmony runs this even when the Prefix blocked the drop. It reads the item's real
        /// position, so a refused drop equips nothing.
        /// </summary>
        private static void Postfix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            // Equipa o item que caiu no seu slot de equipamento e desequipa o que saiu dele.
            Player pl = Player.m_localPlayer;
            if (pl == null || item == null || !ExtraSlots.Active) return;

            Inventory inv = pl.GetInventory();
            int equipIdx = ExtraSlots.EquipIndex(item);
            // A negative index means the item has no equipment slot.
            if (equipIdx < 0) return;

            // In the slot only when the item is in the player's inventory and sits at column
            // equipIdx of EquipRow.
            bool inSlot = inv.ContainsItem(item) && item.m_gridPos.x == equipIdx && item.m_gridPos.y == ExtraSlots.EquipRow;
            // These calls go through the EquipItem and UnequipItem patches above.
            if (inSlot && !pl.IsItemEquiped(item)) pl.EquipItem(item, triggerEquipEffects: true);
            else if (!inSlot && pl.IsItemEquiped(item)) pl.UnequipItem(item, triggerEquipEffects: true);
        }
    }

    // Depois de atualizar o gui da grade, ajusta o layout dos slots extras (erro logado uma vez so).
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class Slots_GridLayout
    {
        private static bool _logged;

        private static void Postfix(InventoryGrid __instance)
        {
            try { ExtraSlots.LayoutGrid(__instance); }
            catch (Exception ex)
            {
                // UpdateGui runs often, so the error is logged only the first time.
                if (_logged) return;
                _logged = true;
                Plugin.Log.LogError("Slots extras (layout): " + ex);
            }
        }
    }
}
