/*
 * Adds a Harmony prefix to Player.HaveRequirements so that, during discovery checks, a recipe
 * counts as met from a DLC check and Player.HaveRequirementItems alone. Awake binds the two config
 * entries and installs the patch, and the prefix reads those entries on every call. Reflection
 * handles to Player methods are resolved once and invoked per call. Any exception makes the prefix
 * hand control back to the original method.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RecipeDiscovery
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dordaren.recipediscovery";
        public const string NAME = "RecipeDiscovery";
        public const string VERSION = "1.0.0";

        private static ConfigEntry<bool> IgnoreStationLevel;
        private static ConfigEntry<bool> Verbose;

        private static ManualLogSource Log;
        /// <summary>
        /// Set after the first caught exception, so later failures fall back silently instead of
        /// logging on every call.
        /// </summary>
        private static bool _loggedException;
        /// <summary>
        /// Resolved once at type load; if the lookup yields null, Invoke throws inside the prefix's
        /// try block and the original method runs.
        /// </summary>
        private static readonly MethodInfo HaveRequirementItems =
            AccessTools.Method(typeof(Player), "HaveRequirementItems",
                new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
        private static readonly MethodInfo KnowStationLevel =
            AccessTools.Method(typeof(Player), "KnowStationLevel");

        private void Awake()
        {
            Log = Logger;
            IgnoreStationLevel = Config.Bind("Discovery", "IgnoreStationLevel", true,
                "Learn a recipe as soon as all its ingredients are known materials, even if "
                + "you have not yet seen the required crafting station level. "
                + "Crafting still requires the real station.");
            Verbose = Config.Bind("Discovery", "Verbose", false,
                "Log each recipe learned through this rule.");

            var target = AccessTools.Method(typeof(Player),
                "HaveRequirements", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
            // Without this exact overload the plugin still loads but changes nothing.
            if (target == null)
            {
                Log.LogWarning("Player.HaveRequirements(Recipe, bool, int, int) not found; "
                               + "skipping recipe discovery patch.");
            }
            else
            {
                new Harmony(GUID).Patch(target,
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(Prefix)));
            }

            Log.LogInfo($"{NAME} {VERSION} loaded.");
        }

        private static bool Prefix(Player __instance, Recipe recipe, bool discover,
            int qualityLevel, int amount, ref bool __result)
        {
            // Returning true runs the original method unchanged, so non-discovery calls and a
            // disabled option keep vanilla behaviour.
            if (!discover || !IgnoreStationLevel.Value)
            {
                return true;
            }

            try
            {
                string dlc = recipe.m_item.m_itemData.m_shared.m_dlc;
                // An empty DLC string means no DLC requirement; a named DLC that is not installed
                // blocks discovery.
                if (dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(dlc))
                {
                    __result = false;
                }
                else
                {
                    __result = (bool)HaveRequirementItems.Invoke(__instance,
                        new object[] { recipe, discover, qualityLevel, amount });
                }

                // Only logs recipes whose station level the player does not yet know, which are
                // the ones this rule let through.
                if (Verbose.Value && __result && recipe.m_craftingStation != null
                    && !(bool)KnowStationLevel.Invoke(__instance,
                        new object[] { recipe.m_craftingStation.m_name, recipe.m_minStationLevel }))
                {
                    Log.LogInfo($"Learned {recipe.m_item.m_itemData.m_shared.m_name} before "
                        + $"seeing {recipe.m_craftingStation.m_name} "
                        + $"level {recipe.m_minStationLevel}");
                }

                // False skips the original method, so the __result set above is what the caller
                // sees.
                return false;
            }
            catch (System.Exception ex)
            {
                if (!_loggedException)
                {
                    _loggedException = true;
                    Log.LogWarning($"Recipe discovery failed; falling back to vanilla: {ex}");
                }
                return true;
            }
        }
    }
}
