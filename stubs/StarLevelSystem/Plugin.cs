// Stand-in for the StarLevelSystem mod (creature star levels): its plug-in, which BossKillScaling looks up.
using BepInEx;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "0.9.0")]
    public class StarLevelSystem : BaseUnityPlugin { }
}
