/*
 * Shows a progress bar for the player's current timed action and hides it when no action is
 * reported. A MiniBar holds both the fill and the localized action name, and Set is called
 * repeatedly with the player.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD;

/// <summary>Barra fina para ações que não terminam logo, com o nome da ação.</summary>
internal class ActionBar
{
    public RectTransform Root;

    private MiniBar _bar;
    private string _lastName;

    public static ActionBar Create(Transform parent)
    {
        var a = new ActionBar();
        a.Root = UI.Rect("BarraAcao", parent, 0, 0, 420, 46);
        a.Root.anchorMin = a.Root.anchorMax = a.Root.pivot = new Vector2(0.5f, 0);
        a._bar = MiniBar.Create(a.Root, "bar_fill_stamina", 0, 0, 420, 46, 20);
        return a;
    }

    public void Set(Player p)
    {
        string task = null;
        float frac = 0;
        try
        {
            // An exception from the game query forces frac to zero, which hides the bar below.
            p.GetActionProgress(ref task, ref frac);
        }
        catch { frac = 0; }
        bool show = frac > 0 && !string.IsNullOrEmpty(task);
        if (Root.gameObject.activeSelf != show) Root.gameObject.SetActive(show);
        if (!show) return;
        _bar.SetFill(frac);
        // The name is localized only when the action changes, so repeated calls for the same
        // action skip the lookup.
        if (task != _lastName)
        {
            _lastName = task;
            _bar.SetText(Localization.instance != null ? Localization.instance.Localize(task) : task);
        }
    }
}
