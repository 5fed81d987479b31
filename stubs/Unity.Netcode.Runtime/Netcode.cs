// Stand-in for Unity Netcode for GameObjects: a NetworkManager that can host (listening server with
// the host's player object), its registered prefab list, and NetworkObjects that the server spawns.
// There is no transport and no client; spawning only marks the object as spawned, and a shutdown
// despawns the objects but leaves them in the scene.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkPrefab
    {
        public GameObject Prefab { get; set; }
        public GameObject SourcePrefabToOverride { get; set; }
        public GameObject OverridingTargetPrefab { get; set; }
    }

    public class NetworkPrefabs
    {
        public List<NetworkPrefab> Prefabs { get; } = new List<NetworkPrefab>();
    }

    public class NetworkConfig
    {
        public GameObject PlayerPrefab { get; set; }
        public NetworkPrefabs Prefabs { get; } = new NetworkPrefabs();
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; set; } = new NetworkConfig();
        public ulong LocalClientId => 0UL;
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool ShutdownInProgress { get; private set; }

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        /// <summary>Starts listening as server and client at once and spawns the host's player object at the origin.</summary>
        public bool StartHost()
        {
            if (IsListening) return false;
            IsListening = true;
            IsServer = true;

            if (NetworkConfig.PlayerPrefab != null)
            {
                NetworkObject player = NetworkObject.InstantiateAndSpawn(NetworkConfig.PlayerPrefab, this, LocalClientId, false, true, false, Vector3.zero, Quaternion.identity);
                DontDestroyOnLoad(player.gameObject);
            }

            return true;
        }

        /// <summary>The shutdown completes in the next Update; until then ShutdownInProgress is true.</summary>
        public void Shutdown()
        {
            if (IsListening) ShutdownInProgress = true;
        }

        private void Update()
        {
            if (!ShutdownInProgress) return;
            foreach (NetworkObject networkObject in FindObjectsOfType<NetworkObject>())
            {
                if (networkObject.IsSpawned) networkObject.Despawn();
            }

            IsListening = false;
            IsServer = false;
            ShutdownInProgress = false;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }
        public bool IsPlayerObject { get; private set; }
        public ulong OwnerClientId { get; private set; }

        public bool IsLocalPlayer => IsPlayerObject && NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>Only a listening server may spawn.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !manager.IsServer)
            {
                throw new InvalidOperationException("Only a listening server can spawn NetworkObjects.");
            }

            IsSpawned = true;
        }

        public void Despawn()
        {
            IsSpawned = false;
        }

        /// <summary>Instantiates the prefab, whose root holds the NetworkObject, and spawns it.</summary>
        public static NetworkObject InstantiateAndSpawn(GameObject networkPrefab, NetworkManager networkManager, ulong ownerClientId = 0UL, bool destroyWithScene = false, bool isPlayerObject = false, bool forceOverride = false, Vector3 position = default, Quaternion rotation = default)
        {
            GameObject instance = Instantiate(networkPrefab, position, rotation);
            NetworkObject networkObject = instance.GetComponent<NetworkObject>();
            if (networkObject == null)
            {
                Destroy(instance);
                throw new InvalidOperationException("The prefab has no NetworkObject on its root: " + networkPrefab.name);
            }

            networkObject.OwnerClientId = ownerClientId;
            networkObject.IsPlayerObject = isPlayerObject;
            networkObject.Spawn(destroyWithScene);
            return networkObject;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public bool IsLocalPlayer => NetworkObject != null && NetworkObject.IsLocalPlayer;
    }
}
