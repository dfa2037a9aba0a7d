// Stand-in for the game's own classes, which can't be had here: the members that src/ uses, each doing
// the plain part of the game's work that the plug-in hooks into. Methods that src/ patches are never
// inlined, so that no caller runs past the patch.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, power_crystal, grenade, melee, healthPack, gun, tracker }

    // The run's state, set by the host.
    public static bool runIsLevel = true;
    public static bool multiplayer;

    public static bool RunIsLevel() => runIsLevel;
    public static bool IsMultiplayer() => multiplayer;
    public static bool IsMasterClientOrSingleplayer() => !multiplayer || PhotonNetwork.IsMasterClient;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();

    private void Awake() => instance = this;

    public void ItemPurchase(string itemName)
    {
        itemsPurchased.TryGetValue(itemName, out int count);
        itemsPurchased[itemName] = count + 1;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;

    private void Awake() => instance = this;
}

public class Value : ScriptableObject
{
    public float valueMin;
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class Item : ScriptableObject
{
    public string itemName;
    public SemiFunc.itemType itemType;
    public Value value;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;

    public void DestroyPhysGrabObject() => Destroy(gameObject);
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;
}

public class ValuablePropSwitch : MonoBehaviour { }

public class ValuableDirector : MonoBehaviour
{
    // The level's volumes and prop switches are placed by the host, so there is nothing left to set up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VolumesAndSwitchSetup() { }

    // Puts one of the game's valuables into the volume.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Spawn(ValuableVolume volume)
    {
        var valuable = new GameObject("Valuable");
        valuable.transform.position = volume.transform.position;
        return valuable;
    }
}

public class MapCustomEntity : MonoBehaviour { }

public class MapCustom : MonoBehaviour
{
    public MapCustomEntity mapCustomEntity;
}

public class Map : MonoBehaviour
{
    // Puts a new icon for the object on the map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddCustom(MapCustom mapCustom)
    {
        var icon = new GameObject("Map Custom " + mapCustom.name);
        icon.transform.parent = transform;
        mapCustom.mapCustomEntity = icon.AddComponent<MapCustomEntity>();
    }
}

public class RoomVolume : MonoBehaviour
{
    public bool Extraction;
}

public class RoomVolumeCheck : MonoBehaviour
{
    // The rooms whose box holds the object.
    public List<RoomVolume> CurrentRooms =>
        FindObjectsOfType<RoomVolume>().Where(r => r.TryGetComponent(out BoxCollider box) && box.Contains(transform.position)).ToList();
}

public class ExtractionPoint : MonoBehaviour
{
    // The game removes the valuables hauled in; the host hauls none, so there is nothing to remove.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList() { }
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent = 100;
    public int spawnValuableCurrent;
}

public class Enemy : MonoBehaviour
{
    public EnemyHealth Health;
    public Transform CustomValuableSpawnTransform;
    public Transform CenterTransform;
}

public class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;

    // A killed enemy leaves its valuable as it goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        if (Enemy.Health.healthCurrent <= 0) Enemy.Health.spawnValuableCurrent++;
        Enemy.gameObject.SetActive(false);
    }
}
