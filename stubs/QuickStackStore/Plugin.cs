// Stand-in for the QuickStackStore mod (store and take-all buttons): its plug-in, which RepairPriority looks up.
using BepInEx;

namespace QuickStackStore
{
    [BepInPlugin("goldenrevolver.quick_stack_store", "QuickStackStore", "1.4.0")]
    public class QuickStackStorePlugin : BaseUnityPlugin { }
}
