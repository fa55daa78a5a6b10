/*
 * Adds configured items to the stock that traders offer. The Items string is parsed lazily into
 * Rules on the first GetAvailableItems call after a setting change, or after ObjectDB is replaced.
 * The postfix then appends each matching rule's prebuilt TradeItem to the returned list. Rules
 * whose global key is unset are skipped, as are prefabs the trader already sells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TraderStock;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency(Jotunn.Main.ModGuid)]
public class Plugin : BaseUnityPlugin {
  public const string GUID = "dordaren.traderstock";
  public const string NAME = "TraderStock";
  public const string VERSION = "1.0.0";

  private static ConfigEntry<bool> Enabled;
  private static ConfigEntry<string> Items;
  private static Plugin Instance;
  private static bool Dirty = true;
  private static ObjectDB CachedDb;
  private static readonly List<Rule> Rules = [];
  /// <summary>
  /// Never cleared, so a bad entry warns only once even across reparses.
  /// </summary>
  private static readonly HashSet<string> Warnings = new(StringComparer.Ordinal);

  private sealed class Rule {
    internal string Trader;
    internal Trader.TradeItem Item;
  }

  /// <summary>
  /// IsAdminOnly lets the config-sync layer treat the entry as admin-controlled.
  /// </summary>
  private static ConfigDescription AdminOnly(string description) {
    return new ConfigDescription(description,
      null,
      new ConfigurationManagerAttributes {IsAdminOnly = true});
  }

  private void Awake() {
    Instance = this;
    Enabled = Config.Bind("Stock",
      "Enabled",
      true,
      AdminOnly("Enable additional trader stock. Server-synced."));
    Items = Config.Bind("Stock",
      "Items",
      "$npc_bogwitch:SerpentScale:1:300",
      AdminOnly(
        "Server-synced stock: trader:itemPrefab:stack:price[:requiredGlobalKey], separated by ;. Trader matches its localization token or prefab name, case-insensitively. Stack must be positive; price must be nonnegative."));
    // Only marks Rules stale; resolving prefabs needs ObjectDB, so parsing waits for the next
    // trader query.
    Items.SettingChanged += (_, _) => {
      Dirty = true;
      Rules.Clear();
    };

    new Harmony(GUID).CreateClassProcessor(typeof(AvailableItemsPatch)).Patch();
    Logger.LogInfo(NAME + " " + VERSION + " loaded.");
  }

  private static void Warn(string entry, string reason) {
    if (Warnings.Add(entry))
      Instance.Logger.LogWarning("Ignoring stock entry '" + entry + "': " + reason + ".");
  }

  /// <summary>
  /// Dirty is cleared first, so bad entries are not reparsed on every call. Example:
  /// "$npc_bogwitch:SerpentScale:1:300" gives trader "$npc_bogwitch", stack 1, price 300 and an
  /// empty key.
  /// </summary>
  private static void ParseRules(ObjectDB db) {
    Rules.Clear();
    CachedDb = db;
    Dirty = false;

    foreach (var raw in (Items.Value ?? "").Split(';')) {
      var entry = raw.Trim();
      if (entry.Length == 0) continue;

      // Because the entry is split on ':', a required global key cannot contain ':'.
      var parts = entry.Split(':');
      for (var i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();

      int stack, price;
      if ((parts.Length != 4 && parts.Length != 5)
          || parts[0].Length == 0
          || parts[1].Length == 0
          || !int.TryParse(parts[2], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out stack)
          || stack <= 0
          || !int.TryParse(parts[3], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out price)
          || price < 0) {
        Warn(entry, "expected trader:itemPrefab:positiveStack:nonnegativePrice[:requiredGlobalKey]");
        continue;
      }

      var prefab = db.GetItemPrefab(parts[1]);
      var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
      // Unity's overloaded bool treats a destroyed or missing ItemDrop as false.
      if (!drop) {
        Warn(entry, "unknown item prefab '" + parts[1] + "'");
        continue;
      }

      // One TradeItem per rule; the same instance is appended on every call for every matching
      // trader.
      Rules.Add(new Rule {
        Trader = parts[0],
        Item = new Trader.TradeItem {
          m_prefab = drop,
          m_stack = stack,
          m_price = price,
          m_requiredGlobalKey = parts.Length == 5 ? parts[4] : "",
          m_buyPlayerEffects = new EffectList()
        }
      });
    }
  }

  [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
  private static class AvailableItemsPatch {
    private static void Postfix(Trader __instance, List<Trader.TradeItem> __result) {
      // Stock is added only on a client with a local player.
      if (!Enabled.Value || !Player.m_localPlayer) return;

      var db = ObjectDB.instance;
      if (!db) return;
      // Prefab references belong to a specific ObjectDB, so a different instance forces a reparse.
      if (Dirty || !ReferenceEquals(CachedDb, db)) ParseRules(db);

      // The prefab name is computed at most once per call, and only if some rule misses m_name.
      string runtimeName = null;
      foreach (var rule in Rules) {
        if (!string.Equals(rule.Trader, __instance.m_name, StringComparison.OrdinalIgnoreCase)) {
          runtimeName ??= Utils.GetPrefabName(__instance.gameObject);
          if (!string.Equals(rule.Trader, runtimeName, StringComparison.OrdinalIgnoreCase)) continue;
        }

        var item = rule.Item;
        if (!string.IsNullOrEmpty(item.m_requiredGlobalKey)
            && !ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))
          continue;

        // Matching is by prefab reference, so neither the trader's own stock nor an earlier rule
        // is duplicated; the first rule for a prefab wins.
        var alreadyOffered = false;
        foreach (var offer in __result) {
          if (offer.m_prefab == item.m_prefab) {
            alreadyOffered = true;
            break;
          }
        }
        if (!alreadyOffered) __result.Add(item);
      }
    }
  }
}
