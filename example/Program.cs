// The host's part on the stand-ins: loads the plug-in as BepInEx does, gives the game its items and plays
// one level. The argument "multiplayer" plays it as the master client of a Photon room.
using System;
using System.Linq;
using Photon.Pun;
using REPO_All_Shop_Items_in_Level;
using UnityEngine;
using Object = UnityEngine.Object;

// Creating the component runs BaseUnityPlugin's constructor, which opens the settings file named
// after the plug-in GUID under Paths.ConfigPath, and then its Awake.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var stats = new GameObject("StatsManager").AddComponent<StatsManager>();
new GameObject("RunManager").AddComponent<RunManager>().levelsCompleted = 2;
(string Name, SemiFunc.itemType Type, float Value)[] items =
{
    ("Item Upgrade Player Health", SemiFunc.itemType.item_upgrade, 2000), ("Item Upgrade Player Energy", SemiFunc.itemType.item_upgrade, 1500),
    ("Item Drone Battery", SemiFunc.itemType.drone, 3000), ("Item Drone Feather", SemiFunc.itemType.drone, 4000),
    ("Item Health Pack Small", SemiFunc.itemType.healthPack, 500), ("Item Health Pack Large", SemiFunc.itemType.healthPack, 1500),
    ("Item Orb Zero Gravity", SemiFunc.itemType.orb, 6000), ("Item Cart Medium", SemiFunc.itemType.cart, 2500),
    ("Item Grenade Explosive", SemiFunc.itemType.grenade, 800), ("Item Melee Sword", SemiFunc.itemType.melee, 1200),
};
foreach (var (name, type, value) in items)
{
    // A prefab stays outside the scene, so the FindObjectsOfType calls below find only placed
    // copies, never these.
    var prefab = GameObject.CreatePrefab(name);
    // itemName drops the prefix, so "Item Melee Sword" becomes "Melee Sword".
    var item = new Item { name = name, itemName = name.Replace("Item ", ""), itemType = type, value = new Value { valueMin = value }, prefab = new PrefabRef { Prefab = prefab } };
    prefab.AddComponent<ItemAttributes>().item = item;
    prefab.AddComponent<PhysGrabObject>();
    prefab.AddComponent<RoomVolumeCheck>();
    prefab.AddComponent<MapCustom>();
    prefab.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
    // The key is the resource path that PhotonNetwork.InstantiateRoomObject looks up.
    PhotonNetwork.ResourceCache["Items/" + name] = prefab;
    stats.itemDictionary[name] = item;
}
// The plug-in looks for the item list every 0.5 s, then writes its item sections.
PlayerLoop.RunFrame(0.5f);

if (args.Contains("multiplayer"))
{
    SemiFunc.multiplayer = true;
    // With IsMasterClient set, SemiFunc.IsMasterClientOrSingleplayer stays true while multiplayer
    // is on.
    PhotonNetwork.IsConnected = PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
}

var director = new GameObject("ValuableDirector").AddComponent<ValuableDirector>();
var propSwitch = new GameObject("Valuable Prop Switch").AddComponent<ValuablePropSwitch>();
var volumeTypes = (ValuableVolume.Type[])Enum.GetValues(typeof(ValuableVolume.Type));
for (int i = 0; i < 350; i++)
{
    var volume = new GameObject("Valuable Volume " + i).AddComponent<ValuableVolume>();
    volume.VolumeType = volumeTypes[i % volumeTypes.Length];
    // The volumes lie on a grid 25 wide and 4 units apart, so volume 26 sits at (4, 1, 8).
    volume.transform.position = new Vector3(i % 25 * 4, 1, i / 25 * 4 + 4);
    // The first six sit under the prop switch. Of the rest, every third already holds a valuable:
    // 115 volumes, from 6 to 348.
    if (i < 6) volume.transform.parent = propSwitch.transform;
    else if (i % 3 == 0) director.Spawn(volume);
}
director.VolumesAndSwitchSetup();
PlayerLoop.RunFrame(0.1f);

// An item the game placed.
Object.Instantiate(stats.itemDictionary[items[0].Name].prefab.Prefab, new Vector3(2, 1, 2), Quaternion.identity);
var map = new GameObject("Map").AddComponent<Map>();
foreach (var mapCustom in Object.FindObjectsOfType<MapCustom>()) map.AddCustom(mapCustom);
PlayerLoop.RunFrame(0.1f);

var extras = Object.FindObjectsOfType<SpawnedItemTracker>().Select(t => t.gameObject).ToList();
var camera = new GameObject("Player Camera").AddComponent<Camera>();
// The camera sits two right, one up and three back from the first tracked object, looking at it.
// With none, it stays at the origin facing +z.
if (extras.Count > 0)
{
    camera.transform.position = extras[0].transform.position + new Vector3(2, 1, -3);
    camera.transform.rotation = Quaternion.LookRotation(extras[0].transform.position - camera.transform.position);
}
for (int frame = 0; frame < 3; frame++) PlayerLoop.RunFrame(0.5f);

var extraction = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
extraction.transform.position = new Vector3(50, 1, -20);
var room = new GameObject("Extraction Room").AddComponent<RoomVolume>();
room.Extraction = true;
room.transform.position = extraction.transform.position;
var roomBox = room.gameObject.AddComponent<BoxCollider>();
roomBox.isTrigger = true;
roomBox.size = new Vector3(10, 4, 10);
// (51, 1, -19) lies inside the 10 x 4 x 10 extraction box, so this object's RoomVolumeCheck
// reports the extraction room.
if (extras.Count > 1) extras[1].transform.position = extraction.transform.position + new Vector3(1, 0, 1);
extraction.DestroyAllPhysObjectsInHaulList();

foreach (string name in new[] { "Enemy - Gnome", "Enemy - Boss", "Enemy - Hunter" })
{
    var enemyParent = new GameObject(name).AddComponent<EnemyParent>();
    var enemy = new GameObject("Enemy").AddComponent<Enemy>();
    enemy.transform.parent = enemyParent.transform;
    enemy.transform.position = new Vector3(30, 0, -10);
    enemy.Health = enemy.gameObject.AddComponent<EnemyHealth>();
    enemy.CenterTransform = enemy.transform;
    enemyParent.Enemy = enemy;
    // Zero health makes Despawn count a valuable before it deactivates the enemy.
    enemy.Health.healthCurrent = 0;
    enemyParent.Despawn();
}
for (int frame = 0; frame < 8; frame++) PlayerLoop.RunFrame(0.5f);

Console.WriteLine("Bought: " + string.Join(", ", stats.itemsPurchased.Select(kv => kv.Key + " x" + kv.Value)));
Console.WriteLine("Hidden on the map: " + string.Join(", ", Object.FindObjectsOfType<MapCustom>()
    .Where(m => m.mapCustomEntity != null && !m.mapCustomEntity.gameObject.activeSelf).Select(m => m.name)));
