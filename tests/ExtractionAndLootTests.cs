/*
 * Tests two things done with extras spawned into a level: extracting at a point buys and removes
 * the extras standing in that point's room, and a despawning enemy drops one extra whose type
 * follows the enemy's name. Each test starts from the empty level that LevelTest's constructor
 * prepares. It builds rooms or enemies by hand, calls the patched game method, then reads the
 * result back through Host.Stats and Host.Extras.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace REPO_All_Shop_Items_in_Level.Tests
{
    public class ExtractionAndLootTests : LevelTest
    {
        /// <summary>
        /// Puts an extraction point at (x, 1, 0) with an extraction room centred on it. The 10×4×10
        /// trigger reaches 5 units either side in x and z, so x=50 covers 45..55 and x=80 covers
        /// 75..85.
        /// </summary>
        private static ExtractionPoint PointWithRoom(float x)
        {
            var point = new GameObject("Extraction Point " + x).AddComponent<ExtractionPoint>();
            point.transform.position = new Vector3(x, 1, 0);
            var room = new GameObject("Extraction Room " + x).AddComponent<RoomVolume>();
            room.Extraction = true;
            room.transform.position = point.transform.position;
            var box = room.gameObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(10, 4, 10);
            return point;
        }

        [Fact]
        public void Extraction_buys_and_removes_the_extras_in_its_own_room()
        {
            Host.Chance(SemiFunc.itemType.item_upgrade, 100);
            Host.Set("Category: item_upgrade", "Spawn in level | Health Upgrade", false);
            for (int i = 1; i <= 4; i++) Host.Volume(ValuableVolume.Type.Tiny, i);
            // Only the Energy Upgrade can spawn, so the four extras are Energy Upgrades, one in
            // each tiny volume at x=1..4.
            var extras = Host.PlayLevel();
            ExtractionPoint point = PointWithRoom(50), otherPoint = PointWithRoom(80);
            // extras[0] stands in the first room. extras[1] is in it too but has no
            // RoomVolumeCheck, and it is still expected to be bought. extras[2] stays at x=3,
            // outside both rooms, and extras[3] moves into the other room.
            extras[0].transform.position = new Vector3(52, 1, 1);
            Object.Destroy(extras[1].GetComponent<RoomVolumeCheck>());
            extras[1].transform.position = new Vector3(50, 1, 4);
            extras[3].transform.position = new Vector3(81, 1, 1);

            point.DestroyAllPhysObjectsInHaulList();

            // Two Energy Upgrades are counted, one for each extra in the first room; the extras in
            // the other room or in no room are left in place.
            var bought = new Dictionary<string, int> { ["Item Upgrade Energy"] = 2 };
            Assert.Equal(bought, Host.Stats.itemsPurchased);
            Assert.True(extras[0] == null && extras[1] == null);
            Assert.False(extras[2] == null || extras[3] == null);

            // With ExtractionSavesItems off, extracting at the other point neither removes
            // extras[3] nor adds a purchase.
            Host.Set(Plugin.ExtractionSavesItems, false);
            otherPoint.DestroyAllPhysObjectsInHaulList();
            Assert.False(extras[3] == null);
            Assert.Equal(bought, Host.Stats.itemsPurchased);
        }

        /// <summary>
        /// The Enemy child stands at the given position and has a health component, so Drop can set
        /// its health to 0.
        /// </summary>
        private static EnemyParent Enemy(string name, Vector3 position)
        {
            var parent = new GameObject(name).AddComponent<EnemyParent>();
            parent.Enemy = new GameObject("Enemy").AddComponent<Enemy>();
            parent.Enemy.transform.parent = parent.transform;
            parent.Enemy.transform.position = position;
            parent.Enemy.CenterTransform = parent.Enemy.transform;
            parent.Enemy.Health = parent.Enemy.gameObject.AddComponent<EnemyHealth>();
            return parent;
        }

        // The type and position of the item that the enemy dropped as it despawned, if any; the item is removed.
        private static (SemiFunc.itemType Type, Vector3 Position)? Drop(EnemyParent enemy, bool killed = true)
        {
            // Health 0 marks a kill; with killed false the health is left as the component was
            // created.
            if (killed) enemy.Enemy.Health.healthCurrent = 0;
            enemy.Despawn();
            var drops = Host.Extras();
            if (drops.Count == 0) return null;
            // Assert.Single fails the test if one despawn made more than one extra.
            GameObject drop = Assert.Single(drops);
            var dropped = (Host.ItemOf(drop).itemType, drop.transform.position);
            // Destroying the drop keeps it out of the next call's Host.Extras, so several enemies
            // can be checked one after another.
            Object.Destroy(drop);
            return dropped;
        }

        [Fact]
        public void A_killed_enemy_drops_the_item_type_its_name_gives_where_it_was()
        {
            foreach (var (name, type) in new[] { ("Enemy Gnome", SemiFunc.itemType.item_upgrade), ("Enemy Boss", SemiFunc.itemType.drone), ("Enemy Hunter", SemiFunc.itemType.healthPack) })
            {
                // Each drop appears 1 unit above the enemy: (5, 0, 5) gives (5, 1, 5).
                Assert.Equal((type, new Vector3(5, 1, 5)), Drop(Enemy(name, new Vector3(5, 0, 5))));
            }

            var gnome = Enemy("Enemy Gnome", new Vector3(5, 0, 5));
            // A custom valuable spawn point takes over the position, so (7, 2, 7) plus 1 in y
            // gives (7, 3, 7). With item_upgrade disabled, the gnome drops a health pack instead.
            gnome.Enemy.CustomValuableSpawnTransform = new GameObject("Valuable Spawn").transform;
            gnome.Enemy.CustomValuableSpawnTransform.position = new Vector3(7, 2, 7);
            Host.Set("Category: item_upgrade", "Category enabled", false);
            Assert.Equal((SemiFunc.itemType.healthPack, new Vector3(7, 3, 7)), Drop(gnome));

            // With loot tables off even the boss drops a health pack, and an enemy that despawns
            // without being killed drops nothing.
            Host.Set(Plugin.EnableEnemyLootTables, false);
            Assert.Equal(SemiFunc.itemType.healthPack, Drop(Enemy("Enemy Boss", new Vector3(5, 0, 5)))?.Type);
            Assert.Null(Drop(Enemy("Enemy Hunter", new Vector3(5, 0, 5)), killed: false));
        }
    }
}
