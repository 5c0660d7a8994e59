/*
 * Harmony postfix on Hud.Awake that builds VikingHud on each new Hud and logs any exception
 * instead of letting it escape.
 */
using System;
using HarmonyLib;

namespace ValheimHUD;

[HarmonyPatch(typeof(Hud), "Awake")]
static class Hud_Awake_Patch
{
    static void Postfix(Hud __instance)
    {
        try
        {
            VikingHud.Create(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Falha ao criar o HUD: " + ex);
        }
    }
}
