// Stand-in for the BepInEx mod loader's chainloader: finds the plug-ins in a folder's DLLs, orders them by
// their dependencies and starts each on the manager GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static GameObject _manager;

        /// <summary>Loads every plug-in found in the DLLs of <paramref name="pluginFolder"/>.</summary>
        public static void Start(string pluginFolder)
        {
            var found = new Dictionary<string, (Type Type, BepInPlugin Metadata)>();
            // Only the folder's top level is searched here, unlike BepInEx, which also searches
            // its subfolders.
            foreach (string file in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.Load(AssemblyName.GetAssemblyName(file)).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (Type type in types)
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata != null && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                        found[metadata.GUID] = (type, metadata);
                }
            }
            Log.LogMessage(found.Count + " plugins to load");
            _manager ??= new GameObject("BepInEx_Manager");
            var visiting = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid, found, visiting);
            Log.LogMessage("Chainloader startup complete");
        }

        private static bool Load(string guid, Dictionary<string, (Type Type, BepInPlugin Metadata)> found, HashSet<string> visiting)
        {
            if (PluginInfos.ContainsKey(guid)) return true;
            if (!found.TryGetValue(guid, out var plugin) || !visiting.Add(guid)) return false;
            // Only each dependency's GUID is checked here; its minimum version, and the plug-in's
            // incompatibility and process attributes, are ignored, whereas BepInEx checks them
            // before loading.
            foreach (BepInDependency dependency in plugin.Type.GetCustomAttributes<BepInDependency>())
            {
                bool loaded = Load(dependency.DependencyGUID, found, visiting);
                if (!loaded && (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                {
                    Log.LogError("Could not load [" + plugin.Metadata.Name + " " + plugin.Metadata.Version + "] because it has missing dependencies: " + dependency.DependencyGUID);
                    found.Remove(guid);
                    return false;
                }
            }
            Log.LogInfo("Loading [" + plugin.Metadata.Name + " " + plugin.Metadata.Version + "]");
            var info = new PluginInfo { Metadata = plugin.Metadata };
            PluginInfos[guid] = info;
            info.Instance = (BaseUnityPlugin)_manager.AddComponent(plugin.Type);
            return true;
        }
    }
}
