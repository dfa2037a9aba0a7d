/*
 * Checks what loading the plug-in did, using the log and settings file that Host captured once at
 * load. It covers which game methods were patched, which settings sections and keys were written,
 * and whether a value already saved in the file survived. The file text is matched with its \n
 * line endings and its key = value spacing.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace REPO_All_Shop_Items_in_Level.Tests
{
    public class LoadTests : LevelTest
    {
        [Fact]
        public void Load_patches_the_game_and_writes_the_general_settings_keeping_a_saved_value()
        {
            Assert.Contains("Plugin REPO_All_Shop_Items_in_Level is loaded!", Host.LoadLog);
            // Each of these game methods must list the plug-in's GUID among its Harmony patch
            // owners.
            foreach (var method in new[] { AccessTools.Method(typeof(ValuableDirector), "VolumesAndSwitchSetup"), AccessTools.Method(typeof(ValuableDirector), "Spawn"),
                AccessTools.Method(typeof(Map), "AddCustom"), AccessTools.Method(typeof(ExtractionPoint), "DestroyAllPhysObjectsInHaulList"), AccessTools.Method(typeof(EnemyParent), "Despawn") })
                Assert.Contains(MyPluginInfo.PLUGIN_GUID, Harmony.GetPatchInfo(method).Owners);
            foreach (string section in new[] { "0_General", "1_Debug", "2_Filters", "3_LevelScaling", "4_Announce", "5_EnemyLoot" })
                Assert.Contains("[" + section + "]", Host.LoadedSettings);
            Assert.Contains("\nMinItemsPerLevel = 0\n", Host.LoadedSettings);
            // 4000 is the value Host wrote before load; it stays in the file and becomes the
            // entry's value.
            Assert.Contains("\nAnnounceValueThreshold = 4000\n", Host.LoadedSettings);
            Assert.Equal(4000f, Plugin.AnnounceValueThreshold.Value);
        }

        [Fact]
        public void Item_settings_get_a_section_per_type_with_default_chances_and_unique_labels()
        {
            // The counts follow the items Host registered: two carts, two upgrades and one of each
            // other type.
            Assert.Contains("Category sections created: cart=2, drone=1, grenade=1, healthPack=1, item_upgrade=2, orb=1", Host.LoadLog);
            // [^\[]* cannot cross the next section header, so each SpawnChance must sit in its own
            // type's section.
            foreach (var (type, chance) in new[] { ("healthPack", "0"), ("item_upgrade", "2.5"), ("drone", "0.95"), ("cart", "0.5"), ("grenade", "0.5"), ("orb", "0.5") })
                Assert.Matches(@"\[Category: " + type + @"\]\n[^\[]*\nSpawnChance = " + Regex.Escape(chance) + "\n", Host.LoadedSettings);
            // The two Cart items get distinct keys, the second with its item name in parentheses,
            // and the grenade's key uses its item name.
            foreach (string key in new[] { "Spawn in level | Cart", "Spawn in level | Cart (Item Cart Small)", "Show on map | Item Grenade", "Category enabled", "Category show on map", "UseShopPriceForItemSelection" })
                Assert.Contains("\n" + key + " = true\n", Host.LoadedSettings);
        }
    }
}
