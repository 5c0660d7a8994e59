using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD;

/// <summary>
/// VanillaArt: quando ligado, troca as texturas do mod pelos sprites nativos do jogo, achados por nome
/// nas Images do InventoryGui. Sem sprite nativo achado, fica a textura do mod.
/// </summary>
internal static class Look
{
    /// <summary>Textura do mod → nome do sprite nativo usado no lugar dela.</summary>
    private static readonly Dictionary<string, string> Map = new()
    {
        ["ui_panel"]   = "woodpanel_playerinventory",
        ["ui_flik"]    = "woodpanel_flik",
        ["ui_sunken"]  = "sunken",
        ["ui_inset"]   = "item_background",
        ["ui_button"]  = "button",
        ["ui_tab"]     = "button_tab",
        // Aba ativa: mesmo sprite, com a tintura TabOnTint.
        ["ui_tab_on"]  = "button_tab",
    };

    /// <summary>Tintura âmbar da aba ativa no visual vanilla.</summary>
    private static readonly Color TabOnTint = new Color(1f, 0.82f, 0.55f, 1f);

    /// <summary>Cache das Images nativas por nome de sprite, do InventoryGui atual.</summary>
    private static readonly Dictionary<string, Image> Refs = new();
    private static readonly List<Image> Scan = new();
    private static InventoryGui? _refsOf;

    public static bool Vanilla => Plugin.VanillaArt.Value;

    /// <summary>
    /// Aplica a textura: com VanillaArt ligado e um sprite nativo mapeado e achado, copia a aparência dele;
    /// senão, usa a textura do mod fatiada com a borda dada.
    /// </summary>
    public static Image Set(Image img, string tex, Vector4 border)
    {
        if (Vanilla && Map.TryGetValue(tex, out var sprite) && TryRef(sprite, out var r))
        {
            // Copies type, scale, material and color from a live native Image, so it looks the
            // same as in the inventory.
            img.sprite = r.sprite!;
            img.type = r.type;
            img.fillCenter = true;
            img.pixelsPerUnitMultiplier = r.pixelsPerUnitMultiplier;
            img.material = r.material;
            // ui_tab_on shares the tab sprite, so only this tint tells the active tab apart.
            img.color = tex == "ui_tab_on" ? TabOnTint : r.color;
            return img;
        }
        img.sprite = Tex.GetSliced(tex, border);
        img.type = Image.Type.Sliced;
        img.fillCenter = true;
        // Material and pixel scale are reset because an earlier vanilla pass may have replaced
        // them.
        img.pixelsPerUnitMultiplier = 1f;
        img.material = null;
        // Resets the tint a vanilla pass may have left on tabs. Other textures keep their color.
        if (tex.StartsWith("ui_tab")) img.color = Color.white;
        return img;
    }

    /// <summary>O Image ainda vivo do InventoryGui com esse sprite (cache; limpa ao trocar de instância).</summary>
    private static bool TryRef(string sprite, out Image r)
    {
        var inst = InventoryGui.instance;
        if (inst != _refsOf)
        {
            Refs.Clear();
            _refsOf = inst;
        }
        // A cached Image counts only if it is still alive and still shows that sprite.
        if (Refs.TryGetValue(sprite, out r) && r != null && r.sprite != null && r.sprite.name == sprite) return true;

        r = null!;
        if (inst == null) return false;
        // Inactive children are included, so sprites on hidden panels are found. Scan is reused
        // and then cleared, so no references are kept.
        inst.GetComponentsInChildren<Image>(true, Scan);
        foreach (var c in Scan)
            if (c != null && c.sprite != null && c.sprite.name == sprite)
            {
                r = c;
                break;
            }
        Scan.Clear();
        // Only hits are cached, so a missing sprite is searched again on every call.
        if (r != null) Refs[sprite] = r;
        return r != null;
    }
}
