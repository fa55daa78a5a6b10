using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the stand-in world and loads every plug-in once per run, as the example does.</summary>
    public sealed class Host
    {
        /// <summary>
        /// Static and locked because plug-ins may write from other threads, and tests read it
        /// through Log.
        /// </summary>
        private static readonly StringBuilder Output = new StringBuilder();

        public Host()
        {
            // Each run gets a fresh config folder, so no .cfg from an earlier run is read.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "valheim-mods-tests-" + Guid.NewGuid().ToString("N"));
            // Installed before the plug-ins load so their start-up output is captured.
            System.Console.SetOut(new Tee(System.Console.Out));
            // A server whose ProgressionLoot settings still hold the previous defaults.
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "dordaren.gatedlootunidentified.cfg"), "[ProgressionLoot]\n" +
                "Unlocks = Epic:defeated_eikthyr:Eikthyr,Legendary:defeated_gdking:gd_king,Mythic:defeated_bonemass:Bonemass,Ancient:defeated_goblinking:GoblinKing\n" +
                "BossFloors = Eikthyr:Epic:0.10,gd_king:Legendary:0.05,Bonemass:Legendary:0.07,Dragon:Legendary:0.10,GoblinKing:Legendary:0.15,SeekerQueen:Legendary:0.20,Fader:Legendary:0.50\n");
            // A client whose missing-cost tint an admin set, as BepInEx writes a colour.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "dordaren.enchanttablechestfix.cfg"), "[CostLabels]\nMissingIconTint = 336699FF\n");
            // The world must exist before the Chainloader runs the plug-ins' Awake. LoadLog is
            // taken once loading has finished.
            StandInWorld.Start(Prefabs(), "Tester");
            Chainloader.Start(AppContext.BaseDirectory);
            Terminal.InitTerminal();
            LoadLog = Log;
        }

        /// <summary>What was logged while the plug-ins loaded.</summary>
        public static string LoadLog { get; private set; }

        private static GameObject[] Prefabs()
        {
            GameObject sword = StandInWorld.NewPrefab("SwordIron", typeof(ItemDrop));
            sword.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData
                { m_name = "$item_sword_iron", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon };
            GameObject greydwarf = StandInWorld.NewPrefab("Greydwarf", typeof(ZNetView), typeof(Character), typeof(CharacterDrop));
            return new[] { sword, greydwarf };
        }

        /// <summary>A loaded plug-in's setting, as its Awake bound it.</summary>
        public static ConfigEntry<T> Setting<T>(string guid, string section, string key) =>
            Chainloader.PluginInfos[guid].Instance.Config.Bind(section, key, default(T));

        /// <summary>Everything the mods and the loader have logged so far.</summary>
        public static string Log
        {
            get { lock (Output) return Output.ToString(); }
        }

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _inner;
            public Tee(TextWriter inner) => _inner = inner;
            public override Encoding Encoding => _inner.Encoding;

            /// <summary>
            /// TextWriter sends its other Write overloads through Write(char), so this one override
            /// captures everything.
            /// </summary>
            public override void Write(char value)
            {
                lock (Output) Output.Append(value);
                _inner.Write(value);
            }
        }
    }

    /// <summary>
    /// One Host is shared by every test in the "World" collection.
    /// </summary>
    [CollectionDefinition("World")]
    public sealed class WorldCollection : ICollectionFixture<Host> { }
}
