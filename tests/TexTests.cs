/*
 * Checks texture loading in Tex. User PNGs in the textures folder replace the shipped defaults,
 * broken files fall back to those defaults, and ExportDefaults copies the shipped set without
 * rewriting files that are unchanged. NewStart empties Tex's static caches so each test reads
 * files afresh. Each test deletes what it wrote and empties the caches again in finally.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimHUD.Tests;

public class TexTests : World
{
    // The textures are read once per game start: a new start is a new cache.
    static void NewStart()
    {
        // Clears every non-public static field that holds an IDictionary; the as-cast skips any
        // other kind of field.
        foreach (var f in typeof(Tex).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            (f.GetValue(null) as IDictionary)?.Clear();
    }

    static string Shipped
    {
        get
        {
            // Walks up from the test output folder to the first ancestor that has src/textures;
            // the shipped PNGs are there.
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "src", "textures"))) d = d.Parent;
            return Path.Combine(d.FullName, "src", "textures");
        }
    }

    [Fact]
    public void J30_a_png_in_textures_replaces_the_default_on_the_HUD()
    {
        var user = Path.Combine(Plugin.TexturesDir, "med_frame.png");
        File.WriteAllBytes(user, new Texture2D(200, 120).EncodeToPNG());
        try
        {
            NewStart();
            BootScene();
            // After a fresh boot, the HUD image using ValheimHUD_med_frame must take the user
            // file's 200×120 size.
            var img = UnityEngine.Object.FindObjectsOfType<Image>().First(i => i.sprite != null && i.sprite.name == "ValheimHUD_med_frame");
            Assert.Equal(new Vector2(200, 120), img.sprite.rect.size);
        }
        finally { File.Delete(user); NewStart(); }
    }

    [Fact]
    public void Tex_a_broken_user_png_gives_the_default_a_missing_name_null_and_each_border_its_sprite()
    {
        var user = Path.Combine(Plugin.TexturesDir, "ui_panel.png");
        // Three bytes are not a valid PNG, so loading falls back to the default file of the same
        // name.
        File.WriteAllBytes(user, new byte[] { 1, 2, 3 });
        try
        {
            NewStart();
            var a = Tex.GetSliced("ui_panel", new Vector4(8, 8, 8, 8));
            // The same name asked for with other borders must still get its own border values.
            var b = Tex.GetSliced("ui_panel", new Vector4(4, 5, 6, 7));
            var def = new Texture2D(2, 2);
            def.LoadImage(File.ReadAllBytes(Path.Combine(Plugin.DefaultTexturesDir, "ui_panel.png")));
            Assert.Equal(new Vector2(def.width, def.height), a.rect.size);
            Assert.Equal(new Vector4(8, 8, 8, 8), a.border);
            Assert.Equal(new Vector4(4, 5, 6, 7), b.border);
        }
        finally { File.Delete(user); NewStart(); }
        Assert.Null(Tex.Get("no_such_art"));
        // An unknown silhouette kind gives null with missing false; the known "helmet" kind sets
        // it true.
        Assert.Null(Tex.Silhouette("no_such_kind", out bool missing));
        Assert.False(missing);
        Assert.NotNull(Tex.Silhouette("helmet", out bool found));
        Assert.True(found);
    }

    [Fact]
    public void Export_writes_every_shipped_texture_and_leaves_unchanged_files_alone()
    {
        // Starts from an empty default folder, so every file has to be written.
        Directory.Delete(Plugin.DefaultTexturesDir, true);
        Tex.ExportDefaults();
        var names = Directory.GetFiles(Shipped, "*.png").Select(Path.GetFileName).ToList();
        Assert.NotEmpty(names);
        foreach (var n in names)
            Assert.Equal(File.ReadAllBytes(Path.Combine(Shipped, n)), File.ReadAllBytes(Path.Combine(Plugin.DefaultTexturesDir, n)));

        // The first export file is backdated and the second is overwritten with one byte. A second
        // export must restore the second file and leave the first file's write time unchanged,
        // showing it was not rewritten.
        string same = Path.Combine(Plugin.DefaultTexturesDir, names[0]), spoilt = Path.Combine(Plugin.DefaultTexturesDir, names[1]);
        var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(same, old);
        File.WriteAllBytes(spoilt, new byte[] { 9 });
        Tex.ExportDefaults();
        Assert.Equal(old, File.GetLastWriteTimeUtc(same));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Shipped, names[1])), File.ReadAllBytes(spoilt));
    }
}
