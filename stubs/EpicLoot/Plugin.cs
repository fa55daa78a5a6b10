// Stand-in for the EpicLoot mod: its plug-in, its settings, what it hooks in the game (a character's or
// a ragdoll's loot hands the kill to EpicLootDropsHelper) and the rules on which items can be magic.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    /// <summary>
    /// Binds the item-gating setting and hooks three game methods with Harmony. A non-player
    /// character's death, or a ragdoll loot spawn whose network data holds a character name, goes
    /// to EpicLootDropsHelper. An item can be magic only if it has a listed type and is neither
    /// magic nor unidentified.
    /// </summary>
    public enum GatedItemTypeMode { None, BossKillUnlocksCurrentBiomeItems }

    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.11.4")]
    public class EpicLoot : BaseUnityPlugin
    {
        private static ConfigEntry<GatedItemTypeMode> _gatedItemTypeMode;

        private void Awake()
        {
            _gatedItemTypeMode = Config.Bind("Balance", "Item Drop Limits", GatedItemTypeMode.BossKillUnlocksCurrentBiomeItems,
                "Items gated behind a boss drop only once that boss is dead; None = no gating.");
            var harmony = new Harmony("randyknapp.mods.epicloot");
            harmony.Patch(AccessTools.Method(typeof(CharacterDrop), "OnDeath"), postfix: new HarmonyMethod(typeof(EpicLoot), nameof(CharacterDeath)));
            harmony.Patch(AccessTools.Method(typeof(Ragdoll), "SpawnLoot"), postfix: new HarmonyMethod(typeof(EpicLoot), nameof(RagdollLoot)));
            harmony.Patch(AccessTools.Method(typeof(Piece), "DropResources"), postfix: new HarmonyMethod(typeof(CraftingV2.EnchantingTableUpgrades), "RefundTable"));
            MagicItemEffects.Shards.LuckyLoot.Bind(Config, harmony);
        }

        private static void CharacterDeath(CharacterDrop __instance, Character ___m_character)
        {
            if (___m_character != null && !___m_character.IsPlayer())
                EpicLootDropsHelper.OnCharacterDeath(Utils.GetPrefabName(___m_character.gameObject), ___m_character.GetLevel(), ___m_character.GetCenterPoint(), true);
        }

        private static void RagdollLoot(ZNetView ___m_nview, Vector3 center)
        {
            ZDO zdo = ___m_nview?.GetZDO();
            string name = zdo?.GetString("characterName", "");
            if (!string.IsNullOrEmpty(name)) EpicLootDropsHelper.OnCharacterDeath(Utils.GetPrefabName(name), zdo.GetInt("level", 1), center, true);
        }

        public static GatedItemTypeMode GetGatedItemTypeMode() => _gatedItemTypeMode.Value;

        public static bool IsAllowedMagicItemType(ItemDrop.ItemData item) => item.m_shared.m_itemType is
            ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs
            or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Bow
            or ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Shield
            or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Attach_Atgeir;

        /// <summary>An item of an allowed type that is neither magic nor unidentified yet.</summary>
        public static bool CanBeMagicItem(ItemDrop.ItemData item) => item != null && IsAllowedMagicItemType(item) && !item.IsMagic() && !item.IsUnidentified();
    }
}
