// Stand-in for the Jotunn library mod: its plug-in, which the mods depend on, and the attributes they set on
// their settings. Jotunn's own work (server sync of admin-only settings) is not part of the stand-in.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.24.3";
    }
}

namespace Jotunn.Utils
{
    /// <summary>Declares how a mod's version must match the server's; here it only gives the namespace the mods import.</summary>
    public enum CompatibilityLevel { NotEnforced }
}

/// <summary>Tags that settings managers read from a setting's description.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
