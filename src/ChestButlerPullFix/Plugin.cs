/*
 * When ChestButler is loaded, this plugin patches it through Harmony for two purposes. Before
 * either pull entry point runs, a prefix claims network ownership of the destination chest. For
 * the NoCrafty feature, BeginPlan and EndPlan bracket Organizer.BuildPlan, so the GetSpec postfix
 * records containers by ZDO uid only during a plan and marks flagged ones ManualOnly. The Plan
 * prefix then maps planner chests back to those containers and sets ExcludedAsSource on flagged
 * ones. The first reflection failure turns NoCrafty support off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ChestButlerPullFix;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("eksolutions.chestbutler", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin {
  public const string GUID = "dordaren.chestbutlerpullfix";
  public const string NAME = "ChestButlerPullFix";
  public const string VERSION = "1.1.0";

  private static ConfigEntry<bool> Enabled;
  private static ConfigEntry<bool> Verbose;
  private static ManualLogSource Log;
  private static bool _loggedException;
  private static ConfigEntry<bool> Respect;
  private static bool NoCraftyReady, Planning;
  private static readonly Dictionary<string, Container> Known = new();
  private static readonly FieldInfo NView = AccessTools.Field(typeof(Container), "m_nview");
  /// <summary>
  /// Key under which the NoCrafty flag is read as a bool from each container's ZDO.
  /// </summary>
  private static readonly int NoCrafty = "AzuCraftyBoxes_NoCrafty".GetStableHashCode();
  /// <summary>
  /// Reflected ChestButler members, looked up in Awake; NoCraftyReady is set only after all are
  /// found and patched.
  /// </summary>
  private static FieldInfo ManualOnly, Chests, Uid, ExcludedAsSource;

  /// <summary>
  /// A null container, view or ZDO gives null, and null == true is false, so any missing link
  /// counts as unmarked.
  /// </summary>
  private static bool Marked(Container c)
      => c != null && ((ZNetView) NView.GetValue(c))?.GetZDO()?.GetBool(NoCrafty, false) == true;

  /// <summary>
  /// Postfix on Filters.GetSpec(Container): __0 is the container argument and __result the returned
  /// spec.
  /// </summary>
  private static void Spec(Container __0, object __result) {
    if (!NoCraftyReady || !Respect.Value || __0 == null || __result == null) return;
    try {
      var zdo = ((ZNetView) NView.GetValue(__0))?.GetZDO();
      // Filled only inside BuildPlan, so Plan can turn a chest's UidKey string back into its
      // Container.
      if (Planning && zdo != null) Known[zdo.m_uid.ToString()] = __0;
      if (Marked(__0)) ManualOnly.SetValue(__result, true);
    } catch (Exception e) {
      DisableNoCrafty(e);
    }
  }

  /// <summary>
  /// BeginPlan is the prefix and EndPlan the finalizer for BuildPlan; the finalizer runs even when
  /// BuildPlan throws, so Planning never stays true and no container outlives its plan.
  /// </summary>
  private static void BeginPlan() { Known.Clear(); Planning = true; }
  private static void EndPlan() { Planning = false; Known.Clear(); }

  /// <summary>
  /// Prefix on OrganizePlanner.Plan, where __0 is the PlannerInput. UidKey must equal the
  /// m_uid.ToString() recorded in Spec; a chest with no recorded container is left unchanged.
  /// </summary>
  private static void Plan(object __0) {
    if (!NoCraftyReady || !Respect.Value) return;
    try {
      foreach (var chest in (IEnumerable) Chests.GetValue(__0))
        if (Known.TryGetValue((string) Uid.GetValue(chest), out var c) && Marked(c))
          ExcludedAsSource.SetValue(chest, true);
    } catch (Exception e) {
      DisableNoCrafty(e);
    }
  }

  private static void DisableNoCrafty(Exception e) {
    // Acts at most once: afterwards Spec and Plan return early, so a broken target logs one
    // warning, not one per call.
    if (!NoCraftyReady) return;
    NoCraftyReady = false;
    Known.Clear();
    Log.LogWarning("NoCrafty support disabled: " + e.Message);
  }

  private void Awake() {
    Log = Logger;
    Respect = Config.Bind("NoCrafty", "Respect", true,
        "Exclude AzuCraftyBoxes marked chests as sorting targets and Organize sources; gathering remains allowed.");
    Enabled = Config.Bind("PullFix", "Enabled", true,
      "Claim ownership of the destination chest before a ChestButler pull so the pulled items are saved; prevents item loss when another player owned the chest.");
    Verbose = Config.Bind("PullFix", "Verbose", false,
      "Log each destination chest ownership claim.");

    // ChestButler is a soft dependency, so without it the plugin loads and patches nothing.
    if (!Chainloader.PluginInfos.ContainsKey("eksolutions.chestbutler")) {
      Log.LogInfo("ChestButlerPullFix: ChestButler is not loaded; skipping pull fixes.");
      return;
    }

    var butlerAssembly = Chainloader.PluginInfos["eksolutions.chestbutler"].Instance.GetType().Assembly;
    var pullerStorageType = butlerAssembly.GetType("ChestButler.Core.PullerStorage");
    var pullerType = butlerAssembly.GetType("ChestButler.Core.Puller");
    var pullStorageMethod = AccessTools.Method(pullerStorageType, "Pull");
    var pullInMethod = AccessTools.Method(pullerType, "PullInto");
    var harmony = new Harmony(GUID);

    // NoCrafty filter
    try {
      // Every member is resolved and checked before the first patch, so a missing one aborts
      // without patching anything.
      var filters = butlerAssembly.GetType("ChestButler.Core.Filters");
      var spec = AccessTools.Method(filters, "GetSpec", [typeof(Container)]);
      var buildPlan = AccessTools.Method(butlerAssembly.GetType("ChestButler.Core.Organizer"), "BuildPlan");
      var plan = AccessTools.Method(butlerAssembly.GetType("ChestButler.Core.OrganizePlanner"), "Plan");
      ManualOnly = AccessTools.Field(butlerAssembly.GetType("ChestButler.Core.FilterSpec"), "ManualOnly");
      Chests = AccessTools.Field(butlerAssembly.GetType("ChestButler.Core.PlannerInput"), "Chests");
      Uid = AccessTools.Field(butlerAssembly.GetType("ChestButler.Core.ChestView"), "UidKey");
      ExcludedAsSource = AccessTools.Field(butlerAssembly.GetType("ChestButler.Core.ChestView"), "ExcludedAsSource");
      // NView is checked too, because Marked and Spec read the container's m_nview through it.
      if (spec == null || buildPlan == null || plan == null || ManualOnly == null || Chests == null || Uid == null || ExcludedAsSource == null || NView == null)
        throw new MissingMemberException("NoCrafty reflection targets");
      harmony.Patch(buildPlan,
        prefix: new HarmonyMethod(typeof(Plugin), nameof(BeginPlan)),
        finalizer: new HarmonyMethod(typeof(Plugin), nameof(EndPlan)));
      harmony.Patch(spec, postfix: new HarmonyMethod(typeof(Plugin), nameof(Spec)));
      harmony.Patch(plan, prefix: new HarmonyMethod(typeof(Plugin), nameof(Plan)));
      NoCraftyReady = true;
    } catch (Exception e) {
      Log.LogWarning("NoCrafty support disabled: " + e.Message);
    }

    // The same prefix serves both pull methods; Harmony binds its dest parameter by name to the
    // patched method's argument.
    var claimDestPrefix = new HarmonyMethod(typeof(Plugin), nameof(ClaimDest));
    var patched = new List<string>();

    if (pullStorageMethod == null) {
      Log.LogWarning("ChestButler.Core.PullerStorage.Pull not found; skipping patch.");
    } else {
      harmony.Patch(pullStorageMethod, prefix: claimDestPrefix);
      patched.Add("ChestButler.Core.PullerStorage.Pull");
    }

    if (pullInMethod == null) {
      Log.LogWarning("ChestButler.Core.Puller.PullInto not found; skipping patch.");
    } else {
      harmony.Patch(pullInMethod, prefix: claimDestPrefix);
      patched.Add("ChestButler.Core.Puller.PullInto");
    }

    Log.LogInfo(NAME + " " + VERSION + " loaded. Patched: " +
      (patched.Count == 0 ? "none" : string.Join(", ", patched)) + ".");
  }

  /// <summary>
  /// The prefix returns void, so the original pull always runs after it, whether or not the claim
  /// succeeded.
  /// </summary>
  private static void ClaimDest(Container dest) {
    try {
      if (!Enabled.Value) return;
      if (dest == null) return;
      ZNetView nview = (ZNetView) NView.GetValue(dest);
      if (nview == null || !nview.IsValid()) return;
      if (!nview.IsOwner()) {
        nview.ClaimOwnership();
        if (Verbose.Value)
          Log.LogInfo("Claimed destination chest ownership before ChestButler pull.");
      }
    } catch (Exception e) {
      // Only the first failure is logged, with the full exception; later ones are swallowed
      // silently.
      if (!_loggedException) {
        _loggedException = true;
        Log.LogWarning(string.Format("ChestButler destination ownership claim failed: {0}", e));
      }
    }
  }
}
