// Stand-in for the AzuCraftyBoxes mod (crafting from nearby chests): its plug-in, which EnchantTableChestFix looks up.
using BepInEx;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.8.0")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin { }
}
