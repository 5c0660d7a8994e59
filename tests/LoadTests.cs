/*
 * Checks plugin start and config reload. After Awake, the cfg file holds every entry under its
 * section, the texture and translation folders exist with the default frame texture, the game
 * methods carry Harmony patches, and the ValheimHUD object is in the scene. An edit saved to the
 * cfg file reaches its setting after a delay and fires SettingChanged once.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimHUD.Tests;

public class LoadTests : World
{
    [Fact]
    public void J1_Awake_writes_every_entry_makes_the_folders_and_patches_the_game()
    {
        var cfg = File.ReadAllText(Host.CfgPath);
        // Every defined entry must appear in the file as "[Section]" and "Key = ".
        foreach (var def in Plugin.Cfg.Keys)
        {
            Assert.Contains("[" + def.Section + "]", cfg);
            Assert.Contains(def.Key + " = ", cfg);
        }
        Assert.True(Directory.Exists(Plugin.TexturesDir));
        Assert.True(Directory.Exists(Path.Combine(Host.ModDir, "translations")));
        Assert.True(File.Exists(Path.Combine(Plugin.DefaultTexturesDir, "med_frame.png")));
        // Each patched method is named as Type.Method for the checks below.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("Hud.Awake", patched);
        Assert.Contains("InventoryGrid.DropItem", patched);
        Assert.NotNull(GameObject.Find("ValheimHUD"));
    }

    [Fact]
    public void J2_a_saved_edit_applies_after_the_delay_and_raises_its_handler()
    {
        // Counts raises of the handler; the finally unhooks it.
        int raised = 0;
        void H(object s, System.EventArgs e) => raised++;
        Plugin.HotbarY.SettingChanged += H;
        try
        {
            // The file is edited on disk, moving PosicaoY from 20 to 55, not set through the
            // entry.
            var text = File.ReadAllText(Host.CfgPath).Replace("PosicaoY = 20", "PosicaoY = 55");
            File.WriteAllText(Host.CfgPath, text);
            var until = System.DateTime.Now.AddSeconds(5);
            // Runs 0.05-second frames with short sleeps, so the delayed reload can pass in both
            // game time and real time, stopping once the handler fires or after five seconds of
            // wall-clock time.
            while (Time.unscaledTime < 0 || !(raised > 0) && System.DateTime.Now < until)
            {
                Engine.Frame(0.05f);
                System.Threading.Thread.Sleep(10);
            }
            Assert.Equal(55f, Plugin.HotbarY.Value);
            // Raised exactly once, not once per frame.
            Assert.Equal(1, raised);
        }
        finally { Plugin.HotbarY.SettingChanged -= H; }
    }
}
