// The host's part, standing in for the game and BepInEx's chainloader: the game's content (items,
// enemies, network prefabs, the main menu and the "Level" scene), its flow (host, start, end) and the
// plugin loaded on a GameObject kept across scenes.
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>
    /// Static entry points over one hosted world. Boot fills the private prefab fields that
    /// HostLobby and the Level builder read later, so Boot has to run before any other member.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// Kept across scene loads, so the plugin component on it outlives the switch from MainMenu
        /// to Level; UnloadPlugin destroys it along with that component.
        /// </summary>
        public static GameObject Chainloader { get; private set; }
        public static BaseUnityPlugin Plugin { get; private set; }

        /// <summary>
        /// These three fields are null until BuildContent runs inside Boot.
        /// </summary>
        private static GameObject s_playerPrefab;
        private static GameObject[] s_networkPrefabs;
        private static AiDirector.EnemySpawnConfig[] s_enemies;

        /// <summary>Clears the world, builds the content, opens the main menu and loads the plugin.</summary>
        public static void Boot()
        {
            // Reset comes before everything else, so the prefabs and scene builders below go into
            // a cleared world and a second Boot does not add to the first one's content.
            Simulation.Reset();
            BuildContent();
            Simulation.RegisterScene("MainMenu", () => new GameObject("MainMenu").AddComponent<MenuController>());
            // These two names are the ones later passed to SceneManager.LoadScene, here in Boot
            // and in StartLevel.
            Simulation.RegisterScene("Level", BuildLevel);
            SceneManager.LoadScene("MainMenu");

            Chainloader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(Chainloader);
            // The plugin is added after the menu scene is requested, so it starts with the menu
            // already asked for.
            Plugin = Chainloader.AddComponent<SpawnMenu.Plugin>();
        }

        /// <summary>
        /// Null until HostLobby adds the manager, whose Awake sets Instance; Program relies on this
        /// null to reject "start" and "end" before "host".
        /// </summary>
        public static GameProgressionManager Progression => GameProgressionManager.Instance;

        /// <summary>
        /// Null until StartHost spawns the player prefab as a player object owned by client 0,
        /// which makes its IsLocalPlayer true.
        /// </summary>
        public static PlayerNetworking Player => ServerManager.GetLocalPlayer();

        /// <summary>Leaves the main menu and hosts a lobby: the server listens and the local player stands at the origin facing +z.</summary>
        public static void HostLobby()
        {
            // Singleton is set by the first NetworkManager's Awake, so hosting happens at most
            // once while that manager exists.
            if (NetworkManager.Singleton != null) return;
            Object.FindObjectOfType<MenuController>()?.gameObject.SetActive(false);

            GameObject progression = new GameObject("GameProgressionManager");
            Object.DontDestroyOnLoad(progression);
            // The manager is also kept across scenes, so its events and state survive the load of
            // Level.
            progression.AddComponent<GameProgressionManager>().CurrentGameState = Bootstrap.GameState.Lobby;

            GameObject network = new GameObject("NetworkManager");
            Object.DontDestroyOnLoad(network);
            NetworkManager manager = network.AddComponent<NetworkManager>();
            // PlayerPrefab must be set before StartHost, which spawns it at the origin; without it
            // there is no local player and "move" fails.
            manager.NetworkConfig.PlayerPrefab = s_playerPrefab;
            foreach (GameObject prefab in s_networkPrefabs) manager.NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
            manager.StartHost();
        }

        /// <summary>Starts a level: loading event, scene "Level", state Play, then the state-change and started events.</summary>
        public static void StartLevel()
        {
            GameProgressionManager progression = Progression;
            // Order: loading event, scene load, state Play, then the two events, so handlers of
            // onGameStateChange and onGameStarted already see Play.
            progression.onServerStartedLoadingLevel?.Invoke();
            SceneManager.LoadScene("Level");
            progression.CurrentGameState = Bootstrap.GameState.Play;
            progression.onGameStateChange?.Invoke();
            progression.onGameStarted?.Invoke();
        }

        public static void EndGame()
        {
            // onGameEnded fires while the state is still Play, and only then is Lobby set; no
            // onGameStateChange is raised and no scene is loaded here.
            Progression.onGameEnded?.Invoke(ServerManager.GameEndedReason.ObjectiveComplete);
            Progression.CurrentGameState = Bootstrap.GameState.Lobby;
        }

        /// <summary>Puts the local player at (x, 0, z) facing yaw degrees (0 = +z, 90 = +x).</summary>
        public static void Move(float x, float z, float yaw)
        {
            Player.transform.position = new Vector3(x, 0f, z);
            // Rotating about y only: Move(3, -2, 90) puts the player at (3, 0, -2) with its
            // forward turned from +z to +x.
            Player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        public static void AddNest(float x, float z)
        {
            GameObject nest = new GameObject("Seagull Nest");
            nest.transform.position = new Vector3(x, 0f, z);
            // Marking the type SeagullNest lets RoomManager.GetAllInteractablesOfType find it, but
            // a Seagull reads its nests only once, in Start, so a nest added later is not in that
            // list.
            nest.AddComponent<InteractableObject>().type = InteractableObject.Type.SeagullNest;
        }

        /// <summary>A scene object with a box collider of that size whose centre is at the position.</summary>
        public static GameObject AddBox(string name, Vector3 position, Vector3 size)
        {
            GameObject box = new GameObject(name);
            box.transform.position = position;
            // The collider's center stays zero, so the box is centred on the position; a Floor at
            // y -0.5 with height 1 has its top face at y 0.
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        public static void UnloadPlugin() => Object.Destroy(Chainloader);

        private static void BuildContent()
        {
            AllItems allItems = new AllItems { name = "AllItems" };
            GameObject bat = Prefab("Metal Bat", typeof(Rigidbody), typeof(NetworkObject));
            BoxCollider batCollider = bat.AddComponent<BoxCollider>();
            batCollider.center = new Vector3(0f, 0.05f, 0f);
            // Centred 0.05 up, the bat's box spans 0.9 along z, from -0.45 to 0.45.
            batCollider.size = new Vector3(0.1f, 0.1f, 0.9f);
            bat.AddComponent<StealableObject>().Category = StealableObject.StealableCategory.Weapon;
            GameObject knife = Prefab("Knife", typeof(Rigidbody), typeof(NetworkObject));
            knife.AddComponent<StealableObject>().ItemType = StealableObject.SpecificItemType.Knife;

            // Items are looked up by exact Name; maxStackSize defaults to 1, so only Marble stacks
            // (to 20).
            allItems.items.Add(new ItemData { Name = "Metal Bat", prefab = bat });
            allItems.items.Add(new ItemData { Name = "Health Potion", prefab = Prefab("Health Potion", typeof(NetworkObject)), equipmentType = EquipmentType.Consumable });
            allItems.items.Add(new ItemData { Name = "Marble", prefab = Prefab("Marble", typeof(NetworkObject)), maxStackSize = 20 });
            allItems.items.Add(new ItemData { Name = "Carrot", prefab = Prefab("Carrot", typeof(NetworkObject)) });
            allItems.items.Add(new ItemData { Name = "Knife", prefab = knife });
            allItems.items.Add(new ItemData { Name = "Bee", prefab = Prefab("Bee", typeof(Bee), typeof(Rigidbody), typeof(NetworkObject)) });
            allItems.items.Add(new ItemData { Name = "Papyrus", prefab = Prefab("Papyrus", typeof(NetworkObject)) });
            allItems.items.Add(new ItemData { Name = "Debug Cube", prefab = Prefab("Debug Cube", typeof(NetworkObject)) });

            // AiDirector.FindByName compares against the GameEntityData name, so "Cat" and "Rat"
            // are the names an enemy spawn must use.
            s_enemies = new[] { Enemy("Cat"), Enemy("Rat") };

            GameObject airplane = Prefab("Toy Airplane");
            // The airplane's NetworkObject sits on its child Body, not on the root;
            // InstantiateAndSpawn checks only the root and throws for such a prefab.
            Child(airplane, "Body").AddComponent<NetworkObject>();
            GameObject shotgun = Prefab("Shotgun_Variant", typeof(NetworkObject), typeof(StealableObject));
            s_playerPrefab = Prefab("Player", typeof(NetworkObject), typeof(PlayerNetworking), typeof(GameEntityBase));
            BoxCollider body = Child(s_playerPrefab, "Collider").AddComponent<BoxCollider>();
            // With centre 0.9 and height 1.8, the body spans y 0 to 1.8 when the player stands at
            // y 0.
            body.center = new Vector3(0f, 0.9f, 0f);
            body.size = new Vector3(0.6f, 1.8f, 0.6f);
            // HostLobby registers these prefabs, including the player prefab, with the
            // NetworkManager.
            s_networkPrefabs = new[]
            {
                Prefab("RC Car", typeof(NetworkObject), typeof(Rigidbody)), airplane, shotgun,
                Prefab("CornerSlammerSpawner", typeof(NetworkObject)), s_playerPrefab
            };
        }

        private static void BuildLevel()
        {
            // A 40 by 40 floor with its top at y 0, spanning x and z from -20 to 20; the unit
            // crate at y 0.5 rests on it.
            AddBox("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            AddBox("Crate", new Vector3(4f, 0.5f, 4f), Vector3.one);

            GameObject roomManager = new GameObject("RoomManager");
            GameObject room = Child(roomManager, "Room");
            // The triggers exist before the listener is added, because its Awake collects
            // RoomTrigger children once; RoomManager comes last so its Awake finds the listener.
            Child(room, "Trigger A").AddComponent<RoomTrigger>();
            Child(room, "Trigger B").AddComponent<RoomTrigger>();
            room.AddComponent<RoomTriggerListener>();
            roomManager.AddComponent<RoomManager>();

            // Inactive while configured, so Awake sees the spawn config.
            GameObject director = new GameObject("AiDirector");
            director.SetActive(false);
            // Awake builds one runtime collection per config; if it ran before this assignment,
            // FindByName would find nothing and SpawnEnemy would throw for every name.
            director.AddComponent<AiDirector>().SpawnConfig = s_enemies;
            director.SetActive(true);

            // AstarPath's Awake sets active and data, so once Level is built, code that checks for
            // a scanned graph finds one.
            new GameObject("AstarPath").AddComponent<AstarPath>();
            // One dummy 6 m in front of and one 4 m behind a player who stands at the origin
            // facing +z.
            new GameObject("Dummy").AddComponent<GameEntityBase>().transform.position = new Vector3(0f, 0f, 6f);
            new GameObject("Dummy Behind").AddComponent<GameEntityBase>().transform.position = new Vector3(0f, 0f, -4f);
            // The Seagull's Start reads nests through RoomManager.Instance, which was set up
            // above; with no nest, its first Update throws.
            new GameObject("Seagull").AddComponent<Seagull>().transform.position = new Vector3(2f, 0f, 2f);
        }

        private static AiDirector.EnemySpawnConfig Enemy(string name)
        {
            // The asset's name is the enemy name, and the prefab carries GameEntityBase, so
            // SpawnEnemy can record each instance it spawns.
            GameEntityData data = new GameEntityData { name = name, prefab = Prefab(name, typeof(GameEntityBase)) };
            return new AiDirector.EnemySpawnConfig { entityData = data };
        }

        /// <summary>
        /// Adds the components in the listed order: Prefab("Bee", typeof(Bee), typeof(Rigidbody),
        /// typeof(NetworkObject)) gives one object with those three.
        /// </summary>
        private static GameObject Prefab(string name, params System.Type[] components)
        {
            GameObject prefab = Simulation.CreatePrefab(name);
            foreach (System.Type component in components) prefab.AddComponent(component);
            return prefab;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            // Assigning transform.parent keeps the child's world position, which is the origin
            // where new GameObject placed it.
            child.transform.parent = parent.transform;
            return child;
        }
    }
}
