// Stand-in for the StarLevelSystem mod (creature star levels): its plug-in, the level selection that picks a
// creature's level from its settings and its distance ring, and the enemy HUD's star icons.
using System;
using System.Collections.Generic;
using BepInEx;
using StarLevelSystem.modules.UI;
using UnityEngine;
using UnityEngine.UI;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "0.9.0")]
    public class StarLevelSystem : BaseUnityPlugin { }

    public static class DataObjects
    {
        public class CreatureSpecificSetting
        {
            /// <summary>The creature's own highest level; -1 = none.</summary>
            public int CreatureMaxLevelOverride { get; set; } = -1;
        }

        public class BiomeSpecificSetting
        {
            public int BiomeMaxLevel { get; set; } = 6;
        }
    }

    public static class DistanceScaleSystem
    {
        /// <summary>Width of each ring around the world centre, in metres.</summary>
        public const float RingWidth = 1000f;

        public static int GetCurrentRingLevel(Vector3 position) =>
            (int)(Math.Sqrt(position.x * position.x + position.z * position.z) / RingWidth);
    }

    public static class LevelSelection
    {
        /// <summary>
        /// A level the creature's ZDO holds stays; an override above zero is taken; otherwise one star per ring
        /// out from the centre, up to the creature's highest level.
        /// </summary>
        public static int DetermineLevel(Character character, ZDO cZDO, DataObjects.CreatureSpecificSetting creature_settings,
            DataObjects.BiomeSpecificSetting biome_settings, Heightmap.Biome biome, int leveloverride, bool firstSpawn)
        {
            int stored = cZDO?.GetInt(ZDOVars.s_level, 0) ?? 0;
            if (stored > 0) return stored;
            if (leveloverride > 0) return leveloverride;
            int max = GetMaxCreatureLevel(character, creature_settings, biome_settings, biome, null);
            return Math.Max(1, Math.Min(max, 1 + DistanceScaleSystem.GetCurrentRingLevel(character.transform.position)));
        }

        /// <summary>The creature's own highest level where it has one, else its biome's.</summary>
        public static int GetMaxCreatureLevel(Character character, DataObjects.CreatureSpecificSetting creature_settings,
            DataObjects.BiomeSpecificSetting biome_settings, Heightmap.Biome biome, bool? isBoss)
        {
            if (creature_settings != null && creature_settings.CreatureMaxLevelOverride > -1) return creature_settings.CreatureMaxLevelOverride;
            return (biome_settings ?? new DataObjects.BiomeSpecificSetting()).BiomeMaxLevel;
        }
    }
}

namespace StarLevelSystem.modules.UI
{
    public static class UIHudControl
    {
        public class StarLevelHud
        {
            /// <summary>The star icon of each level from 2 to 6.</summary>
            public Dictionary<int, GameObject> Starlevel = new Dictionary<int, GameObject>();
            /// <summary>One star with the number of stars beside it, for levels above 6.</summary>
            public GameObject StarLevelN;
            public Text StarLevelNText;
        }

        public static Dictionary<ZDOID, StarLevelHud> characterExtendedHuds = new Dictionary<ZDOID, StarLevelHud>();

        /// <summary>Shows the character's stars: one icon per star up to five, above that one star and the number.</summary>
        public static void UpdateHudForAllLevels(EnemyHud.HudData hud)
        {
            ZDOID id = hud.m_character.GetZDOID();
            if (!characterExtendedHuds.TryGetValue(id, out StarLevelHud extended))
            {
                var root = new GameObject("StarLevels");
                extended = new StarLevelHud { StarLevelN = new GameObject("StarLevelN", typeof(Text)) };
                extended.StarLevelN.transform.SetParent(root.transform);
                extended.StarLevelNText = extended.StarLevelN.GetComponent<Text>();
                for (int level = 2; level <= 6; level++)
                {
                    extended.Starlevel[level] = new GameObject("Star" + level);
                    extended.Starlevel[level].transform.SetParent(root.transform);
                }
                characterExtendedHuds[id] = extended;
            }
            int current = hud.m_character.GetLevel();
            foreach (KeyValuePair<int, GameObject> icon in extended.Starlevel) icon.Value.SetActive(current <= 6 && icon.Key <= current);
            extended.StarLevelN.SetActive(current > 6);
            extended.StarLevelNText.text = (current - 1).ToString();
        }
    }
}
