// Stand-in for the MultiUserChest mod (chests open to several players at once): its plug-in, which EnchantTableChestFix looks up.
using BepInEx;

namespace MultiUserChest
{
    [BepInPlugin("com.maxsch.valheim.MultiUserChest", "MultiUserChest", "0.6.0")]
    public class MultiUserChestPlugin : BaseUnityPlugin { }
}
