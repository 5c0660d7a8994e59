namespace ValheimHUD;

/// <summary>
/// Dispatcher over the attribute-mod compats. The first supported mod
/// found active supplies the player level, progress, available points
/// and the attribute screen.
/// </summary>
internal static class Levels
{
    /// <summary>
    /// Every method below repeats this order of preference; keep them matched so level, points and
    /// screen all come from the same mod.
    /// </summary>
    public static bool Active =>
        LevelingCompat.Active || EpicMmoCompat.Active || PovCompat.Active;

    public static bool TryGet(Player p, out int level, out float progress)
    {
        if (LevelingCompat.Active)
            return LevelingCompat.TryGet(p, out level, out progress);
        if (EpicMmoCompat.Active)
            return EpicMmoCompat.TryGet(out level, out progress);
        // Reached whenever neither earlier mod is active, so call these only when Active is true.
        return PovCompat.TryGet(out level, out progress);
    }

    public static int AvailablePoints(Player p)
    {
        if (LevelingCompat.Active) return LevelingCompat.AvailablePoints(p);
        if (EpicMmoCompat.Active) return EpicMmoCompat.AvailablePoints();
        return PovCompat.AvailablePoints();
    }

    public static void OpenAttributes()
    {
        if (LevelingCompat.Active) { LevelingCompat.OpenAttributes(); return; }
        if (EpicMmoCompat.Active) { EpicMmoCompat.OpenAttributes(); return; }
        PovCompat.OpenTree();
    }
}
