/*
 * Adds extra shop items to each level on the host or in singleplayer, and lets each client hide
 * those extras from its own map. Awake binds the global settings, applies the Harmony patches and
 * starts a coroutine that waits for StatsManager's item dictionary before it builds the
 * per-category and per-item switches in CategorySettingsById, ItemSpawnEntries and ItemMapEntries.
 * When a level is set up, volumes the game filled are marked with UsedVolumeTracker, and each free
 * volume goes through RandomItemSpawn, ChooseCategoryForVolume, GetRandomItemOfType and SpawnItem.
 * Despawning enemies can drop an item through the same pool and SpawnItem path. Extras carry a
 * SpawnedItemTracker component, or a Photon instantiation marker on other clients; the map and
 * extraction patches read these to recognise them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace REPO_All_Shop_Items_in_Level
{
    /// <summary>
    /// BepInProcess limits loading to the REPO.exe process; the GUID and name come from
    /// MyPluginInfo, and the version is written here as a literal.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, "1.0.0")]
    [BepInProcess("REPO.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; static code (LogSpawnSummary, the map postfix, enemy drops) uses it to
        /// start coroutines, which need a MonoBehaviour instance.
        /// </summary>
        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Hides BaseUnityPlugin.Logger with a static field so the static patch methods can log; it
        /// is null until Awake assigns it.
        /// </summary>
        internal static new ManualLogSource Logger;

        // ==== Config ====
        internal static ConfigEntry<bool>  DebugMode;
        /// <summary>
        /// Read only by the extraction postfix; when OFF, extras in an extraction zone are neither
        /// registered as purchased nor removed.
        /// </summary>
        internal static ConfigEntry<bool> ExtractionSavesItems;
        internal static ConfigEntry<bool> RevealHiddenOnMap;
        internal static ConfigEntry<float> RevealDistance;
        internal static ConfigEntry<bool> SpawnHealthPacksFromEnemies;
        internal static ConfigEntry<float> HealthPackDropChance;
        /// <summary>
        /// Both bounds are checked against valueMin in PassesValueFilter; a value of 0 turns that
        /// bound off.
        /// </summary>
        internal static ConfigEntry<float> MinItemValue;
        internal static ConfigEntry<float> MaxItemValue;
        /// <summary>
        /// Checked before every volume in the main pass and before every spawn in the minimum fill,
        /// so it caps both passes together.
        /// </summary>
        internal static ConfigEntry<int> MaxItemsPerLevel;
        internal static ConfigEntry<int> MinItemsPerLevel;
        internal static ConfigEntry<bool> EnableLevelScaling;
        /// <summary>
        /// Used by GetScaledChance as the bonus per completed level.
        /// </summary>
        internal static ConfigEntry<float> LevelScalingMultiplier;
        internal static ConfigEntry<bool> AnnounceRareItems;
        internal static ConfigEntry<float> AnnounceValueThreshold;
        internal static ConfigEntry<bool> EnableEnemyLootTables;

        // Passed as Photon instantiation data so every client can tell this mod's extras apart (see IsModExtra).
        private const string ExtraMarker = "SIIL_EXTRA";

        // Extras hidden from the map keep their map icon object (inactive) until the player sees or picks them up.
        private class HiddenIcon
        {
            /// <summary>
            /// The Map whose AddCustom created the icon; RevealMapIcon calls AddCustom on it again.
            /// </summary>
            public Map MapInstance;
            public MapCustom MapCustom;
            /// <summary>
            /// The original AddCustom arguments, replayed as they are to make a fresh icon; the
            /// overload is picked by matching this array's length.
            /// </summary>
            public object[] Args;
            public GameObject Item;
            public ItemAttributes Attributes;
            /// <summary>
            /// Polled by RevealLoop: a grabbed item has its icon brought back.
            /// </summary>
            public PhysGrabObject Grab;
            /// <summary>
            /// The deactivated icon itself; it is destroyed or reactivated when the item is
            /// revealed.
            /// </summary>
            public Component Icon;
            public string Name;
        }

        /// <summary>
        /// Filled by HideMapIconIfExtra and emptied by RevealLoop, which walks it backwards so
        /// RemoveAt does not skip entries.
        /// </summary>
        private static readonly List<HiddenIcon> _hiddenIcons = new List<HiddenIcon>();
        /// <summary>
        /// Instance IDs of items whose icon was revealed; Map_AddCustom_Postfix checks it so a
        /// re-added icon for these items is not hidden again.
        /// </summary>
        private static readonly HashSet<int> _revealedItems = new HashSet<int>();

        // Item categories: every item type present in the game's item list gets its own config section.
        private static string CategoryName(int typeId) { return ((SemiFunc.itemType)typeId).ToString(); }

        // Keeps a config line loadable even if an item name contains special characters.
        private static string SanitizeConfigText(string text)
        {
            // An empty result makes the caller fall back to the internal name.
            if (string.IsNullOrEmpty(text)) return "";
            // Characters in this array are dropped from labels before they become config keys.
            var invalid = new[] { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };
            var sb = new System.Text.StringBuilder();
            foreach (char c in text) if (Array.IndexOf(invalid, c) < 0) sb.Append(c);
            // Trim runs after removal, so " [Gun] " becomes "Gun".
            return sb.ToString().Trim();
        }
        /// <summary>
        /// Keyed by the internal item.name rather than the display label, so IsItemAllowed can look
        /// entries up straight from an Item.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<bool>> ItemSpawnEntries = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Same keys as ItemSpawnEntries; Map_AddCustom_Postfix looks up attributes.item.name here.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<bool>> ItemMapEntries = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// The config entries of one item category (one itemType id) and its section.
        /// </summary>
        private class CategorySettings
        {
            public int TypeId;
            public string Name;
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<bool> ShowOnMap;
            public ConfigEntry<float> Chance;
            public ConfigEntry<bool> UsePrice;
        }
        /// <summary>
        /// Empty until InitializeItemListsWhenReady has run; until then ChooseCategoryForVolume
        /// finds no candidates and GetRandomShopItem has nothing to choose from.
        /// </summary>
        private static readonly Dictionary<int, CategorySettings> CategorySettingsById = new Dictionary<int, CategorySettings>();
        /// <summary>
        /// Binds the four category-level entries of one section and stores them under the type id;
        /// otherDefaultChance applies to every type that is not a health pack, upgrade or drone.
        /// </summary>
        private void RegisterCategorySettings(int typeId, string typeName, string section, float otherDefaultChance)
        {
            var cat = new CategorySettings { TypeId = typeId, Name = typeName };
            cat.Enabled = Config.Bind(section, "Category enabled", true,
                "MASTER SWITCH for spawning. If OFF: no item of this category spawns as an extra, whatever the individual 'Spawn in level' toggles say. " +
                "If ON: the individual toggles apply. (Items you buy or that the game places are never affected.)");
            cat.ShowOnMap = Config.Bind(section, "Category show on map", true,
                "(Client) MASTER SWITCH for the map. If OFF: every item of this category is hidden from your map, whatever the individual 'Show on map' toggles say. " +
                "If ON: the individual toggles apply.");
            // Health packs default to 0: they come from enemy drops.
            float defaultChance = typeId == (int)SemiFunc.itemType.healthPack ? 0f : (typeId == (int)SemiFunc.itemType.item_upgrade ? 2.5f : (typeId == (int)SemiFunc.itemType.drone ? 0.95f : otherDefaultChance));
            // Only the description text changes here; the 0–100 range below is enforced by
            // AcceptableValueRange.
            string healthNote = typeId == (int)SemiFunc.itemType.healthPack ? " (0 = health packs only come from enemy drops)" : " (0 = never)";
            cat.Chance = Config.Bind(section, "SpawnChance", defaultChance, new ConfigDescription(
                "% chance for a '" + typeName + "' item to spawn in a level spawn spot" + healthNote, new AcceptableValueRange<float>(0, 100)));
            // Read in GetRandomItemOfType to choose between price-weighted and uniform picks in
            // WeightedOrRandom.
            cat.UsePrice = Config.Bind(section, "UseShopPriceForItemSelection", true, "If ON: cheaper items of this category appear more often.");
            // One call per grouped itemType, so each id is written once per run of the coroutine.
            CategorySettingsById[typeId] = cat;
        }

        /// <summary>
        /// Checks DebugMode for null because Awake applies the patches before it binds DebugMode.
        /// </summary>
        internal static void DebugLog(string message)
        {
            if (DebugMode == null || !DebugMode.Value) return;
            Logger.LogInfo("[DEBUG] " + message);
        }

        /// <summary>
        /// Order matters: patches first, then config, then the coroutine that needs StatsManager.
        /// The per-category settings therefore exist only after the item dictionary has loaded.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;
            Logger.LogInfo("Plugin REPO_All_Shop_Items_in_Level is loaded!");
            var harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
            // Applies the attribute-marked static postfixes declared directly on Plugin; the
            // nested patch classes are patched by the next two calls.
            harmony.PatchAll(typeof(Plugin));
            harmony.PatchAll(typeof(DespawnPatch));
            harmony.PatchAll(typeof(ValuableDirector_Spawn_Patch));
            Logger.LogInfo("Harmony patches applied!");

            DebugMode = Config.Bind("1_Debug", "DebugMode", false, "Enable verbose debug logging.");
            ExtractionSavesItems = Config.Bind("0_General", "ExtractionSavesItems", true,
                "If ON: extra items spawned by this mod become permanent only if you bring them into the extraction point (like selling them). " +
                "They vanish for the rest of the round and come back in the truck next level. Extras you leave behind are lost.");
            RevealHiddenOnMap = Config.Bind("0_General", "RevealHiddenOnMap", true,
                "(Client) Extras hidden from the map by the 'Show on map' options appear on it once you see them nearby or pick them up / equip them. Turn OFF to keep them hidden for good.");
            RevealDistance = Config.Bind("0_General", "RevealDistance", 8f, new ConfigDescription(
                "(Client) How close (in meters) a hidden extra must be, and in view, to be revealed on the map.", new AcceptableValueRange<float>(2f, 30f)));
            SpawnHealthPacksFromEnemies = Config.Bind("5_EnemyLoot", "SpawnHealthPacksFromEnemies", true, "Whether health packs can spawn when enemies die");
            HealthPackDropChance = Config.Bind("5_EnemyLoot", "HealthPackDropChance", 100f, new ConfigDescription(
                "% chance for a health pack to drop when an enemy dies", new AcceptableValueRange<float>(0f, 100f)));
            MinItemValue = Config.Bind("2_Filters", "MinItemValue", 0f, new ConfigDescription(
                "Minimum item value for spawning (0 = disabled)", new AcceptableValueRange<float>(0f, 999999f)));
            MaxItemValue = Config.Bind("2_Filters", "MaxItemValue", 0f, new ConfigDescription(
                "Maximum item value for spawning (0 = disabled)", new AcceptableValueRange<float>(0f, 999999f)));
            MaxItemsPerLevel = Config.Bind("2_Filters", "MaxItemsPerLevel", 0, new ConfigDescription(
                "Maximum items to spawn per level (0 = unlimited)", new AcceptableValueRange<int>(0, 999)));
            MinItemsPerLevel = Config.Bind("2_Filters", "MinItemsPerLevel", 0, new ConfigDescription(
                "Minimum items guaranteed to spawn per level (0 = disabled)", new AcceptableValueRange<int>(0, 999)));
            EnableLevelScaling = Config.Bind("3_LevelScaling", "EnableLevelScaling", true, "Spawn chances scale up as you progress through floors");
            LevelScalingMultiplier = Config.Bind("3_LevelScaling", "LevelScalingMultiplier", 0.1f, new ConfigDescription(
                "Bonus multiplier per floor completed (0.1 = +10% per floor)", new AcceptableValueRange<float>(0f, 1f)));
            AnnounceRareItems = Config.Bind("4_Announce", "AnnounceRareItems", true, "Log to console when an expensive item spawns");
            AnnounceValueThreshold = Config.Bind("4_Announce", "AnnounceValueThreshold", 5000f, new ConfigDescription(
                "Min item value to trigger announce", new AcceptableValueRange<float>(0f, 999999f)));
            EnableEnemyLootTables = Config.Bind("5_EnemyLoot", "EnableEnemyLootTables", true, "Specific enemy types drop specific item types instead of always health packs");

            // The item dictionary is not filled yet when Awake runs, so per-item settings are
            // created later by polling.
            StartCoroutine(InitializeItemListsWhenReady());
        }

        // Waits for the game's item list, then creates one config section per category with a spawn and a map switch per item.
        private IEnumerator InitializeItemListsWhenReady()
        {
            // Real time is used so the wait and the warning are not affected by Time.timeScale.
            float waitStart = Time.realtimeSinceStartup;
            bool warned = false;
            // Keeps waiting while the manager, its dictionary or any entry in it is missing; there
            // is no upper limit on the wait.
            while (StatsManager.instance == null || StatsManager.instance.itemDictionary == null || StatsManager.instance.itemDictionary.Count == 0)
            {
                // Warns once, after 30 s of real time, and then keeps polling silently.
                if (!warned && Time.realtimeSinceStartup - waitStart > 30f)
                {
                    Logger.LogWarning("StatsManager is taking a while to initialize - still waiting (no timeout)");
                    warned = true;
                }
                // Polls every 0.5 s of real time.
                yield return new WaitForSecondsRealtime(0.5f);
            }

            Logger.LogInfo("Initializing per-item disable lists");
            _cachedItemDictionary = StatsManager.instance.itemDictionary;

            // Categories other than drones, upgrades and health packs share a 1.5% default chance.
            int otherCount = _cachedItemDictionary.Values
                .Where(i => i != null)
                .Select(i => (int)i.itemType)
                .Where(id => id != (int)SemiFunc.itemType.drone && id != (int)SemiFunc.itemType.item_upgrade && id != (int)SemiFunc.itemType.healthPack)
                .Distinct()
                .Count();
            // 1.5 % is split evenly over the other categories and rounded to 3 decimals: 4 such
            // categories give 0.375 each, 7 give 0.214. With none, Max(1, 0) keeps the divisor at
            // 1.
            float otherDefaultChance = (float)Math.Round(1.5 / Math.Max(1, otherCount), 3);

            // Sorted by type name only so the summary log line is in alphabetical order.
            var sectionCounts = new SortedDictionary<string, int>();
            // Automatic saving is paused while the many Binds run, so the file is written once by
            // Config.Save below.
            bool saveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;

            // Groups are keyed by the type's name and ordered by it, so the sections are
            // registered alphabetically.
            foreach (var group in _cachedItemDictionary.Values.Where(i => i != null).GroupBy(i => i.itemType.ToString()).OrderBy(g => g.Key))
            {
                string typeName = group.Key;
                // Every item in a group shares one itemType, so the first item gives the id.
                int typeId = (int)group.First().itemType;
                string section = "Category: " + typeName;
                RegisterCategorySettings(typeId, typeName, section, otherDefaultChance);

                var usedLabels = new HashSet<string>();
                var entries = new List<KeyValuePair<string, Item>>();
                // Items are visited in internal-name order, so when two share a label, the one
                // whose internal name sorts first keeps the plain label.
                foreach (var item in group.OrderBy(i => i.name))
                {
                    string internalName = item.name;
                    string label = SanitizeConfigText(item.itemName);
                    // Items with no usable display name use their internal name as the label.
                    if (label.Length == 0) label = SanitizeConfigText(internalName);
                    // For a duplicate label, the internal name is appended: items "A" and "B" both
                    // named "Med" give keys "Med" and "Med (B)".
                    if (!usedLabels.Add(label))
                    {
                        label = SanitizeConfigText(label + " (" + internalName + ")");
                        usedLabels.Add(label);
                    }
                    entries.Add(new KeyValuePair<string, Item>(label, item));
                }
                // Sorting by label, case-insensitively, makes both loops below bind in label order
                // rather than internal-name order.
                entries.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));

                // Every default is true, so items start enabled until the user edits the file.
                foreach (var entry in entries)
                    ItemSpawnEntries[entry.Value.name] = Config.Bind(section, "Spawn in level | " + entry.Key, true,
                        new ConfigDescription("If OFF, '" + entry.Key + "' will not spawn as an extra in levels (only used when 'Category enabled' is ON)"));
                foreach (var entry in entries)
                    ItemMapEntries[entry.Value.name] = Config.Bind(section, "Show on map | " + entry.Key, true,
                        new ConfigDescription("(Client) If OFF, '" + entry.Key + "' is hidden from your map (only used when 'Category enabled' is ON)"));

                // The per-section count goes to the summary log only.
                sectionCounts[typeName] = entries.Count;
            }

            // The previous auto-save setting is restored before the single save.
            Config.SaveOnConfigSet = saveOnSet;
            Config.Save();
            Logger.LogInfo("Category sections created: " + string.Join(", ", sectionCounts.Select(kv => $"{kv.Key}={kv.Value}").ToArray()));
            Logger.LogInfo($"Items with spawn disabled: {ItemSpawnEntries.Values.Count(en => !en.Value)} | hidden from map: {ItemMapEntries.Values.Count(en => !en.Value)}");
            // Builds the first per-type pool now that the dictionary exists.
            RefreshCachedItemLists();
        }

        // ==== Debug counters ====
        // Reset when spawning starts (DebugResetCounters is called from VolumesAndSwitchSetup).
        // Summary is logged when spawning finishes (LogSpawnSummary).
        private static int _dbgTried;
        /// <summary>
        /// Volumes skipped by RandomItemSpawn: no longer valid, or no category chosen.
        /// </summary>
        private static int _dbgSkipped;
        /// <summary>
        /// Volumes where a category was chosen but its pool gave no item.
        /// </summary>
        private static int _dbgNoItem;
        /// <summary>
        /// Incremented only through RecordSpawnFailure.
        /// </summary>
        private static int _dbgSpawnFailed;
        /// <summary>
        /// Per item name, how many extras SpawnItem created during the current pass.
        /// </summary>
        private static readonly Dictionary<string, int> _dbgSpawnedByItem = new Dictionary<string, int>();
        private static readonly List<string> _dbgFailures = new List<string>();
        /// <summary>
        /// Pos is the spawn position, later compared with the live position to detect a fall.
        /// </summary>
        private class SpawnRecord { public GameObject Obj; public string Name; public Vector3 Pos; }
        /// <summary>
        /// Every successful spawn in the pass; LogSpawnSummary hands a copy of it to
        /// VerifySpawnedItems.
        /// </summary>
        private static readonly List<SpawnRecord> _dbgSpawned = new List<SpawnRecord>();

        // Reason why the most recent spawn attempt failed (filled before any early return in SpawnItem).
        private static string _lastSpawnFailReason;
        // Reason why the most recent pool lookup failed (empty pool, all filtered, no weighted pick...).
        private static string _lastPoolFailReason;
        // Reason why the most recent volume was skipped (props volume, no chance rolled, category off...).
        private static string _lastSkipReason;

        /// <summary>
        /// Called at the start of each level's spawn pass, so the counters describe one level.
        /// Enemy drops between passes also add to the per-item and spawned lists.
        /// </summary>
        private static void DebugResetCounters()
        {
            _dbgTried = 0; _dbgSkipped = 0; _dbgNoItem = 0; _dbgSpawnFailed = 0;
            _dbgSpawnedByItem.Clear(); _dbgFailures.Clear(); _dbgSpawned.Clear();
        }

        // Unity's null check catches destroyed objects, whose name would throw.
        private static string SafeName(Object o) { return (o != null) ? o.name : "<destroyed/null>"; }

        /// <summary>
        /// Reads _lastSpawnFailReason, so it must be called straight after the SpawnItem call that
        /// failed, before any other spawn resets that field.
        /// </summary>
        private static void RecordSpawnFailure(Item item, ValuableVolume volume)
        {
            _dbgSpawnFailed++;
            string msg = "'" + SafeName(item) + "' at volume '" + SafeName(volume) + "': " + (_lastSpawnFailReason ?? "unknown reason");
            _dbgFailures.Add(msg);
            DebugLog("[SPAWN FAIL] " + msg);
        }

        // Logs the counters of the last spawn pass (debug mode only).
        private static void LogSpawnSummary(int spawned, int min, int cap)
        {
            // Returns early when debug logging is off, which also skips the delayed verification.
            if (DebugMode == null || !DebugMode.Value) return;
            DebugLog(string.Format("[SUMMARY] volumes tried={0} | spawned={1} | skipped (chance/disabled/invalid)={2} | " +
                "no item available={3} | spawn failed={4} | min={5} cap={6}",
                _dbgTried, spawned, _dbgSkipped, _dbgNoItem, _dbgSpawnFailed, min, cap));
            // Per-item counts are listed from most to fewest spawns.
            if (_dbgSpawnedByItem.Count > 0)
                DebugLog("[SUMMARY] spawned by item: " + string.Join(", ",
                    _dbgSpawnedByItem.OrderByDescending(kv => kv.Value).Select(kv => string.Format("{0} x{1}", kv.Key, kv.Value)).ToArray()));
            // Each failure line holds the reason captured when that failure happened.
            foreach (string f in _dbgFailures) DebugLog("[SUMMARY] failure: " + f);

            // Verify 3 seconds later: catches spawns that were destroyed, deactivated or fell out of the level.
            // A null/destroyed Instance would throw on StartCoroutine.
            if (Instance != null && _dbgSpawned.Count > 0) Instance.StartCoroutine(Instance.VerifySpawnedItems(new List<SpawnRecord>(_dbgSpawned)));
        }

        /// <summary>
        /// Takes a copy of the records, so later clears of _dbgSpawned do not change what is
        /// checked.
        /// </summary>
        private IEnumerator VerifySpawnedItems(List<SpawnRecord> snapshot)
        {
            // Real-time wait, so a paused or slowed game still checks after 3 s.
            yield return new WaitForSecondsRealtime(3f);
            // If the run is no longer in a level, the objects belong to an unloaded scene, so
            // checking them would say nothing.
            if (!SemiFunc.RunIsLevel()) { DebugLog("[VERIFY] skipped: level changed before verification"); yield break; }
            int alive = 0;
            foreach (var rec in snapshot)
            {
                // The checks run in order: a destroyed object first (Unity's null check), then an
                // inactive one, then one more than 50 units below its spawn height; only objects
                // that pass all three count as alive.
                if (rec.Obj == null) DebugLog(string.Format("[VERIFY] MISSING: '{0}' spawned at {1} no longer exists (destroyed after spawning)", rec.Name, rec.Pos));
                else if (!rec.Obj.activeInHierarchy) DebugLog(string.Format("[VERIFY] INACTIVE: '{0}' spawned at {1} is not active in the scene", rec.Name, rec.Pos));
                else if ((rec.Pos.y - rec.Obj.transform.position.y) > 50f) DebugLog(string.Format("[VERIFY] FELL: '{0}' spawned at {1} is now at {2} (fell out of the map?)", rec.Name, rec.Pos, rec.Obj.transform.position));
                else alive++;
            }
            // Only a summary line; nothing is changed on the objects.
            DebugLog(string.Format("[VERIFY] {0}/{1} spawned items are still present and active 3s after spawning", alive, snapshot.Count));
        }

        // Volume class a category spawns on: upgrades on tiny volumes, drones on small ones, everything else on bigger ones.
        private static int VolumeClassOf(int typeId)
        {
            // These class numbers must match the mapping from VolumeType in
            // ChooseCategoryForVolume: 0 for Tiny, 1 for Small, 2 for every other type.
            if (typeId == (int)SemiFunc.itemType.item_upgrade) return 0;
            if (typeId == (int)SemiFunc.itemType.drone) return 1;
            return 2;
        }

        /// <summary>
        /// Fisher–Yates shuffle in place; the integer Random.Range excludes its upper bound, so j
        /// runs from 0 to i.
        /// </summary>
        private static void Shuffle<T>(List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                T tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
        }

        // Marks every volume the game spawns a valuable in, so this mod leaves it free.
        [HarmonyPatch]
        private class ValuableDirector_Spawn_Patch
        {
            // Targets ValuableDirector.Spawn, falling back to SpawnValuable.
            static MethodBase TargetMethod()
            {
                // AccessTools.Method returns null when the name is not found, so the second name
                // is tried only if the first is missing.
                return AccessTools.Method(typeof(ValuableDirector), "Spawn") ??
                       AccessTools.Method(typeof(ValuableDirector), "SpawnValuable");
            }
            /// <summary>
            /// A prefix runs before the game's spawn, so the volume is marked before
            /// VolumesAndSwitchSetup's postfix looks for free ones.
            /// </summary>
            [HarmonyPrefix]
            static void Prefix(object[] __args)
            {
                // Takes the first ValuableVolume among the arguments, whatever its position; calls
                // without one are ignored.
                ValuableVolume volume = __args.OfType<ValuableVolume>().FirstOrDefault();
                if (volume == null) return;
                // Only the presence of the component is checked later, so a second marker on the
                // same volume changes nothing.
                volume.gameObject.AddComponent<UsedVolumeTracker>();
            }
        }

        // After the game has set up its volumes: fill the free ones with extras (host / singleplayer only).
        [HarmonyPatch(typeof(ValuableDirector), nameof(ValuableDirector.VolumesAndSwitchSetup))]
        [HarmonyPostfix]
        public static void ValuableDirector_VolumesAndSwitchSetup_Postfix()
        {
            // Clients return here: extras are spawned by the master client or in singleplayer
            // only.
            if (!SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Counters and the item pool are refreshed each level, so value-filter changes made
            // between levels apply.
            DebugResetCounters();
            RefreshCachedItemLists();

            // Volumes the game did not use may get our items.
            List<ValuableVolume> freeVolumes = Object.FindObjectsOfType<ValuableVolume>()
                .Where(v => v.gameObject.GetComponent<UsedVolumeTracker>() == null)
                .Where(v => !HasValuablePropSwitch(v))
                .ToList();
            // The chances listed already include level scaling, through ChanceLabel.
            Logger.LogInfo($"Found {freeVolumes.Count} volumes | spawn chances: " + string.Join(", ",
                CategorySettingsById.Values.Where(c => c.Chance != null).OrderBy(c => c.Name).Select(c => c.Name + ":" + ChanceLabel(c)).ToArray()));
            Logger.LogInfo("Item pool: " + string.Join(" | ", _cachedByType.OrderBy(kv => kv.Key).Select(kv => $"{CategoryName(kv.Key)}={kv.Value.Count}").ToArray()));

            // Both limits are read once per level; changes made mid-pass take effect next level.
            int maxItems = MaxItemsPerLevel.Value;
            int minItems = MinItemsPerLevel.Value;
            int spawnedItems = 0;

            foreach (ValuableVolume volume in freeVolumes)
            {
                // The cap is checked before each volume, so with a cap of 3 the fourth success
                // never happens and the remaining volumes are not even rolled.
                if (maxItems > 0 && spawnedItems >= maxItems) { DebugLog($"[CAP] reached MaxItemsPerLevel={maxItems}, remaining volumes were not tried"); break; }
                // RandomItemSpawn marks a volume it filled, which keeps that volume out of the
                // minimum fill below.
                if (RandomItemSpawn(volume)) spawnedItems++;
            }

            // Guarantee a minimum count of extra spawns per level (draws any unused volume, still obeying the max cap).
            if (minItems > 0 && spawnedItems < minItems)
            {
                // Example: min 5, 2 spawned in the main pass; the fill tries up to 3 more, and
                // with a cap of 4 it stops after 2.
                DebugLog($"[MIN] only {spawnedItems} spawned, below MinItemsPerLevel={minItems}; filling from unused volumes");
                // Volumes still without a tracker are the free volumes where the main pass spawned
                // nothing.
                List<ValuableVolume> spare = freeVolumes.Where(v => v.gameObject.GetComponent<UsedVolumeTracker>() == null).ToList();
                // Shuffled so the fill does not always favour the same part of the level.
                Shuffle(spare);
                foreach (ValuableVolume volume in spare)
                {
                    if (spawnedItems >= minItems) break;
                    if (maxItems > 0 && spawnedItems >= maxItems) break;
                    // Volumes destroyed or deactivated since the main pass are passed over.
                    if (!IsVolumeStillValid(volume)) continue;
                    // Takes any enabled category, with no volume-size match and no chance roll, so
                    // a large item can land on a tiny volume here.
                    if (!GetRandomShopItem(out Item item)) continue;
                    if (item == null) continue;
                    _dbgTried++;
                    // Counts as tried for the summary; this path does not mark the volume, but
                    // each volume is visited only once in this loop.
                    if (SpawnItem(item, volume.transform.position, volume.transform.rotation) != null) spawnedItems++;
                    else RecordSpawnFailure(item, volume);
                }
            }

            // Always logged, with or without debug mode.
            Logger.LogInfo($"Spawned {spawnedItems} items (min={minItems} cap={maxItems})");
            LogSpawnSummary(spawnedItems, minItems, maxItems);
        }

        // ==== Hide items on the map ====
        // The icon Map.AddCustom creates is kept in MapCustom's field 'mapCustomEntity'.
        // Deactivating that icon leaves the item fully intact - it just doesn't show up on the map.
        private static bool _mapEntityLookupDone;
        /// <summary>
        /// Cached result of the one-time lookup; null means icon hiding can never find an icon.
        /// </summary>
        private static FieldInfo _mapEntityField;
        /// <summary>
        /// Keeps the "icon never appeared" warning to one per session.
        /// </summary>
        private static bool _mapWarned;

        /// <summary>
        /// The reflection lookup runs only on the first call; later calls reuse the cached field,
        /// or null.
        /// </summary>
        private static Component GetMapIcon(MapCustom mapCustom)
        {
            if (!_mapEntityLookupDone)
            {
                _mapEntityLookupDone = true;
                _mapEntityField = AccessTools.Field(typeof(MapCustom), "mapCustomEntity");
                // If the field name does not match, falls back to the first instance field, of any
                // visibility, whose type is named MapCustomEntity.
                if (_mapEntityField == null) _mapEntityField = typeof(MapCustom).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(f => f.FieldType.Name == "MapCustomEntity");
                if (_mapEntityField == null) Logger.LogWarning("Could not find the map icon field on MapCustom - 'Show on map' hiding is disabled (items are never deactivated).");
            }
            // Returns null when no field was found or its value is not a Component.
            return _mapEntityField?.GetValue(mapCustom) as Component;
        }

        // True for extras spawned by this mod: the tracker where it was spawned, or the Photon marker on other clients.
        private static bool IsModExtra(GameObject go)
        {
            // Unity's null check also treats a destroyed object as not an extra.
            if (go == null) return false;
            if (go.GetComponentInParent<SpawnedItemTracker>() != null) return true; // added where the item was spawned
            // On other clients the tracker does not exist, since AddComponent is local; the marker
            // comes through Photon's instantiation data instead.
            var pv = go.GetComponentInParent<PhotonView>();
            object[] data = (pv != null) ? pv.InstantiationData : null;
            // Only the first data element is checked, and it must equal ExtraMarker exactly.
            return data != null && data.Length > 0 && data[0] is string s && s == ExtraMarker;
        }

        // True when the item is close, inside the view and not hidden behind anything.
        private static bool IsSeenByCamera(Camera cam, HiddenIcon hidden)
        {
            // Checks run from cheapest to costliest: distance, then screen bounds, then raycasts.
            Vector3 target = hidden.Item.transform.position;
            Vector3 origin = cam.transform.position;
            Vector3 toItem = target - origin;
            float distance = toItem.magnitude;
            // Example: with RevealDistance 8, an item 9 m away stays hidden whatever else is true.
            if (distance > RevealDistance.Value) return false;

            var vp = cam.WorldToViewportPoint(target);
            // A z of 0 or less means the item is behind the camera; x or y outside 0..1 means it
            // is off screen.
            if (vp.z <= 0f || vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f) return false;

            // The first hit beyond 1 m decides: the item itself, or something in front of it.
            var hits = Physics.RaycastAll(origin, toItem / Mathf.Max(distance, 0.001f), distance, ~0, QueryTriggerInteraction.Ignore);
            // Physics.RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                // Hits within 1 m of the camera are ignored.
                if (h.distance < 1f) continue;                 // what the player is holding
                // Looks up ItemAttributes from the hit collider's parents and compares it with the
                // hidden item's. Any other first hit counts as cover and the item stays hidden.
                return h.collider.GetComponentInParent<ItemAttributes>() == hidden.Attributes;
            }
            // No hit beyond 1 m, for example an item without colliders in range, counts as seen.
            return true;
        }

        // Brings back a hidden icon: recreates one via the map's own API, or reactivates the hidden one.
        private static void RevealMapIcon(HiddenIcon hidden)
        {
            // Recorded before AddCustom is called again below, so Map_AddCustom_Postfix skips this
            // item and does not hide the fresh icon.
            _revealedItems.Add(hidden.Item.GetInstanceID());
            try
            {
                MethodInfo addMethod = null;
                // Looks for an AddCustom overload whose parameter count matches the saved argument
                // array.
                if (hidden.MapInstance != null && hidden.MapCustom != null && hidden.Args != null)
                    addMethod = typeof(Map).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                           .FirstOrDefault(m => m.Name == "AddCustom" && m.GetParameters().Length == hidden.Args.Length);
                if (addMethod != null && hidden.Icon != null)
                {
                    // The old icon is removed in this frame, and the map field cleared, before the
                    // map creates its replacement.
                    Object.DestroyImmediate(hidden.Icon.gameObject);
                    if (_mapEntityField != null) _mapEntityField.SetValue(hidden.MapCustom, null);
                    // Reflection exceptions, including from AddCustom itself, fall through to the
                    // reactivation fallback below.
                    addMethod.Invoke(hidden.MapInstance, hidden.Args);         // let the map create a fresh icon
                    return;
                }
            }
            catch (Exception e) { DebugLog($"[MAP] could not recreate the icon of {hidden.Name}: {e.Message}"); }
            // Used when no matching overload or saved icon was found, or recreation threw.
            if (hidden.Icon != null) hidden.Icon.gameObject.SetActive(true);   // fallback
        }

        // While icons are hidden, every half second: bring an icon back once its item has
        // been seen (not behind cover) or the player has grabbed it.
        private static Coroutine _revealLoop;
        /// <summary>
        /// Runs once for the whole list; HideMapIconIfExtra starts it only when _revealLoop is
        /// null.
        /// </summary>
        private IEnumerator RevealLoop()
        {
            // One WaitForSeconds object reused every tick; it uses scaled time, unlike the debug
            // waits.
            var wait = new WaitForSeconds(0.5f);
            // Ends when nothing is hidden or RevealHiddenOnMap is turned off; icons still in the
            // list then stay hidden.
            while (_hiddenIcons.Count > 0 && RevealHiddenOnMap.Value)
            {
                yield return wait;
                // Read each tick; with no main camera only the grab and inactive checks can reveal
                // an item.
                var cam = Camera.main;
                for (int i = _hiddenIcons.Count - 1; i >= 0; i--)
                {
                    var hidden = _hiddenIcons[i];
                    // Items destroyed since they were hidden are dropped without touching their
                    // icon.
                    if (hidden.Item == null) { _hiddenIcons.RemoveAt(i); continue; }
                    string reason = null;
                    // An item that is no longer active in the hierarchy is treated as equipped or
                    // picked up.
                    if (!hidden.Item.activeInHierarchy) reason = "equipped or picked up";
                    else if (hidden.Grab != null && hidden.Grab.grabbed) reason = "picked up";
                    else if (cam != null && IsSeenByCamera(cam, hidden)) reason = "seen";
                    if (reason == null) continue;
                    // For an inactive item no new icon is made: the old one is destroyed and the
                    // item is marked revealed, so any later AddCustom for it is left visible.
                    if (!hidden.Item.activeInHierarchy)
                    {
                        _revealedItems.Add(hidden.Item.GetInstanceID());
                        if (hidden.Icon != null) Object.Destroy(hidden.Icon.gameObject);
                    }
                    else RevealMapIcon(hidden);
                    _hiddenIcons.RemoveAt(i);
                    // Logged after removal, using the entry still held in the local variable.
                    DebugLog("[MAP] revealed the map icon of " + hidden.Name + " (" + reason + ")");
                }
            }
            // Cleared when the loop ends so the next hidden icon starts a new loop.
            _revealLoop = null;
        }

        // Runs right after the map added its icon (the icon exists by the next frame).
        private IEnumerator HideMapIconIfExtra(Map map, MapCustom mapCustom, object[] args, ItemAttributes attributes, string itemName)
        {
            // Waits one frame after AddCustom before looking for the icon.
            yield return null;
            // Unity's null check: either object may have been destroyed during that frame.
            if (mapCustom == null || attributes == null) yield break;
            GameObject item = attributes.gameObject;
            // Items the game placed or the player bought keep their icon even when their map
            // switch is OFF.
            if (!IsModExtra(item)) { DebugLog("[MAP] " + itemName + " was not spawned by this mod, so its map icon is left alone"); yield break; }

            // Retries for up to 30 frames while the icon is not yet set.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                if (mapCustom == null || item == null) yield break;
                Component icon = GetMapIcon(mapCustom);
                if (icon != null)
                {
                    // Deactivate only - never touches physics, grabbing or presence, never destroys anything.
                    icon.gameObject.SetActive(false);
                    DebugLog("[MAP] hid the map icon of " + itemName + " (the item itself was not touched)");
                    // With revealing off the icon stays hidden and the entry is not tracked at
                    // all.
                    if (RevealHiddenOnMap.Value)
                    {
                        _hiddenIcons.Add(new HiddenIcon
                        {
                            MapInstance = map, MapCustom = mapCustom, Args = args,
                            Item = item, Attributes = attributes, Grab = FindOnItem<PhysGrabObject>(item),
                            Icon = icon, Name = itemName
                        });
                        // Only one reveal loop runs at a time.
                        if (_revealLoop == null) _revealLoop = StartCoroutine(RevealLoop());
                    }
                    yield break;
                }
                // Without the field no frame can ever return an icon, so the wait ends at once.
                if (_mapEntityField == null) yield break; // field renamed/missing: the icon is never found, retrying is pointless
                yield return null; // the icon may appear a frame later
            }
            // Warns only for the first icon that never appeared.
            if (!_mapWarned)
            {
                _mapWarned = true;
                Logger.LogWarning("Map icon for " + itemName + " never appeared, so it could not be hidden (the item itself was left untouched).");
            }
        }

        /// <summary>
        /// Runs on every client, since each one builds its own map.
        /// </summary>
        [HarmonyPatch(typeof(Map), nameof(Map.AddCustom))]
        [HarmonyPostfix]
        public static void Map_AddCustom_Postfix(Map __instance, MapCustom mapCustom, object[] __args)
        {
            // Icons added outside a level are not touched.
            if (!SemiFunc.RunIsLevel()) return;
            if (mapCustom == null || mapCustom.gameObject == null) return;
            // Only map entries whose object carries ItemAttributes with an item are considered.
            if (!mapCustom.gameObject.TryGetComponent<ItemAttributes>(out var attributes) || attributes.item == null) return;

            string itemName = attributes.item.name;
            // Hidden if either switch is OFF: the item's own 'Show on map' or the category master
            // switch. Example: item ON, category OFF hides it.
            bool byItem = ItemMapEntries.TryGetValue(itemName, out var en) && !en.Value;
            bool byCategory = CategorySettingsById.TryGetValue((int)attributes.item.itemType, out var cat) && !cat.ShowOnMap.Value;
            if (!byItem && !byCategory) return;
            // Items already revealed stay visible if the map adds their icon again.
            if (_revealedItems.Contains(attributes.gameObject.GetInstanceID())) return; // icon was already revealed

            // Client-side only: each map icon is a local UI object, not shared through Photon.
            if (Instance != null) Instance.StartCoroutine(Instance.HideMapIconIfExtra(__instance, mapCustom, __args, attributes, itemName));
        }

        /// <summary>
        /// Looks on the object, then its children (including inactive ones), then its parents; null
        /// if none has the component.
        /// </summary>
        private static T FindOnItem<T>(GameObject root) where T : Component
        {
            T c = root.GetComponent<T>();
            if (c != null) return c;
            c = root.GetComponentInChildren<T>(true);
            return c != null ? c : root.GetComponentInParent<T>();
        }

        // Extras brought into the extraction point are registered as purchased (StatsManager.ItemPurchase)
        // and removed from the level. Runs on the master client / in singleplayer.
        [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyAllPhysObjectsInHaulList))]
        [HarmonyPostfix]
        public static void ExtractionPoint_DestroyAllPhysObjectsInHaulList_Postfix(ExtractionPoint __instance)
        {
            // Clients return here; only the master client or singleplayer registers purchases.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !ExtractionSavesItems.Value) return;

            // Every extra this mod spawned that is still in the level.
            var trackers = Object.FindObjectsOfType<SpawnedItemTracker>(false);
            // Includes enemy drops, since SpawnItem adds the tracker to those too.
            if (trackers.Length == 0) return;

            // Collected once per call, for the nearest-point test inside the loop.
            var allExtractionPoints = Object.FindObjectsOfType<ExtractionPoint>(false);
            int saved = 0;

            // Every tracked extra in the level is checked each time any extraction point runs this
            // method.
            foreach (var tracker in trackers)
            {
                var go = tracker.gameObject;
                if (go == null) continue;
                var attrs = FindOnItem<ItemAttributes>(go);
                // Objects without item data cannot be registered as purchased and are skipped.
                if (attrs == null || attrs.item == null) { DebugLog("[EXTRACT] " + go.name + ": no ItemAttributes found, skipped"); continue; }

                string itemName = attrs.item.name;
                var itemPos = go.transform.position;

                // Nearest extraction point by squared distance, which orders the same as true
                // distance.
                ExtractionPoint closest = allExtractionPoints
                    .OrderBy(pt => (pt.transform.position - itemPos).sqrMagnitude)
                    .FirstOrDefault();

                // Inside an extraction room, judged by the item's RoomVolumeCheck.
                var roomCheck = FindOnItem<RoomVolumeCheck>(go);
                bool inExtractionZone;
                // With a RoomVolumeCheck, the item counts as extracted if any of its current rooms
                // is an extraction room, whatever its distance.
                if (roomCheck != null) inExtractionZone = roomCheck.CurrentRooms != null && roomCheck.CurrentRooms.Any(r => r != null && r.Extraction);
                else
                {
                    // Fallback without RoomVolumeCheck: within 5 m of this extraction point.
                    inExtractionZone = __instance != null && (__instance.transform.position - itemPos).magnitude <= 5f;
                    // The distance fallback measures to the point that is running this call, not
                    // to the nearest one.
                    DebugLog($"[EXTRACT] {itemName}: no RoomVolumeCheck found, using distance to the extraction point -> {inExtractionZone}");
                }
                // Extras outside every extraction zone are left in the level.
                if (!inExtractionZone) { DebugLog("[EXTRACT] " + itemName + ": not inside an extraction zone, left alone"); continue; }

                // An item is handled only by the call for its nearest point, so one point does not
                // take items sitting at another.
                if (closest != null && closest != __instance) { DebugLog("[EXTRACT] " + itemName + ": belongs to another extraction point, left alone"); continue; }
                // Without StatsManager the purchase cannot be recorded, so the item is kept in the
                // level.
                if (StatsManager.instance == null) { DebugLog("[EXTRACT] StatsManager is null, skipping " + itemName); continue; }

                // Registers the item as bought, as if purchased in the shop.
                StatsManager.instance.ItemPurchase(itemName);
                // The purchase is logged before the object is removed.
                Logger.LogInfo("Extracted item saved as permanent: " + itemName);

                // Remove the extra from the level.
                var obj = FindOnItem<PhysGrabObject>(go);
                // Removal goes through DestroyPhysGrabObject when the item has one, otherwise
                // through a plain Destroy.
                if (obj != null) obj.DestroyPhysGrabObject();
                else Object.Destroy(go);
                // Counts only items that were registered and removed.
                saved++;
            }

            // The first count is all tracked extras in the level, not only those in this zone.
            Logger.LogInfo($"Extraction completed: {trackers.Length} extras in the level, {saved} saved (they return in the truck next level)");
        }

        /// <summary>
        /// True only while SpawnItem is between its guard and its finally block.
        /// </summary>
        private static bool _isSpawning = false;

        // Spawns one extra (network room object in multiplayer, local instance otherwise).
        // Returns null and fills _lastSpawnFailReason when it fails; nested calls are blocked.
        private static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            // Reset first, so callers never read a reason left over from an earlier attempt.
            _lastSpawnFailReason = null;
            if (item == null || item.prefab == null) { _lastSpawnFailReason = "null item or null prefab reference"; DebugLog("Spawn failed: null item or prefab"); return null; }
            // The internal asset name also forms the Photon resource path below.
            string itemName = item.name;
            // Vector3.zero is rejected too, since that is the default TryGetDropPosition leaves
            // when it fails.
            if (!IsPositionValid(position)) { _lastSpawnFailReason = $"bad spawn position {position} (NaN or zero)"; DebugLog($"Spawn of {itemName} rejected: bad position {position}"); return null; }
            // A nested call returns null without clearing the flag the outer call set.
            if (_isSpawning) { _lastSpawnFailReason = "re-entrant spawn call blocked (another spawn was in progress)"; DebugLog($"Spawn of {itemName} blocked: already inside a spawn call"); return null; }
            // Cleared in the finally block on every exit, including returns and exceptions.
            _isSpawning = true;
            try
            {
                // Photon resource path of the item prefab.
                string resourcePath = "Items/" + itemName;
                // Assigned on both branches below; the multiplayer branch may return before that.
                GameObject spawned;
                // Multiplayer spawns go through Photon so every client gets the object;
                // singleplayer instantiates the prefab directly.
                if (SemiFunc.IsMultiplayer())
                {
                    // InstantiateRoomObject needs a connected client inside a room.
                    if (!PhotonNetwork.IsConnected || !PhotonNetwork.InRoom)
                    {
                        _lastSpawnFailReason = $"multiplayer run but not in a Photon room (connected={PhotonNetwork.IsConnected}, inRoom={PhotonNetwork.InRoom})";
                        DebugLog($"Spawn of {itemName} blocked: not in a Photon room");
                        return null;
                    }
                    // The first instantiation data element is ExtraMarker, which IsModExtra reads
                    // on every client.
                    spawned = PhotonNetwork.InstantiateRoomObject(resourcePath, position, rotation, 0, new object[] { ExtraMarker });
                }
                else spawned = Object.Instantiate(item.prefab.Prefab, position, rotation);
                // Unity's null check; tracking, announcing and debug records happen only for a
                // real object.
                if (spawned != null)
                {
                    // Marks the object as this mod's extra (map hiding and extraction).
                    spawned.AddComponent<SpawnedItemTracker>();
                    // Logs only if the item is worth at least AnnounceValueThreshold.
                    AnnounceItem(item, position);
                    // TryGetValue leaves cnt at 0 for a new name, so the first spawn is stored as
                    // 1.
                    _dbgSpawnedByItem.TryGetValue(itemName, out int cnt);
                    _dbgSpawnedByItem[itemName] = cnt + 1;
                    // Kept for the 3 s verification that LogSpawnSummary starts.
                    _dbgSpawned.Add(new SpawnRecord { Obj = spawned, Name = itemName, Pos = position });
                    DebugLog($"[SPAWN OK] {itemName} ({CategoryName((int)item.itemType)}) at {position}");
                }
                else
                {
                    // Photon or Instantiate returned nothing without throwing.
                    _lastSpawnFailReason = $"instantiate returned null (resource path '{resourcePath}' missing, or the prefab could not be created)";
                }
                return spawned;
            }
            catch (Exception ex)
            {
                // Exceptions are caught and reported as a null return, so callers only need to
                // check for null.
                _lastSpawnFailReason = $"exception {ex.GetType().Name}: {ex.Message}";
                DebugLog($"Spawn of {itemName} threw: {ex}");
                return null;
            }
            finally
            {
                _isSpawning = false;
            }
        }

        // Logs spawns of expensive items.
        private static void AnnounceItem(Item item, Vector3 position)
        {
            // Example: threshold 5000 and valueMin 6000 logs; valueMin 4000 does not; items
            // without value data are never announced.
            if (!AnnounceRareItems.Value || item?.value == null || item.value.valueMin < AnnounceValueThreshold.Value) return;
            Logger.LogInfo($"[RARE SPAWN] {item.name} (value ~{item.value.valueMin}) at {position}");
        }

        // Returns false (with the reason in _lastPoolFailReason) when the pool for the requested category is empty or yields nothing.
        private static bool GetRandomItemOfType(SemiFunc.itemType type, out Item item)
        {
            // The enum overload just forwards to the int version used by the level spawner.
            return GetRandomItemOfType((int)type, out item);
        }
        /// <summary>
        /// Checks run in order: category switch, cached pool, per-item switches, then the weighted
        /// pick. The first failure sets _lastPoolFailReason and returns false.
        /// </summary>
        private static bool GetRandomItemOfType(int typeId, out Item item)
        {
            // Both outputs are reset so a failure never leaves a stale item or reason.
            item = null;
            _lastPoolFailReason = null;

            string typeName = CategoryName(typeId);
            // The pool is rebuilt if more than 60 s of game time passed since the last refresh.
            if (Time.time - _lastItemRefreshTime > 60f) RefreshCachedItemLists();

            // An unknown category, with no settings, is treated as enabled.
            if (CategorySettingsById.TryGetValue(typeId, out var cat) && !cat.Enabled.Value)
            {
                _lastPoolFailReason = $"the '{typeName}' category is turned off (master switch 'Category enabled')";
                return false;
            }

            // The pool already holds only items that pass the value filters, from GetCandidates.
            if (!_cachedByType.TryGetValue(typeId, out var list) || list == null || list.Count == 0)
            {
                _lastPoolFailReason = $"the '{typeName}' item pool is empty (cache not ready, or every item was removed by MinItemValue/MaxItemValue)";
                return false;
            }

            // Per-item switches are applied only once they exist; before that, every item in the
            // pool is allowed.
            if (ItemSpawnEntries.Count > 0)
            {
                // Filters a new list, so the cached pool itself is never changed.
                list = list.Where(i => IsItemAllowed(i)).ToList();
                if (list.Count == 0) { _lastPoolFailReason = $"every '{typeName}' item has 'Spawn in level' turned off in the [Category: {typeName}] config section"; return false; }
            }

            // Price weighting is on by default for a category without settings.
            bool usePrice = !CategorySettingsById.TryGetValue(typeId, out var cfg) || cfg.UsePrice.Value;
            // Returns null only for an empty list or zero total weight; the reason is set just
            // below.
            item = WeightedOrRandom(list, usePrice);
            if (item == null) _lastPoolFailReason = $"weighted pick from the '{typeName}' pool returned null";
            return item != null;
        }

        // Any enabled category (health packs only with a chance above 0), used to fill up to MinItemsPerLevel.
        private static bool GetRandomShopItem(out Item item)
        {
            // Used only by the MinItemsPerLevel fill.
            item = null;
            // Every enabled category is a candidate whatever its chance, except health packs,
            // which need a chance above 0.
            List<CategorySettings> categories = CategorySettingsById.Values
                .Where(c => c.Enabled.Value && (c.TypeId != (int)SemiFunc.itemType.healthPack || c.Chance.Value > 0f))
                .ToList();
            // Shuffled so the first category that yields an item is random each call.
            Shuffle(categories);
            foreach (var cat in categories)
            {
                // Each failed category overwrites _lastPoolFailReason; only the last one's reason
                // remains.
                if (GetRandomItemOfType(cat.TypeId, out Item picked) && picked != null)
                {
                    item = picked;
                    return true;
                }
            }
            return false;
        }

        private static Dictionary<string, Item> _cachedItemDictionary;
        /// <summary>
        /// Type id to spawnable items; replaced as a whole by RefreshCachedItemLists, never edited
        /// in place.
        /// </summary>
        private static Dictionary<int, List<Item>> _cachedByType = new Dictionary<int, List<Item>>();
        /// <summary>
        /// Game time (Time.time) of the last rebuild, checked by GetRandomItemOfType.
        /// </summary>
        private static float _lastItemRefreshTime;

        // Groups the spawnable items by category.
        private static void RefreshCachedItemLists()
        {
            // Returns without changing the pool if StatsManager or its dictionary is not there
            // yet.
            var items = StatsManager.instance?.itemDictionary;
            if (items == null) return;
            _cachedItemDictionary = items;
            var dict = new Dictionary<int, List<Item>>();
            // The filter accepts every type here; GetCandidates still drops items without a
            // positive value and those outside the value filters.
            foreach (var item in GetCandidates(i => true))
            {
                int id = (int)item.itemType;
                if (!dict.TryGetValue(id, out var list)) { list = new List<Item>(); dict[id] = list; }
                list.Add(item);
            }
            // The new dictionary is built fully before it replaces the old one.
            _cachedByType = dict;
            _lastItemRefreshTime = Time.time;
            DebugLog("Cache refreshed: " + string.Join(", ", dict.OrderBy(kv => kv.Key).Select(kv => $"{CategoryName(kv.Key)}={kv.Value.Count}").ToArray()));
        }

        // Value filter (MinItemValue / MaxItemValue).
        private static bool PassesValueFilter(Item item)
        {
            // An item without value data counts as 0, which passes only when MinItemValue is off.
            float v = item.value != null ? item.value.valueMin : 0f;
            // Example: Min 1000, Max 0 rejects valueMin 500 and accepts 2000 with no upper bound.
            return (MinItemValue.Value <= 0 || v >= MinItemValue.Value)
                && (MaxItemValue.Value <= 0 || v <= MaxItemValue.Value);
        }

        // Category master switch, then the item's own 'Spawn in level' switch.
        private static bool IsItemAllowed(Item item)
        {
            // The category switch is checked first, so an item whose own switch is ON still cannot
            // spawn in an OFF category.
            if (CategorySettingsById.TryGetValue((int)item.itemType, out var cat) && !cat.Enabled.Value) return false;
            // An item with no config entry is allowed.
            return !ItemSpawnEntries.TryGetValue(item.name, out var en) || en.Value;
        }

        // Readable chance for the spawn log line (shows 'off' when the category switch is disabled).
        private static string ChanceLabel(CategorySettings c)
        {
            // Shows 'off' instead of the chance when the category master switch is OFF.
            if (!c.Enabled.Value) return "off";
            return GetScaledChance(c.Chance.Value).ToString("F2") + "%";
        }

        // ==== Spawn logic ====
        private static bool HasValuablePropSwitch(ValuableVolume volume)
        {
            // Volumes under a ValuablePropSwitch are excluded from both spawn passes.
            return volume.GetComponentInParent<ValuablePropSwitch>() != null;
        }

        // Picks a category that fits the volume's size and wins its chance roll; false (reason in _lastSkipReason) if none does.
        private static bool ChooseCategoryForVolume(ValuableVolume volume, out int typeId)
        {
            // Both outputs are reset so a failure never leaves an old category or reason.
            typeId = -1;
            _lastSkipReason = null;
            if (HasValuablePropSwitch(volume))
            {
                _lastSkipReason = "volume belongs to a ValuablePropSwitch";
                return false;
            }

            var volumeType = volume.VolumeType;
            // Tiny maps to 0, Small to 1, and every other volume type to 2, matching
            // VolumeClassOf.
            int volumeClass = volumeType == ValuableVolume.Type.Tiny ? 0 : (volumeType == ValuableVolume.Type.Small ? 1 : 2);
            // Only categories whose size class matches the volume are considered.
            List<CategorySettings> candidates = CategorySettingsById.Values
                .Where(c => c.Chance != null && VolumeClassOf(c.TypeId) == volumeClass)
                .ToList();
            // Empty before InitializeItemListsWhenReady has registered the categories.
            if (candidates.Count == 0)
            {
                _lastSkipReason = $"no item category is configured for volume type {(int)volumeType} (config not initialized yet?)";
                return false;
            }

            List<CategorySettings> enabled = candidates.Where(c => c.Enabled.Value).ToList();
            if (enabled.Count == 0)
            {
                _lastSkipReason = "every category for this volume type is turned off (master switch)";
                return false;
            }

            // Rolled in random order and the first success wins, so no category always gets the
            // first roll.
            Shuffle(enabled);
            foreach (var cat in enabled)
            {
                // Example: upgrades at 2.5 % after 3 levels with multiplier 0.1 roll against 3.25
                // %.
                float chance = GetScaledChance(cat.Chance.Value);
                // Categories at 0 % never roll.
                if (chance <= 0f) continue;
                // The float Random.Range includes both ends, so 100 % always passes.
                if (UnityEngine.Random.Range(0f, 100f) <= chance)
                {
                    typeId = cat.TypeId;
                    return true;
                }
            }
            // Lists every enabled candidate with its scaled chance.
            _lastSkipReason = "chance rolls failed (" + string.Join(", ", enabled.Select(c => $"{c.Name} {GetScaledChance(c.Chance.Value):F2}%").ToArray()) + ")";
            return false;
        }

        // Tries to spawn one extra in the volume; true if an item was spawned.
        private static bool RandomItemSpawn(ValuableVolume volume)
        {
            // The name is read while the volume is still known to exist, for use in later log
            // lines.
            string volumeName = SafeName(volume);
            // Every volume offered counts as tried, including those skipped later.
            _dbgTried++;
            if (!IsVolumeStillValid(volume))
            {
                _dbgSkipped++;
                DebugLog("[SKIP] volume '" + volumeName + "': no longer valid or not active");
                return false;
            }
            // The category is chosen first; the item is then picked only from that category's
            // pool.
            if (!ChooseCategoryForVolume(volume, out int typeId))
            {
                _dbgSkipped++;
                DebugLog("[SKIP] volume '" + volumeName + "': " + _lastSkipReason);
                return false;
            }

            string typeName = CategoryName(typeId);
            // The chance roll has already passed here, so a failure counts as 'no item' rather
            // than as skipped.
            if (!GetRandomItemOfType(typeId, out Item item) || item == null)
            {
                _dbgNoItem++;
                string msg = "volume '" + volumeName + "' (" + typeName + "): " + (_lastPoolFailReason ?? "no item available");
                _dbgFailures.Add("no item - " + msg);
                DebugLog("[NO ITEM] " + msg);
                return false;
            }

            // The volume's own position and rotation are used as they are.
            if (SpawnItem(item, volume.transform.position, volume.transform.rotation) == null)
            {
                RecordSpawnFailure(item, volume);
                return false;
            }
            // Marked as the game's own spawn marks a volume, so the MinItemsPerLevel fill passes it by.
            volume.gameObject.AddComponent<UsedVolumeTracker>();
            // True only when SpawnItem returned an object.
            return true;
        }

        /// <summary>
        /// Returns an empty list while StatsManager or its item dictionary is missing.
        /// </summary>
        private static List<Item> GetCandidates(Func<Item, bool> typeFilter)
        {
            // Items without value data or with a valueMin of 0 or less are never candidates, then
            // the Min/Max filters apply.
            if (StatsManager.instance?.itemDictionary == null) return new List<Item>();
            return StatsManager.instance.itemDictionary.Values
                .Where(typeFilter)
                .Where(i => i.value != null && i.value.valueMin > 0)
                .Where(PassesValueFilter)
                .ToList();
        }

        // Cheaper = higher chance. valueMin can be 0/NaN on some items; Mathf.Max(0.01, ...) plus a NaN/Infinity
        // guard keeps the weighted pick safe.
        private static Item WeightedOrRandom(List<Item> list, bool usePrice)
        {
            // Null for an empty list, so callers treat that as 'no item'.
            if (list == null || list.Count == 0) return null;
            float[] w = new float[list.Count];
            float totalW = 0f;
            for (int i = 0; i < list.Count; i++)
            {
                // Weight is 1/valueMin, capped at 100 by the 0.01 floor. Example: values 100 and
                // 400 give 0.01 and 0.0025, so the first is picked 80 % of the time.
                w[i] = usePrice ? (1f / Mathf.Max(0.01f, list[i].value.valueMin)) : 1f;
                totalW += w[i];
            }
            // A NaN or infinite total falls back to a uniform pick.
            if (float.IsNaN(totalW) || float.IsInfinity(totalW)) return list[UnityEngine.Random.Range(0, list.Count)];
            // A total of 0 or less returns null.
            if (totalW <= 0f) return null;
            // The roll is spent item by item; the item that brings it to 0 or below is chosen.
            float roll = UnityEngine.Random.Range(0f, totalW);
            for (int i = 0; i < list.Count; i++)
            {
                roll -= w[i];
                if (roll <= 0f) return list[i];
            }
            // Covers float rounding that leaves the roll slightly above 0 after the last item.
            return list[list.Count - 1];
        }

        // Current spawn chance after level scaling (grows with every completed level, capped at 100%).
        private static float GetScaledChance(float baseChance)
        {
            // Without scaling, or without a RunManager, the base chance is returned unchanged.
            if (!EnableLevelScaling.Value || RunManager.instance == null) return baseChance;
            int floor = RunManager.instance.levelsCompleted;
            // Example: base 2.5 %, 3 completed levels, multiplier 0.1 gives 2.5 × 1.3 = 3.25 %; no
            // result goes above 100.
            return Mathf.Min(baseChance * (1f + floor * LevelScalingMultiplier.Value), 100f);
        }

        private static bool IsPositionValid(Vector3 pos)
        {
            // Rejects any NaN coordinate and the exact origin.
            return !float.IsNaN(pos.x) && !float.IsNaN(pos.y) && !float.IsNaN(pos.z) && pos != Vector3.zero;
        }

        // Skips volumes that were destroyed or deactivated instead of spawning at a stale position.
        private static bool IsVolumeStillValid(ValuableVolume volume)
        {
            // Unity's null check also catches a destroyed volume.
            if (volume == null) return false;
            // Inactive parents make the volume inactive in the hierarchy too.
            return volume.gameObject != null && volume.gameObject.activeInHierarchy;
        }

        // ==== Health pack drops from enemies ====
        // When an enemy despawns and its valuable-drop counter went up, an item is dropped where it died (host / singleplayer).
        [HarmonyPatch(typeof(EnemyParent), "Despawn")]
        private class DespawnPatch
        {
            /// <summary>
            /// Reads the counter through Enemy and Health by reflection; a missing field gives 0,
            /// and any exception in the chain is caught and also gives 0.
            /// </summary>
            private static int GetSpawnValuableCurrent(EnemyParent ep)
            {
                try
                {
                    Enemy enemy = AccessTools.Field(typeof(EnemyParent), "Enemy")?.GetValue(ep) as Enemy;
                    EnemyHealth health = AccessTools.Field(typeof(Enemy), "Health")?.GetValue(enemy) as EnemyHealth;
                    FieldInfo valField = AccessTools.Field(typeof(EnemyHealth), "spawnValuableCurrent");
                    return valField == null ? 0 : (int)valField.GetValue(health);
                }
                catch (Exception e)
                {
                    DebugLog("Error reading spawnValuableCurrent: " + e.Message);
                    return 0;
                }
            }

            /// <summary>
            /// Passed from Prefix to Postfix through Harmony's __state; it holds the counter and
            /// position from before the despawn.
            /// </summary>
            private class DropState { public int Valuables; public bool HasPosition; public Vector3 Position; }

            /// <summary>
            /// Uses CustomValuableSpawnTransform when set, otherwise CenterTransform, and returns
            /// that position 1 unit higher.
            /// </summary>
            private static bool TryGetDropPosition(EnemyParent ep, out Vector3 position)
            {
                position = Vector3.zero;
                try
                {
                    FieldInfo enemyField = AccessTools.Field(typeof(EnemyParent), "Enemy");
                    if (enemyField == null) return false;
                    // A field that is not an Enemy, or a destroyed one, gives no position.
                    if (!(enemyField.GetValue(ep) is Enemy enemy) || enemy == null) return false;
                    Transform t = enemy.CustomValuableSpawnTransform != null ? enemy.CustomValuableSpawnTransform : enemy.CenterTransform;
                    if (t == null) return false;
                    position = t.position + Vector3.up;
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Matches on the lowercased EnemyParent name; the small-enemy test comes first, so a
            /// name containing both "small" and "large" gets an upgrade.
            /// </summary>
            private static SemiFunc.itemType GetLootTypeForEnemy(EnemyParent ep)
            {
                if (!EnableEnemyLootTables.Value)
                    return SemiFunc.itemType.healthPack;
                // A null name becomes empty and so falls through to health packs.
                string name = (ep.name ?? "").ToLower();
                if (name.Contains("gnome") || name.Contains("small")) return SemiFunc.itemType.item_upgrade; // small enemies: upgrades
                if (name.Contains("large") || name.Contains("boss")) return SemiFunc.itemType.drone;          // large enemies / bosses: drones
                return SemiFunc.itemType.healthPack;                                                           // everything else
            }

            /// <summary>
            /// A state object is always created, so Postfix never sees null; on clients it keeps
            /// its zero defaults.
            /// </summary>
            private static void Prefix(EnemyParent __instance, out DropState __state)
            {
                __state = new DropState { Valuables = 0, HasPosition = false, Position = Vector3.zero };
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                // Read before the despawn so Postfix can tell whether the despawn raised the
                // counter.
                __state.Valuables = GetSpawnValuableCurrent(__instance);
                if (TryGetDropPosition(__instance, out Vector3 pos))
                {
                    __state.HasPosition = true;
                    __state.Position = pos;
                }
            }

            /// <summary>
            /// Runs after the game's despawn; host or singleplayer only, and only while enemy drops
            /// are switched on.
            /// </summary>
            private static void Postfix(EnemyParent __instance, DropState __state)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !SpawnHealthPacksFromEnemies.Value) return;
                if (__state == null) return;
                // A despawn that did not raise the counter drops nothing.
                int nowValuables = GetSpawnValuableCurrent(__instance);
                if (nowValuables <= __state.Valuables) return; // no drop on this despawn

                string enemyName = __instance.name;

                // Drop chance roll (0..100%)
                float roll = UnityEngine.Random.Range(0f, 100f);
                // Example: at 60 %, a roll of 72.3 fails; at 100 %, every roll passes.
                if (roll > HealthPackDropChance.Value) { DebugLog($"[DROP] {enemyName}: drop roll failed ({roll:F1} > {HealthPackDropChance.Value:F1}%)"); return; }

                // Loot type by enemy name, with health packs as fallback
                SemiFunc.itemType lootType = GetLootTypeForEnemy(__instance);
                // The enemy's loot type is tried first; if that pool gives nothing, health packs
                // are tried.
                if (!GetRandomItemOfType(lootType, out Item item))
                {
                    // no item in the enemy's pool: fall back to health packs
                    if (!GetRandomItemOfType(SemiFunc.itemType.healthPack, out item)) { DebugLog($"[DROP] {enemyName}: no item available ({_lastPoolFailReason})"); return; }
                }
                // Guards against a successful lookup that still returned no item.
                if (item == null) return;

                try
                {
                    // Prefer the position from before the despawn, else the current one
                    Vector3 spawnPos = __state.Position;
                    // The position from before the despawn is preferred; the current one is used
                    // only when none was saved.
                    bool havePos = __state.HasPosition;
                    // The current position is read again even when a saved one exists, only to log
                    // how far the enemy moved.
                    if (TryGetDropPosition(__instance, out Vector3 currentPos))
                    {
                        if (havePos && (currentPos - spawnPos).magnitude > 1f)
                            DebugLog($"[DROP] {enemyName} moved {(currentPos - spawnPos).magnitude:F1}m during despawn; using its position from before despawning");
                        if (!havePos) { spawnPos = currentPos; havePos = true; }
                    }
                    // Without either position nothing is dropped.
                    if (!havePos) { DebugLog($"[DROP] {enemyName}: no drop position available, skipping"); return; }

                    // Zero and NaN positions are rejected here, before SpawnItem would reject them
                    // too.
                    if (!IsPositionValid(spawnPos))
                    {
                        DebugLog($"[DROP] {enemyName} has an invalid drop position {spawnPos}, skipping");
                        return;
                    }

                    // Drop the item in place of the dead enemy
                    GameObject dropped = SpawnItem(item, spawnPos, Quaternion.identity);
                    // The drop goes through SpawnItem, so it gets a SpawnedItemTracker and counts
                    // as an extra for extraction and map hiding.
                    if (dropped == null)
                    {
                        DebugLog($"[DROP FAIL] {item.name} from {enemyName}: {_lastSpawnFailReason ?? "unknown reason"}");
                        return;
                    }
                    // The log shows the loot type from the enemy name even when the fallback gave
                    // a health pack.
                    DebugLog($"[DROP] {item.name} from {enemyName} ({lootType}) at {spawnPos}");
                    // Same 3 s verification as level spawns (debug mode only).
                    if (DebugMode.Value && Instance != null)
                        Instance.StartCoroutine(Instance.VerifySpawnedItems(new List<SpawnRecord> { new SpawnRecord { Obj = dropped, Name = item.name, Pos = spawnPos } }));
                }
                catch (Exception e)
                {
                    // Only the message is logged; the despawn itself has already finished.
                    DebugLog("Error spawning enemy loot: " + e.Message);
                }
            }
        }
    }
}
