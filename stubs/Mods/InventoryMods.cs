// Stand-in for AzuExtendedPlayerInventory and GlitnirInventory: only their plugin GUIDs, which is all ValheimHUD reads of them.
using BepInEx;

namespace AzuExtendedPlayerInventory
{
    [BepInPlugin("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "1.4.0")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin { }
}

namespace GlitnirInventory
{
    [BepInPlugin("glitnir.inventory", "GlitnirInventory", "1.0.0")]
    public class GlitnirInventoryPlugin : BaseUnityPlugin { }
}
