/*
 * Defines two empty MonoBehaviour types that add no state or behaviour when attached.
 */
using UnityEngine;

namespace REPO_All_Shop_Items_in_Level
{
    public class SpawnedItemTracker : MonoBehaviour { }

    public class UsedVolumeTracker : MonoBehaviour { }
}
