/*
 * Tests how the plug-in fills a level's valuable volumes with shop items: which volumes get used,
 * the minimum and maximum counts, the multiplayer rules, announcements, debug logging, value
 * filters, price weighting and level scaling. Each test raises the chances and settings it needs
 * through Host and places tiny, small or big volumes at known x positions. It then plays the level
 * and identifies each extra by its x position or item name. Upgrades plays a whole new level, so
 * one test can compare several settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace REPO_All_Shop_Items_in_Level.Tests
{
    public class LevelTests : LevelTest
    {
        /// <summary>
        /// Gives every item type except healthPack the same chance.
        /// </summary>
        private static void AllChances(float chance)
        {
            foreach (var type in new[] { SemiFunc.itemType.item_upgrade, SemiFunc.itemType.drone, SemiFunc.itemType.orb, SemiFunc.itemType.cart, SemiFunc.itemType.grenade })
                Host.Chance(type, chance);
        }

        [Fact]
        public void Extras_fill_only_free_volumes_of_their_size_class()
        {
            AllChances(100);
            Host.Volume(ValuableVolume.Type.Tiny, 1);
            Host.Volume(ValuableVolume.Type.Small, 2);
            Host.Volume(ValuableVolume.Type.Big, 3);
            var director = new GameObject("ValuableDirector").AddComponent<ValuableDirector>();
            // Spawning into the big volume at x=4 through the director beforehand makes it an
            // occupied volume.
            director.Spawn(Host.Volume(ValuableVolume.Type.Big, 4));
            // This tiny volume sits under a ValuablePropSwitch, and no extra is expected in it.
            Host.Volume(ValuableVolume.Type.Tiny, 5, parent: new GameObject("Switch").AddComponent<ValuablePropSwitch>().transform);

            // Keyed by x: the tiny volume gets an upgrade, the small one a drone and the big one
            // an orb, cart or grenade. The occupied x=4 and the switched x=5 are expected to stay
            // out.
            var extras = Host.PlayLevel().ToDictionary(e => e.transform.position.x, Host.ItemOf);

            Assert.Equal(new[] { 1f, 2f, 3f }, extras.Keys.OrderBy(x => x));
            Assert.Equal(SemiFunc.itemType.item_upgrade, extras[1].itemType);
            Assert.Equal(SemiFunc.itemType.drone, extras[2].itemType);
            Assert.Contains(extras[3].itemType, new[] { SemiFunc.itemType.orb, SemiFunc.itemType.cart, SemiFunc.itemType.grenade });
        }

        [Fact]
        public void Minimum_fill_uses_volumes_that_the_first_pass_left_empty()
        {
            Host.Chance(SemiFunc.itemType.item_upgrade, 100);
            // Only upgrades can roll, and in the test above they went to tiny volumes, not small
            // ones. So the first pass leaves the small volume at x=2 empty, and a minimum of 2 is
            // expected to fill it.
            Host.Set(Plugin.MinItemsPerLevel, 2);
            Host.Volume(ValuableVolume.Type.Tiny, 1);
            Host.Volume(ValuableVolume.Type.Small, 2);

            var extras = Host.PlayLevel();

            Assert.Equal(new[] { 1f, 2f }, extras.Select(e => e.transform.position.x).OrderBy(x => x));
        }

        [Fact]
        public void Multiplayer_extras_are_room_objects_that_only_the_master_client_makes_in_a_room()
        {
            Host.Chance(SemiFunc.itemType.drone, 100);
            Host.Volume(ValuableVolume.Type.Small, 1);
            // Connected and in a room, but not the master client: nothing spawns, and no Found
            // message shows that no search took place.
            SemiFunc.multiplayer = true;
            PhotonNetwork.IsConnected = PhotonNetwork.InRoom = true;
            Assert.Empty(Host.PlayLevel());
            Assert.DoesNotContain("Found", Host.Log);

            // Master client but not in a room: the level plays, yet 0 items are spawned.
            PhotonNetwork.IsMasterClient = true;
            PhotonNetwork.InRoom = false;
            Assert.Empty(Host.PlayLevel());
            Assert.Contains("Spawned 0 items", Host.Log);

            PhotonNetwork.InRoom = true;
            // Master client in a room: the extra is a copy of the prefab with Unity's (Clone)
            // suffix, and its instantiation data carries the SIIL_EXTRA marker.
            var extra = Assert.Single(Host.PlayLevel());
            Assert.Equal("Item Drone Battery(Clone)", extra.name);
            Assert.Equal(new object[] { "SIIL_EXTRA" }, extra.GetComponent<PhotonView>().InstantiationData);
        }

        [Fact]
        public void A_rare_spawn_is_announced_from_the_threshold_on()
        {
            Host.Chance(SemiFunc.itemType.item_upgrade, 100);
            Host.Set("Category: item_upgrade", "Spawn in level | Health Upgrade", false);
            // The Energy Upgrade is worth 4000, one below the threshold of 4001, so it is not
            // announced.
            Host.Set(Plugin.AnnounceValueThreshold, 4001f);
            Host.Volume(ValuableVolume.Type.Tiny, 1);
            Assert.Single(Host.PlayLevel());
            Assert.DoesNotContain("[RARE SPAWN]", Host.Log);

            // At a threshold of exactly 4000 it is announced, with its position given to two
            // decimals.
            Host.Set(Plugin.AnnounceValueThreshold, 4000f);
            Host.Volume(ValuableVolume.Type.Tiny, 2);
            Host.PlayLevel();
            Assert.Contains("[RARE SPAWN] Item Upgrade Energy (value ~4000) at (2.00, 1.00, 10.00)", Host.Log);
        }

        [Fact]
        public void Debug_mode_logs_each_miss_a_summary_and_a_check_3_s_later()
        {
            Host.Set(Plugin.DebugMode, true);
            Host.Chance(SemiFunc.itemType.item_upgrade, 100);
            Host.Chance(SemiFunc.itemType.orb, 100);
            Host.Set("Category: orb", "Spawn in level | Orb", false);
            Host.Volume(ValuableVolume.Type.Tiny, 1);
            Host.Volume(ValuableVolume.Type.Tiny, 2);
            Host.Volume(ValuableVolume.Type.Small, 3);
            Host.Volume(ValuableVolume.Type.Big, 4);
            // Five volumes are tried: the small one fails its roll because drone chance is 0, and
            // the big one has no item because the orb is switched off. Among the three tiny ones,
            // one of them placed at the origin, the summary expects two spawns and one failure.
            Host.Volume(ValuableVolume.Type.Tiny, 0).transform.position = Vector3.zero;

            var extras = Host.PlayLevel();
            // Destroying one spawned extra makes the later check find 1 of 2 still present.
            Object.Destroy(extras[0]);

            Assert.Contains("[DEBUG] [SKIP] volume 'Volume Small 3': chance rolls failed", Host.Log);
            Assert.Contains("[DEBUG] [NO ITEM] volume 'Volume Big 4' (orb)", Host.Log);
            Assert.Contains("[DEBUG] [SPAWN FAIL] 'Item Upgrade", Host.Log);
            Assert.Contains("[DEBUG] [SUMMARY] volumes tried=5 | spawned=2 | skipped (chance/disabled/invalid)=1 | no item available=1 | spawn failed=1", Host.Log);
            // 2.9 s is just short of the 3 s delay; the next 0.2 s crosses it.
            PlayerLoop.RunFrame(2.9f);
            Assert.DoesNotContain("[VERIFY]", Host.Log);
            PlayerLoop.RunFrame(0.2f);
            Assert.Contains("[DEBUG] [VERIFY] MISSING: 'Item Upgrade", Host.Log);
            Assert.Contains("[DEBUG] [VERIFY] 1/2 spawned items are still present", Host.Log);
        }

        [Fact]
        public void MaxItemsPerLevel_caps_the_rolls_and_the_minimum_fill()
        {
            // Four volumes at chance 100 would give four upgrades, but a maximum of 2 stops at 2.
            // In the second case, chance 0 leaves the minimum fill to place 4, but the maximum of
            // 3 caps it at 3.
            Assert.Equal(2, Upgrades(4, () => Host.Set(Plugin.MaxItemsPerLevel, 2)).Count);
            Assert.Equal(3, Upgrades(4, () =>
            {
                Host.Chance(SemiFunc.itemType.item_upgrade, 0);
                Host.Set(Plugin.MinItemsPerLevel, 4);
                Host.Set(Plugin.MaxItemsPerLevel, 3);
            }).Count);
        }

        [Fact]
        public void Value_filters_and_switches_narrow_the_item_pool()
        {
            // Kinds returns the distinct upgrade names from 8 tiny volumes with price weighting
            // off, so both upgrades can appear.
            string[] Kinds(Action settings) => Upgrades(8, () => { Host.Set("Category: item_upgrade", "UseShopPriceForItemSelection", false); settings(); }).Distinct().OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "Item Upgrade Energy", "Item Upgrade Health" }, Kinds(() => { }));
            // Health is worth 1000 and Energy 4000, so a minimum of 2000 leaves Energy and a
            // maximum of 2000 leaves Health.
            Assert.Equal(new[] { "Item Upgrade Energy" }, Kinds(() => Host.Set(Plugin.MinItemValue, 2000f)));
            Assert.Equal(new[] { "Item Upgrade Health" }, Kinds(() => Host.Set(Plugin.MaxItemValue, 2000f)));
            Assert.Equal(new[] { "Item Upgrade Energy" }, Kinds(() => Host.Set("Category: item_upgrade", "Spawn in level | Health Upgrade", false)));
            // With the whole category disabled, nothing spawns.
            Assert.Empty(Kinds(() => Host.Set("Category: item_upgrade", "Category enabled", false)));
        }

        [Fact]
        public void Price_weighting_picks_the_cheaper_item_more_often()
        {
            // Health costs 1000 and Energy 4000. With price weighting, the cheaper Health Upgrade
            // is expected in 70 to 100 of 100 volumes; with even odds, in 35 to 65.
            int weighted = Upgrades(100, () => { }).Count(n => n == "Item Upgrade Health");
            int even = Upgrades(100, () => Host.Set("Category: item_upgrade", "UseShopPriceForItemSelection", false)).Count(n => n == "Item Upgrade Health");
            Assert.InRange(weighted, 70, 100);
            Assert.InRange(even, 35, 65);
        }

        [Fact]
        public void Level_scaling_raises_the_chance_with_the_levels_completed()
        {
            // At chance 50 with 10 levels completed, scaling is expected to give all 20 volumes an
            // upgrade. Without scaling, the test expects 4 to 16 of the 20.
            Action halfChanceAfterTenLevels = () => { Host.Chance(SemiFunc.itemType.item_upgrade, 50); Host.Run.levelsCompleted = 10; };
            Assert.Equal(20, Upgrades(20, halfChanceAfterTenLevels).Count);
            Assert.InRange(Upgrades(20, () => { halfChanceAfterTenLevels(); Host.Set(Plugin.EnableLevelScaling, false); }).Count, 4, 16);
        }

        // The upgrades spawned in a new level of tiny volumes, with an upgrade chance of 100 unless the settings change it.
        private static List<string> Upgrades(int volumes, Action settings)
        {
            // NewLevel here undoes the previous call's settings, so several calls in one test
            // don't build on each other.
            Host.NewLevel();
            Host.Chance(SemiFunc.itemType.item_upgrade, 100);
            settings();
            for (int i = 1; i <= volumes; i++) Host.Volume(ValuableVolume.Type.Tiny, i);
            return Host.PlayLevel().Select(e => Host.ItemOf(e).name).ToList();
        }
    }
}
