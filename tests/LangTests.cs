/*
 * Checks the plugin's languages. The HUD text, the Tomo screens and the cfg descriptions follow
 * the chosen language, or the game's own while the choice is left to it. Files in the mod's
 * translations folder start with a #version stamp that decides whether the next start rewrites
 * them. A user's own file is read key by key, with English wherever it gives nothing usable.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace ValheimHUD.Tests;

public class LangTests : World
{
    static string Dir => Path.Combine(Host.ModDir, "translations");
    /// <summary>
    /// Searches every TMP_Text in the scene, so a match may come from the HUD or the Tomo alike.
    /// </summary>
    static bool Shows(string s) => Object.FindObjectsOfType<TMP_Text>().Any(t => t.text.Contains(s));
    static string Cfg => File.ReadAllText(Host.CfgPath);

    [Fact]
    public void J3_Portuguese_turns_the_HUD_the_Tomo_and_the_cfg_descriptions()
    {
        // Setting the language retranslates, and 40 frames let the info line redraw with "Dia ".
        Set(Plugin.Language, "Portuguese_Brazilian");
        Engine.Run(40);
        Assert.True(Shows("Dia "));
        // Gui.Show followed by OnOpenSkills opens the Tomo on its skills page.
        Gui.Show(null);
        Engine.Run(2);
        Gui.OnOpenSkills();
        Engine.Run(1);
        Assert.True(Shows("Habilidades"));
        // The cfg file is rewritten with Portuguese descriptions in place of the English ones.
        Assert.Contains("## Liga/desliga todo o HUD viking", Cfg);
        Assert.DoesNotContain("## Turns the whole viking HUD", Cfg);
    }

    [Fact]
    public void J3_shipped_files_carry_the_stamp_and_a_current_one_is_left_alone()
    {
        string en = Path.Combine(Dir, "English.txt"), pt = Path.Combine(Dir, "Portuguese_Brazilian.txt");
        var stamp = File.ReadLines(en).First();
        Assert.StartsWith("#version ", stamp);
        Assert.Contains("hud.day = Day {0}", File.ReadAllText(en));
        Assert.StartsWith("#version ", File.ReadLines(pt).First());

        // A file whose stamp is current keeps a user's note. The English file, overwritten with an
        // older stamp, gets the shipped text and stamp back on the next Init.
        File.AppendAllText(pt, "# my own note\n");
        File.WriteAllText(en, "#version 0.9 00000000\nhud.day = Old {0}\n");
        Lang.Init(Plugin.Language.Value);   // the next start
        Assert.EndsWith("# my own note\n", File.ReadAllText(pt));
        Assert.Equal(stamp, File.ReadLines(en).First());
        Assert.DoesNotContain("Old {0}", File.ReadAllText(en));
    }

    [Fact]
    public void J3_a_users_own_file_falls_back_to_English_key_by_key()
    {
        // The user's file holds a quoted value with inner spaces, an empty value, a {1}
        // placeholder with only one argument, a \n escape, and a second '=' inside a value.
        File.WriteAllText(Path.Combine(Dir, "Klingon.txt"),
            "# mine\ntomo.skills = \"  Qeq  \"\ntomo.trophies =\nhud.day = jaj {1}\nmsg.slots_off = a=b\\nc\n");
        // Portuguese is loaded first, so a key missing from Klingon must fall back to English
        // rather than to what was loaded before.
        Set(Plugin.Language, "Portuguese_Brazilian");
        Set(Plugin.Language, "Klingon");
        Assert.Equal("  Qeq  ", Lang.T("tomo.skills", "Skills"));
        Assert.Equal("Trophies", Lang.T("tomo.trophies", "Trophies"));          // empty value
        Assert.Equal("Achievements", Lang.T("tomo.achievements", "Achievements")); // missing, not the Portuguese
        Assert.Equal("Day 3", Lang.F("hud.day", "Day {0}", 3));                 // bad placeholder
        Assert.Equal("a=b\nc", Lang.T("msg.slots_off", ""));
        // An unknown language leaves the cfg descriptions in English.
        Assert.Contains("## Turns the whole viking HUD", Cfg);

        // A language with no file at all gives English.
        Set(Plugin.Language, "Nowhere");
        Assert.Equal("Skills", Lang.T("tomo.skills", "Skills"));
    }

    [Fact]
    public void J3_auto_follows_the_language_the_game_sets_up()
    {
        // The game's own language choice reaches both the HUD and the cfg; the finally sets the
        // game back to English for later tests.
        try
        {
            Localization.instance.SetLanguage("Portuguese_Brazilian");
            Engine.Run(40);
            Assert.True(Shows("Dia "));
            Assert.Contains("## Liga/desliga todo o HUD viking", Cfg);

            Set(Plugin.Language, "English");          // a named language wins over the game's
            Localization.instance.SetLanguage("Portuguese_Brazilian");
            Engine.Run(40);
            Assert.True(Shows("Day "));
        }
        finally { Localization.instance.SetLanguage("English"); }
    }
}
