using System.Text;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Xunit;
using Xunit.Abstractions;
namespace ValheimHUD.Tests;
public class HudScratch : HudWorld
{
    readonly ITestOutputHelper o;
    public HudScratch(ITestOutputHelper o) { this.o = o; }
    [Fact]
    public void HudScratch_rules()
    {
        Set(Plugin.LayoutMode, HudLayout.Barras);
        P.UseItem(null, Item("$item_raspberries"), false);
        P.UseItem(null, Item("$item_boar_meat_cooked"), false);
        P.SetGuardianPower("GP_Eikthyr"); P.StartGuardianPower();
        P.Damage(new HitData(10));
        Engine.Run(1);
        var r = C<Image>("Barras/Comidas/Comida_0/Anel"); var m = C<Image>("Barras/Comidas/Comida_1/Anel");
        o.WriteLine($"rasp ring {r.fillAmount} {r.color} meat {m.color} time {Txt("Barras/Comidas/Comida_0/Tempo")}");
        o.WriteLine($"gp {Txt("Barras/PoderGuardiao/Tempo")} fill {C<Image>("Barras/PoderGuardiao/Recarga").fillAmount} icon {C<Image>("Barras/PoderGuardiao/Icone").color} on {On("Barras/PoderGuardiao/Tempo")}");
        o.WriteLine($"trail {C<Image>("Barras/Barra_health/Rastro").enabled} {C<Image>("Barras/Barra_health/Rastro").fillAmount} fill {C<Image>("Barras/Barra_health/Cheio").fillAmount}");
        Engine.Run(120);
        o.WriteLine($"trail after 2s {C<Image>("Barras/Barra_health/Rastro").enabled} {C<Image>("Barras/Barra_health/Rastro").fillAmount}");
        P.GetFoods()[0].m_time = 59; Engine.Run(70);
        o.WriteLine($"rasp ring {r.fillAmount} {r.color} time {Txt("Barras/Comidas/Comida_0/Tempo")}");
        foreach (var n in new[]{"Rested","Wet","CorpseRun","Potion_health_minor","GP_Bonemass"}) P.GetSEMan().AddStatusEffect(n.GetStableHashCode());
        Engine.Run(1);
        foreach (Transform t in T("Efeitos")) o.WriteLine($"se {t.gameObject.activeSelf} {((RectTransform)t).anchoredPosition} {t.Find("Icone").GetComponent<Image>().sprite?.name} {t.Find("Tempo").GetComponent<TMP_Text>().text}");
        // stamina arc
        Set(Plugin.LayoutMode, HudLayout.Medalhao);
        P.UseStamina(30); Engine.Run(1);
        o.WriteLine($"stamina span {Span(Ring+"Cheio_med_fill_stamina")} st {P.GetStamina()}/{P.GetMaxStamina()} txt {Txt(Ring+"TextoStamina/Texto")}");
        // large map
        Minimap.instance.SetMapMode(Minimap.MapMode.Large); Engine.Run(1);
        o.WriteLine($"large: round {On("Minimapa")} small scale {Minimap.instance.m_smallRoot.transform.localScale}");
        Minimap.instance.SetMapMode(Minimap.MapMode.Small); Engine.Run(1);
        o.WriteLine($"small: round {On("Minimapa")} small scale {Minimap.instance.m_smallRoot.transform.localScale}");
        // pins restore
        var pr = Minimap.instance.m_pinRootSmall;
        Set(Plugin.MapEnabled, false);
        o.WriteLine($"pins {pr.parent.name} idx {pr.GetSiblingIndex()} size {pr.sizeDelta} pos {pr.anchoredPosition} anchors {pr.anchorMin} {pr.anchorMax} scale {pr.localScale}");
        // quick ammo equipped
        var inv = P.GetInventory(); var arrows = Item("$item_arrow_wood");
        inv.MoveItemToThis(inv, arrows, arrows.m_stack, 0, ExtraSlots.QuickRow);
        P.EquipItem(arrows); Engine.Run(1);
        o.WriteLine($"ammo frame {T("Hotbar/Rapidos").GetChild(0).GetComponent<Image>().sprite.name} equipped {arrows.m_equipped} pos {arrows.m_gridPos}");
        // still portrait with gear change
        int renders = 0;
        Camera.CameraCallback count = c => { if (c.name == "ValheimHUD_PortraitCam") renders++; };
        Camera.onPostRender += count;
        Set(Plugin.LayoutMode, HudLayout.Barras); Set(Plugin.PortraitStill, true); Engine.Run(300);
        o.WriteLine($"still renders {renders}"); renders = 0;
        P.EquipItem(Item("$item_helmet_leather")); Engine.Run(300);
        o.WriteLine($"after gear renders {renders}");
        Camera.onPostRender -= count;
    }
}
