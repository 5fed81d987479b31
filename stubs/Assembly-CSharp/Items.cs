// Stand-in for the game's item classes: the AllItems asset with its ItemData, spawned ItemInstances,
// EquipmentType, StealableObject and the Bee.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public enum EquipmentType
{
    None = 0,
    Head,
    Body,
    Hands,
    Feet,
    Consumable
}

[Serializable]
public class ItemData
{
    public string Name;
    public GameObject prefab;
    public EquipmentType equipmentType;
    public int maxStackSize = 1;
}

/// <summary>The game's list of every item, an asset.</summary>
public class AllItems : ScriptableObject
{
    public List<ItemData> items = new List<ItemData>();

    /// <summary>Instantiates the named item's prefab at the position and spawns it on the network; null for an unknown name.</summary>
    public ItemInstance SpawnItemInstance(string itemName, Vector3 position)
    {
        ItemData item = items.Find(candidate => candidate != null && candidate.Name == itemName);
        if (item == null || item.prefab == null) return null;

        GameObject instance = Instantiate(item.prefab, position, Quaternion.identity);
        ItemInstance itemInstance = instance.GetComponent<ItemInstance>() ?? instance.AddComponent<ItemInstance>();
        instance.GetComponent<NetworkObject>()?.Spawn(true);
        return itemInstance;
    }
}

public class ItemInstance : MonoBehaviour
{
}

public class StealableObject : MonoBehaviour
{
    public enum SpecificItemType
    {
        None = 0,
        Knife,
        MouseTrap,
        Firework,
        SM_Gas_Bottle_A,
        BABootsL,
        BootsL,
        Landmine,
        RC
    }

    [Flags]
    public enum StealableCategory
    {
        None = 0,
        Weapon = 1,
        Hazard = 2
    }

    [Flags]
    public enum AIFlags
    {
        None = 0,
        Spearing = 1,
        Cutting = 2,
        Impaling = 4,
        Crushing = 8,
        GrenadeLike = 16,
        Blunt = 32,
        Piercing = 64
    }

    public SpecificItemType ItemType;
    public StealableCategory Category;
    public AIFlags AiFlags;
}

public class Bee : MonoBehaviour
{
    public Vector3 Direction { get; private set; }
    public GameEntityBase Target { get; private set; }

    /// <summary>Keeps the flight direction and the target; the third argument, the bee's owner, may be null.</summary>
    public void Init(Vector3 direction, GameEntityBase target, GameObject owner)
    {
        Direction = direction;
        Target = target;
    }
}
