// Stand-in for the ChestButler mod (chest pulling and organizing): its plug-in, which ChestButlerPullFix looks up.
using BepInEx;

namespace ChestButler
{
    [BepInPlugin("eksolutions.chestbutler", "ChestButler", "1.0.0")]
    public class ChestButlerPlugin : BaseUnityPlugin { }
}
