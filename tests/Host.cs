/*
 * Loads the plug-in once for the whole test run in a static constructor, and gives tests helpers
 * to change settings, place valuable volumes and play a level. Every setting changed through Set
 * is recorded in Restore. NewLevel, which LevelTest's constructor calls before each test, undoes
 * them, so tests stay apart only if they change settings through Set. Parallel runs are turned off
 * because the console output, the plug-in, its managers and the Photon and SemiFunc flags are all
 * shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REPO_All_Shop_Items_in_Level.Tests
{
    // Loads the plug-in once per test run, as BepInEx does, and plays the game's part on the stand-ins.
    internal static class Host
    {
        /// <summary>
        /// Collects everything written to the console; Log reads it and NewLevel empties it.
        /// </summary>
        private static readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// Undo actions, in the order the settings were changed.
        /// </summary>
        private static readonly List<Action> Restore = new List<Action>();
        /// <summary>
        /// Root objects that NewLevel must not destroy.
        /// </summary>
        private static readonly GameObject[] Kept;
        internal static readonly Plugin Plugin;
        internal static readonly StatsManager Stats;
        internal static readonly RunManager Run;
        internal static readonly string LoadLog, LoadedSettings;

        static Host()
        {
            // Each run gets a new config folder, so no settings file from another run is read.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(Paths.ConfigPath);
            string settingsFile = Path.Combine(Paths.ConfigPath, MyPluginInfo.PLUGIN_GUID + ".cfg");
            // One value is saved before load so that LoadTests can check that a value already in
            // the file is kept, not replaced by its default.
            File.WriteAllText(settingsFile, "[4_Announce]\nAnnounceValueThreshold = 4000\n");
            // Redirected before the plug-in is created, so its load messages land in Output.
            Console.SetOut(Output);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Stats = new GameObject("StatsManager").AddComponent<StatsManager>();
            Run = new GameObject("RunManager").AddComponent<RunManager>();
            Kept = new[] { Plugin.gameObject, Stats.gameObject, Run.gameObject };
            // Two items share the label Cart and one has the label [=]; LoadTests checks the
            // setting keys made from these labels and names.
            AddItem("Item Upgrade Health", "Health Upgrade", SemiFunc.itemType.item_upgrade, 1000);
            AddItem("Item Upgrade Energy", "Energy Upgrade", SemiFunc.itemType.item_upgrade, 4000);
            AddItem("Item Drone Battery", "Drone", SemiFunc.itemType.drone, 2000);
            AddItem("Item Health Pack", "Health Pack", SemiFunc.itemType.healthPack, 500);
            AddItem("Item Orb", "Orb", SemiFunc.itemType.orb, 6000);
            AddItem("Item Cart Medium", "Cart", SemiFunc.itemType.cart, 3000);
            AddItem("Item Cart Small", "Cart", SemiFunc.itemType.cart, 1000);
            AddItem("Item Grenade", "[=]", SemiFunc.itemType.grenade, 800);
            // Runs up to 10 frames of 0.5 s and stops as soon as the log reports the category
            // sections, so LoadLog and LoadedSettings are read after that point.
            for (int frame = 0; frame < 10 && !Log.Contains("Category sections created"); frame++) PlayerLoop.RunFrame(0.5f);
            LoadLog = Log;
            LoadedSettings = File.ReadAllText(settingsFile);
        }

        /// <summary>
        /// Registers the item in Photon's resource cache under Items/ plus its name and in the
        /// stats item dictionary; the given value becomes valueMin.
        /// </summary>
        private static void AddItem(string name, string label, SemiFunc.itemType type, float value)
        {
            var prefab = GameObject.CreatePrefab(name);
            var item = new Item { name = name, itemName = label, itemType = type, value = new Value { valueMin = value }, prefab = new PrefabRef { Prefab = prefab } };
            prefab.AddComponent<ItemAttributes>().item = item;
            prefab.AddComponent<PhysGrabObject>();
            prefab.AddComponent<RoomVolumeCheck>();
            prefab.AddComponent<MapCustom>();
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            PhotonNetwork.ResourceCache["Items/" + name] = prefab;
            Stats.itemDictionary[name] = item;
        }

        internal static string Log => Output.ToString();

        // An empty singleplayer level: the settings a test changed are restored and every chance is 0.
        internal static void NewLevel()
        {
            // Undone newest first, so a setting changed twice ends at the value it had before its
            // first change.
            Restore.AsEnumerable().Reverse().ToList().ForEach(undo => undo());
            Restore.Clear();
            // Destroys every root object except the kept managers, inactive ones included, and
            // their children with them.
            foreach (Transform t in Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null && !Kept.Contains(t.gameObject)))
                Object.DestroyImmediate(t.gameObject);
            // Every registered item type gets chance 0, so a test spawns only the types it raises.
            // These go through Set, so they join Restore too.
            foreach (SemiFunc.itemType type in Stats.itemDictionary.Values.Select(i => i.itemType).Distinct()) Chance(type, 0);
            SemiFunc.multiplayer = false;
            PhotonNetwork.IsConnected = PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
            Run.levelsCompleted = 0;
            Stats.itemsPurchased.Clear();
            // A fixed seed makes Unity's random numbers repeat the same way in every test.
            UnityEngine.Random.InitState(7);
            Output.GetStringBuilder().Clear();
        }

        internal static void Set<T>(ConfigEntry<T> entry, T value)
        {
            // The old value is captured before the change, for the undo.
            T old = entry.Value;
            Restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        // The entry bound by the plug-in, as a user edits it in the file.
        internal static void Set<T>(string section, string key, T value) => Set(Plugin.Config.Bind(section, key, value), value);
        /// <summary>
        /// For example, Chance(drone, 100) sets SpawnChance in the section "Category: drone".
        /// </summary>
        internal static void Chance(SemiFunc.itemType type, float chance) => Set("Category: " + type, "SpawnChance", chance);

        /// <summary>
        /// Places a volume at (x, 1, z); z defaults to 10, which is why spawned extras appear at
        /// z=10, as in the [RARE SPAWN] check.
        /// </summary>
        internal static ValuableVolume Volume(ValuableVolume.Type type, float x, float z = 10, Transform parent = null)
        {
            var volume = new GameObject("Volume " + type + " " + x).AddComponent<ValuableVolume>();
            volume.VolumeType = type;
            volume.transform.position = new Vector3(x, 1, z);
            if (parent != null) volume.transform.parent = parent;
            return volume;
        }

        internal static List<GameObject> PlayLevel()
        {
            // Runs the game's level setup on a new director, then returns the extras that exist
            // afterwards.
            new GameObject("ValuableDirector").AddComponent<ValuableDirector>().VolumesAndSwitchSetup();
            return Extras();
        }

        /// <summary>
        /// Extras are the objects that carry a SpawnedItemTracker, inactive ones included; items
        /// placed any other way are not counted.
        /// </summary>
        internal static List<GameObject> Extras() => Object.FindObjectsOfType<SpawnedItemTracker>(true).Select(t => t.gameObject).ToList();
        internal static Item ItemOf(GameObject go) => go.GetComponent<ItemAttributes>().item;
    }

    public abstract class LevelTest
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from a fresh level.
        /// </summary>
        protected LevelTest() => Host.NewLevel();
    }
}
