using HarmonyLib;

namespace ValheimHUD
{
    // Replaces the vanilla standalone pages (opened by vanilla's own tab buttons) with Tomo's.
    [HarmonyPatch(typeof(InventoryGui), "OnOpenTexts")]
    internal static class Tomo_OpenTexts_Patch
    {
        /// <summary>
        /// Returning false skips vanilla's OnOpenTexts entirely. With the option off, returning
        /// true lets vanilla open its own page. The three prefixes below follow the same rule.
        /// </summary>
        private static bool Prefix(InventoryGui __instance)
        {
            if (!Plugin.TomoEnabled.Value) return true;
            Tomo.Open(__instance, Tomo.Page.Compendio);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnOpenSkills")]
    internal static class Tomo_OpenSkills_Patch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (!Plugin.TomoEnabled.Value) return true;
            Tomo.Open(__instance, Tomo.Page.Habilidades);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnOpenTrophies")]
    internal static class Tomo_OpenTrophies_Patch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (!Plugin.TomoEnabled.Value) return true;
            Tomo.Open(__instance, Tomo.Page.Trofeus);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnOpenAchievements")]
    internal static class Tomo_OpenAchievements_Patch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (!Plugin.TomoEnabled.Value) return true;
            Tomo.Open(__instance, Tomo.Page.Conquistas);
            return false;
        }
    }

    // Close handling while Tomo is open: ESC, the gamepad B button and the inventory key close
    // Tomo only. They are swallowed here so vanilla's own handler doesn't also act on them and
    // close the inventory underneath.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class Tomo_Update_Patch
    {
        private static bool Prefix()
        {
            if (!Tomo.IsOpen) return true;
            // If the option was switched off while Tomo is open, close Tomo and let vanilla's
            // Update run this frame as usual.
            if (!Plugin.TomoEnabled.Value) { Tomo.Close(); return true; }
            if (ZInput.GetKeyDown(UnityEngine.KeyCode.Escape, true)
                || ZInput.GetButtonDown("JoyButtonB")
                || ZInput.GetButtonDown("Inventory"))
            {
                Tomo.Close();
                // Tomo closes before these resets. Returning false then skips vanilla's Update for
                // this frame.
                ZInput.ResetButtonStatus("JoyButtonB");
                ZInput.ResetButtonStatus("Inventory");
                return false;
            }
            return true;
        }
    }

    // Full close (InventoryGui.Hide runs when the player presses I / ESC to close everything).
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class Tomo_Hide_Patch
    {
        /// <summary>
        /// Postfix, so it runs after vanilla's Hide on every call, whether or not Tomo is open.
        /// </summary>
        private static void Postfix()
        {
            Tomo.Close();
        }
    }
}
