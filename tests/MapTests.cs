/*
 * Tests hiding extras on the map. An extra whose item or category has its map setting off keeps
 * its object and physics, but its map icon is switched off once Map.AddCustom registers it. The
 * icon comes back when the camera sees the extra nearby, or when it is grabbed. AddToMap registers
 * the items and runs one 0.1 s frame; the tests then run more frames before reading the icon's
 * active state.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace REPO_All_Shop_Items_in_Level.Tests
{
    public class MapTests : LevelTest
    {
        private readonly Map _map = new GameObject("Map").AddComponent<Map>();

        private void AddToMap(IEnumerable<GameObject> items)
        {
            foreach (GameObject item in items) _map.AddCustom(item.GetComponent<MapCustom>());
            PlayerLoop.RunFrame(0.1f);
        }

        private static MapCustomEntity Icon(GameObject item) => item.GetComponent<MapCustom>().mapCustomEntity;

        /// <summary>
        /// Places count tiny volumes 50 units apart from x=0, where only Energy Upgrades can spawn,
        /// with the Energy Upgrade's map icon off.
        /// </summary>
        private static List<GameObject> HiddenEnergyUpgrades(int count)
        {
            Host.Chance(SemiFunc.itemType.item_upgrade, 100);
            Host.Set("Category: item_upgrade", "Spawn in level | Health Upgrade", false);
            Host.Set("Category: item_upgrade", "Show on map | Energy Upgrade", false);
            for (int i = 0; i < count; i++) Host.Volume(ValuableVolume.Type.Tiny, i * 50);
            return Host.PlayLevel();
        }

        [Fact]
        public void Extras_switched_off_lose_their_icon_and_nothing_else()
        {
            Host.Chance(SemiFunc.itemType.drone, 100);
            Host.Chance(SemiFunc.itemType.orb, 100);
            Host.Set("Category: drone", "Show on map | Drone", false);
            Host.Set("Category: orb", "Category show on map", false);
            Host.Set("Category: item_upgrade", "Show on map | Health Upgrade", false);
            SemiFunc.multiplayer = true;
            PhotonNetwork.IsConnected = PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
            Host.Volume(ValuableVolume.Type.Small, 2);
            Host.Volume(ValuableVolume.Type.Big, 3);
            var extras = HiddenEnergyUpgrades(1);
            // A client knows the drone only by its Photon marker.
            Object.Destroy(extras.Single(e => Host.ItemOf(e).itemType == SemiFunc.itemType.drone).GetComponent<SpawnedItemTracker>());
            // This item is placed outside the plug-in and has no SpawnedItemTracker, so it keeps
            // its icon even though the Health Upgrade's icon is off.
            var placed = Object.Instantiate(Host.Stats.itemDictionary["Item Upgrade Health"].prefab.Prefab, new Vector3(9, 1, 9), Quaternion.identity);

            AddToMap(extras.Append(placed));

            Assert.Equal(3, extras.Count);
            // The drone, hidden by its own key, the orb, hidden by its category, and the Energy
            // Upgrade all lose their icon, yet each stays active with its physics and collider.
            Assert.All(extras, e => Assert.False(Icon(e).gameObject.activeSelf));
            Assert.All(extras, e => Assert.True(e.activeSelf && e.GetComponent<PhysGrabObject>() != null && e.GetComponent<BoxCollider>() != null));
            Assert.True(Icon(placed).gameObject.activeSelf);
        }

        [Fact]
        public void A_hidden_extra_comes_back_once_the_camera_sees_it_nearby()
        {
            var extra = HiddenEnergyUpgrades(1).Single();
            AddToMap(new[] { extra });
            var camera = new GameObject("Camera").AddComponent<Camera>();
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.transform.position = new Vector3(1, 1.5f, 7.5f);
            wall.size = new Vector3(3, 3, 0.2f);
            bool Shown(Vector3 from, Vector3 towards)
            {
                camera.transform.position = from;
                camera.transform.rotation = Quaternion.LookRotation(towards - from);
                PlayerLoop.RunFrame(0.5f);
                return Icon(extra).gameObject.activeSelf;
            }

            // The extra sits at (0, 1, 10), 11 units from the camera, and the sight line crosses
            // the wall; it stays hidden.
            Assert.False(Shown(new Vector3(0, 1, -1), extra.transform.position));
            // Close by, but looking away from it.
            Assert.False(Shown(new Vector3(2, 2, 5), new Vector3(4, 3, 0)));
            // Close by and looking at it, but the sight line meets z=7.5 at (1, 1.5), the wall's
            // centre.
            Assert.False(Shown(new Vector3(2, 2, 5), extra.transform.position));
            Object.Destroy(wall.gameObject);
            Assert.True(Shown(new Vector3(2, 2, 5), extra.transform.position));
            // With no camera left, registering the extra again keeps the icon it already showed.
            Object.Destroy(camera.gameObject);
            AddToMap(new[] { extra });
            Assert.True(Icon(extra).gameObject.activeSelf);
        }

        [Fact]
        public void A_hidden_extra_comes_back_once_grabbed_or_picked_up()
        {
            var extras = HiddenEnergyUpgrades(2);
            AddToMap(extras);
            MapCustomEntity pickedUpIcon = Icon(extras[1]);
            // extras[0] is grabbed, and extras[1] is deactivated, which here stands for being
            // picked up.
            extras[0].GetComponent<PhysGrabObject>().grabbed = true;
            extras[1].SetActive(false);
            PlayerLoop.RunFrame(0.5f);

            Assert.True(Icon(extras[0]).gameObject.activeSelf);
            // Unity's == null is true for a destroyed object, so the picked-up extra's old icon
            // must be gone.
            Assert.True(pickedUpIcon == null);
            extras[1].SetActive(true);
            // Once reactivated and registered again, the extra gets a visible icon.
            AddToMap(new[] { extras[1] });
            Assert.True(Icon(extras[1]).gameObject.activeSelf);
        }
    }
}
