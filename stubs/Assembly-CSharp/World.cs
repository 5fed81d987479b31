// Stand-in for the game's world classes: the AiDirector with its enemy configs, GameEntityBase,
// RoomManager with its rooms and interactables, the Seagull that moves between nests, and the A*
// pathfinder's AstarPath (global namespace, as the pathfinding package has it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>An enemy kind, an asset: its name is the enemy's name.</summary>
public class GameEntityData : ScriptableObject
{
    public GameObject prefab;
}

public class AiDirector : MonoBehaviour
{
    [Serializable]
    public class EnemySpawnConfig
    {
        public GameEntityData entityData;
    }

    public class RuntimeEntityCollection
    {
        public EnemySpawnConfig myConfig;
        public List<GameEntityBase> instances = new List<GameEntityBase>();
    }

    public EnemySpawnConfig[] SpawnConfig = new EnemySpawnConfig[0];

    private List<RuntimeEntityCollection> runtimeEntities;

    private void Awake()
    {
        runtimeEntities = SpawnConfig.Select(config => new RuntimeEntityCollection { myConfig = config }).ToList();
    }

    public RuntimeEntityCollection FindByName(string entityName)
    {
        return runtimeEntities.FirstOrDefault(collection => collection.myConfig?.entityData != null && collection.myConfig.entityData.name == entityName);
    }

    /// <summary>Instantiates the enemy's prefab at the position and adds it to its collection.</summary>
    public void SpawnEnemy(string entityName, Vector3 position)
    {
        RuntimeEntityCollection collection = FindByName(entityName);
        if (collection == null) throw new ArgumentException("Unknown enemy: " + entityName);

        GameObject instance = Instantiate(collection.myConfig.entityData.prefab, position, Quaternion.identity);
        collection.instances.Add(instance.GetComponent<GameEntityBase>());
    }
}

public class GameEntityBase : MonoBehaviour
{
    public bool IsDead;

    /// <summary>The middle of the body, half a metre above its feet.</summary>
    public Vector3 Center => transform.position + Vector3.up * 0.5f;

    public void Teleport(Vector3 position)
    {
        transform.position = position;
    }
}

public class RoomTrigger : MonoBehaviour
{
}

public class RoomTriggerListener : MonoBehaviour
{
    public RoomTrigger[] triggers;

    private void Awake()
    {
        triggers = GetComponentsInChildren<RoomTrigger>(true);
    }
}

public class InteractableObject : MonoBehaviour
{
    public enum Type
    {
        None = 0,
        SeagullNest
    }

    public Type type;
}

public class RoomManager : MonoBehaviour
{
    public enum RoomQuery
    {
        Default
    }

    public static RoomManager Instance { get; private set; }

    private RoomTriggerListener[] rooms;

    private void Awake()
    {
        Instance = this;
        rooms = FindObjectsOfType<RoomTriggerListener>();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>The scene's interactables of that type.</summary>
    public List<InteractableObject> GetAllInteractablesOfType(InteractableObject.Type type, RoomQuery query)
    {
        return FindObjectsOfType<InteractableObject>().Where(interactable => interactable.type == type).ToList();
    }
}

public class Seagull : MonoBehaviour
{
    private List<InteractableObject> nests = new List<InteractableObject>();
    private GameObject currentNest;
    private double nextTimeChangeNest;
    private Vector2 changeNestInterval = new Vector2(8f, 3f);

    public GameObject CurrentNest => currentNest;
    public double NextTimeChangeNest => nextTimeChangeNest;

    private void Start()
    {
        if (RoomManager.Instance != null) nests = RoomManager.Instance.GetAllInteractablesOfType(InteractableObject.Type.SeagullNest, RoomManager.RoomQuery.Default);
    }

    private void Update()
    {
        if (Time.timeAsDouble >= nextTimeChangeNest) ChangeNest();
    }

    /// <summary>Flies to a random nest; with no nest the index is out of range and this throws.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChangeNest()
    {
        InteractableObject nest = nests[UnityEngine.Random.Range(0, nests.Count)];
        currentNest = nest.gameObject;
        nextTimeChangeNest = Time.timeAsDouble + UnityEngine.Random.Range(changeNestInterval.x, changeNestInterval.y);
    }
}

/// <summary>The pathfinder's graph data; present once the graph is scanned.</summary>
public class AstarData
{
}

public class AstarPath : MonoBehaviour
{
    public static AstarPath active;

    public AstarData data;

    /// <summary>Scans the graph at once, so data is set from Awake on.</summary>
    private void Awake()
    {
        active = this;
        data = new AstarData();
    }

    private void OnDestroy()
    {
        if (active == this) active = null;
    }
}
