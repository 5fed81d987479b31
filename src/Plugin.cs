/*
 * Adds a host-side in-game spawn window to a Unity game loaded through BepInEx, plus a Harmony
 * prefix that takes over the game's seagull nest selection. Awake binds config, fills name-based
 * override tables and applies patches; Update, scene events and the game's progression events
 * maintain a level-ready flag and a dirty flag, and these decide when a coroutine rebuilds the
 * entry list. A build gathers item data, AI director enemy configs and network prefabs into one
 * keyed map, classifies each into a tab category and a spawn profile, then sorts the visible ones.
 * OnGUI draws tabs, search and one button per entry; a click goes through Spawn, which rechecks
 * network and level state and dispatches by source to item, bee, enemy or raw prefab spawning.
 * Placement uses the player's body position and yaw, drops the point to the ground by raycast with
 * a clearance test, and briefly holds physical objects kinematic there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;

namespace SpawnMenu
{
    /// <summary>
    /// A single MonoBehaviour holds all menu state in instance fields, which are read and written
    /// by Update, OnGUI, coroutines and the progression callbacks.
    /// </summary>
    [BepInPlugin(PluginMetadata.Guid, PluginMetadata.Name, PluginMetadata.Version)]
    public class Plugin : BaseUnityPlugin
    {
        // ---------------- Data models ----------------

        private enum SpawnCategory
        {
            /// <summary>
            /// Member order matters: values 0 to 6 map to tabs 1 to 7 through IsCurrentTabEntry's
            /// cast of _currentTab - 1, and the built list is sorted in this order, so adding or
            /// reordering members also requires changing _tabs.
            /// </summary>
            Equipment,
            Resources,
            Weapons,
            Objects,
            Transport,
            Enemies,
            Debug
        }

        /// <summary>
        /// Decides how an entry is post-processed and gated: StartStabilizeIfNeeded holds SafeItem,
        /// Stealable, Hazard and Transport bodies, and CanSpawnEntry blocks Enemy and Bee profiles
        /// in lobby mode.
        /// </summary>
        private enum SpawnProfile
        {
            SafeItem,     // Normal object.
            Stealable,    // Gameplay item with a StealableObject component.
            Hazard,       // Knives/traps/mines.
            Enemy,        // AiDirector.SpawnEnemy path.
            Bee,          // Special bee path. Spawns near player and sets target.
            Transport,    // Vehicles.
            DebugPrefab   // Raw prefab/projectile/spawners. Only shown when ShowDebugTab=true.
        }

        /// <summary>
        /// Chooses the spawn method in Spawn's switch: ItemData and BeeSpecial go through AllItems
        /// by name, EnemyDirector through AiDirector.SpawnEnemy, and NetworkPrefab through
        /// NetworkObject instantiation.
        /// </summary>
        private enum SpawnSource
        {
            ItemData,
            EnemyDirector,
            BeeSpecial,
            NetworkPrefab
        }

        /// <summary>
        /// One menu row. Key is prefixed by its source ("item:", "enemy:", "prefab:") and is the
        /// dedupe key in the build map, so the first entry added under a key wins; InternalName is
        /// what AllItems and AiDirector are asked for, while DisplayName feeds the button text and
        /// search.
        /// </summary>
        private sealed class SpawnEntry
        {
            public string Key;
            public string DisplayName;
            public string InternalName;
            public SpawnCategory Category;
            public SpawnSource Source;
            public SpawnProfile Profile;
            /// <summary>
            /// Set for AllItems-based entries; the enemy and prefab builders leave it null.
            /// </summary>
            public ItemData Item;
            public GameObject Prefab;
            /// <summary>
            /// Hidden entries are dropped when the build copies the map into _entries, but they
            /// still hold their key in the map and so still block later entries with the same key.
            /// </summary>
            public bool IsHidden;
        }

        /// <summary>
        /// Cached scan of one prefab hierarchy, read by the classifiers; built by GetPrefabInfo and
        /// keyed by the prefab's instance ID.
        /// </summary>
        private sealed class PrefabInfo
        {
            public string NormalizedName = string.Empty;
            /// <summary>
            /// Lowercase word pieces split from the prefab name and from every component type name
            /// in the hierarchy, so a component type named ToyAirplane adds "toy" and "airplane".
            /// </summary>
            public readonly HashSet<string> Tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Exact names of every component type and each of its base classes up to, but
            /// excluding, object; matched case-insensitively by HasAnyType.
            /// </summary>
            public readonly HashSet<string> TypeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public StealableObject Stealable;
            /// <summary>
            /// True when more than one NetworkObject exists anywhere in the hierarchy, inactive
            /// children included.
            /// </summary>
            public bool HasNestedNetworkObjects;
            public bool HasNetworkObject;
        }

        /// <summary>
        /// Snapshot of the rigidbody settings that StabilizeRigidbodyCoroutine puts back after its
        /// hold.
        /// </summary>
        private sealed class RigidbodyState
        {
            public bool IsKinematic;
            public RigidbodyInterpolation Interpolation;
            public bool DetectCollisions;
        }

        // ---------------- Compatibility patches ----------------

        // Guards Seagull.ChangeNest against a missing or empty nest list.
        // Without nests the seagull stays idle and retries later.
        [HarmonyPatch(typeof(Seagull), "ChangeNest")]
        internal static class SeagullChangeNestPatch
        {
            /// <summary>
            /// Fallback delay, used both as the wait before the next try when no nest is available
            /// and as the interval when the seagull's own changeNestInterval is unusable.
            /// </summary>
            private const double RetryDelaySeconds = 5.0;
            /// <summary>
            /// Private seagull fields reached by reflection; AccessTools.Field yields null for a
            /// field that does not exist, and every use below checks for null so a missing field
            /// makes that step do nothing instead of throwing.
            /// </summary>
            private static readonly FieldInfo NestsField = AccessTools.Field(typeof(Seagull), "nests");
            private static readonly FieldInfo CurrentNestField = AccessTools.Field(typeof(Seagull), "currentNest");
            private static readonly FieldInfo NextTimeChangeNestField = AccessTools.Field(typeof(Seagull), "nextTimeChangeNest");
            private static readonly FieldInfo ChangeNestIntervalField = AccessTools.Field(typeof(Seagull), "changeNestInterval");

            /// <summary>
            /// Always returns false, so the game's own ChangeNest body never runs; this prefix does
            /// its work instead by picking a random live nest, storing that nest's GameObject as
            /// currentNest and scheduling the next change time.
            /// </summary>
            private static bool Prefix(Seagull __instance)
            {
                // A null or destroyed instance returns false as well, which still skips the
                // original method.
                if (__instance == null) return false;

                List<InteractableObject> nests = null;
                try
                {
                    nests = NestsField != null ? NestsField.GetValue(__instance) as List<InteractableObject> : null;
                }
                catch
                {
                    // A failed read still pushes nextTimeChangeNest forward by the retry delay
                    // before giving up.
                    SetNextRetry(__instance);
                    return false;
                }

                if (nests == null || nests.Count == 0)
                {
                    // Try to pick up a nest that appears after the seagull spawns.
                    TryRefreshNests(__instance, out nests);
                }

                // Checked again after the refresh, covering both a refresh that failed and one
                // that found an empty list.
                if (nests == null || nests.Count == 0)
                {
                    ClearCurrentNest(__instance);
                    SetNextRetry(__instance);
                    return false;
                }

                InteractableObject selectedNest = null;

                // Count valid nests first, then pick one of them at random.
                int validCount = 0;
                // List entries can be null or point at destroyed objects, so only live nests are
                // counted; a list of 4 with 1 destroyed gives validCount 3.
                for (int i = 0; i < nests.Count; i++)
                {
                    if (nests[i] != null && nests[i].gameObject != null) validCount++;
                }

                if (validCount <= 0)
                {
                    ClearCurrentNest(__instance);
                    SetNextRetry(__instance);
                    return false;
                }

                // Random.Range with int arguments excludes the upper bound, so chosen runs from 0
                // to validCount - 1; with validCount 3, a roll of 2 selects the third live nest in
                // list order.
                int chosen = UnityEngine.Random.Range(0, validCount);
                int validIndex = 0;
                // Second pass counts live nests only, so chosen indexes live entries rather than
                // raw list positions; e.g. list [A, destroyed, B] with chosen 1 selects B.
                for (int i = 0; i < nests.Count; i++)
                {
                    InteractableObject nest = nests[i];
                    if (nest == null || nest.gameObject == null) continue;
                    if (validIndex == chosen)
                    {
                        selectedNest = nest;
                        break;
                    }
                    validIndex++;
                }

                // Guards the case where the second pass finds fewer live nests than the first pass
                // counted.
                if (selectedNest == null)
                {
                    ClearCurrentNest(__instance);
                    SetNextRetry(__instance);
                    return false;
                }

                try
                {
                    // currentNest receives the nest's GameObject, not the InteractableObject, and
                    // the next change time is measured from Time.timeAsDouble.
                    if (CurrentNestField != null) CurrentNestField.SetValue(__instance, selectedNest.gameObject);
                    if (NextTimeChangeNestField != null) NextTimeChangeNestField.SetValue(__instance, Time.timeAsDouble + GetNextInterval(__instance));
                }
                catch
                {
                    // If either write throws, the retry delay overwrites whatever next time was
                    // written.
                    SetNextRetry(__instance);
                }

                return false;
            }

            /// <summary>
            /// Re-queries the room manager for seagull nests and stores the result back into the
            /// seagull's nests field so later calls use it; returns true only for a non-empty list,
            /// and any exception leaves nests null.
            /// </summary>
            private static bool TryRefreshNests(Seagull instance, out List<InteractableObject> nests)
            {
                nests = null;
                try
                {
                    if (RoomManager.Instance == null) return false;
                    nests = RoomManager.Instance.GetAllInteractablesOfType(InteractableObject.Type.SeagullNest, RoomManager.RoomQuery.Default);
                    if (NestsField != null) NestsField.SetValue(instance, nests);
                    return nests != null && nests.Count > 0;
                }
                catch
                {
                    nests = null;
                    return false;
                }
            }

            /// <summary>
            /// Reads changeNestInterval as a Vector2 range and returns a random float between its
            /// smaller and larger component, so (30, 10) gives a value in 10..30. A larger end of
            /// zero or less, a missing field or a failed cast falls back to RetryDelaySeconds.
            /// </summary>
            private static double GetNextInterval(Seagull instance)
            {
                try
                {
                    if (ChangeNestIntervalField != null)
                    {
                        Vector2 interval = (Vector2)ChangeNestIntervalField.GetValue(instance);
                        float min = Mathf.Min(interval.x, interval.y);
                        float max = Mathf.Max(interval.x, interval.y);
                        if (max > 0f) return UnityEngine.Random.Range(min, max);
                    }
                }
                catch { }

                return RetryDelaySeconds;
            }

            /// <summary>
            /// Clears currentNest so the seagull holds no stale nest while waiting; exceptions are
            /// swallowed.
            /// </summary>
            private static void ClearCurrentNest(Seagull instance)
            {
                try
                {
                    if (CurrentNestField != null) CurrentNestField.SetValue(instance, null);
                }
                catch { }
            }

            /// <summary>
            /// Schedules the next ChangeNest attempt RetryDelaySeconds after now, so at time 100.0
            /// the next attempt is due at 105.0.
            /// </summary>
            private static void SetNextRetry(Seagull instance)
            {
                try
                {
                    if (NextTimeChangeNestField != null) NextTimeChangeNestField.SetValue(instance, Time.timeAsDouble + RetryDelaySeconds);
                }
                catch { }
            }
        }

        // Placement constants.
        // Ground placement uses BODY rotation, never CameraHolder/head rotation.
        // Objects get a short ground raycast; their rigidbodies are held briefly at the placement point.
        private const int WindowId = 739421;
        /// <summary>
        /// Switch for the second build stage, which scans every loaded GameObject after the
        /// registered network prefabs have been added.
        /// </summary>
        private const bool UseLegacyResourcePrefabScan = true;

        /// <summary>
        /// Radius of the fallback ring around the first ground candidate; with 12 attempts the ring
        /// points are 30 degrees apart on a 1 m circle.
        /// </summary>
        private const float PlacementSearchRadius = 1.00f;
        private const int PlacementSearchAttempts = 12;
        /// <summary>
        /// The ground ray starts this far above each candidate point.
        /// </summary>
        private const float GroundRaycastUpDistance = 2.00f;
        private const float GroundRaycastDownDistance = 6.00f;
        /// <summary>
        /// Lift added above the ground hit so a spawned object is not placed exactly on the
        /// surface.
        /// </summary>
        private const float GroundOffset = 0.06f;
        /// <summary>
        /// Radius of the overlap sphere used by IsClearEnoughForSpawn.
        /// </summary>
        private const float ClearanceCheckRadius = 0.25f;
        private const bool StabilizePhysicsAfterSpawn = true;
        /// <summary>
        /// How long a spawned body is held kinematic before its saved state is restored.
        /// </summary>
        private const float PhysicsStabilizeSeconds = 0.30f;
        /// <summary>
        /// Bee spawn offsets from the placement origin: this far along the body forward, and
        /// BeeSpawnHeight upward.
        /// </summary>
        private const float BeeSpawnDistance = 0.85f;
        private const float BeeSpawnHeight = 1.05f;
        /// <summary>
        /// Largest distance from the bee spawn point at which FindBeeTarget accepts an entity.
        /// </summary>
        private const float BeeTargetSearchDistance = 12f;

        private Harmony _harmony;

        /// <summary>
        /// Bound in Awake; values are read live, so changes apply without a restart, and
        /// ShowDebugTab also triggers a list rebuild.
        /// </summary>
        private ConfigEntry<KeyCode> _menuKey;
        private ConfigEntry<bool> _closeOnSpawn;
        private ConfigEntry<bool> _includeDebugPrefabs;
        private ConfigEntry<bool> _allowLobbySpawning;
        private ConfigEntry<float> _nearPlayerDistance;
        /// <summary>
        /// When false, origin and facing are captured once per menu opening, so spawns land in
        /// front of where the player stood when the menu opened.
        /// </summary>
        private ConfigEntry<bool> _spawnAtCurrentPlayerPosition;

        /// <summary>
        /// Created lazily by InitStyles from OnGUI and set back to null by ResetVisualUiState; a
        /// null _windowStyle is the signal to rebuild all of them.
        /// </summary>
        private GUIStyle _headerStyle;
        private GUIStyle _windowStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _tabStyle;
        private GUIStyle _searchStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _smallLabelStyle;

        /// <summary>
        /// Index 0 is All; indexes 1 to 7 must line up with SpawnCategory order because
        /// IsCurrentTabEntry casts index - 1 to the enum, and DrawEntryStats treats index 7 as the
        /// Debug tab.
        /// </summary>
        private readonly string[] _tabs = { "All", "Equipment", "Resources", "Weapons", "Objects", "Transport", "Enemies", "Debug" };

        /// <summary>
        /// Sorted, non-hidden rows shown by the UI; replaced wholesale at the end of each build, so
        /// during a rebuild the previous list stays visible unless it was cleared.
        /// </summary>
        private readonly List<SpawnEntry> _entries = new List<SpawnEntry>();
        /// <summary>
        /// Cleared on every MarkEntriesDirty, so prefab scans are redone for each build that
        /// follows a state change.
        /// </summary>
        private readonly Dictionary<int, PrefabInfo> _prefabInfoCache = new Dictionary<int, PrefabInfo>();
        /// <summary>
        /// Override tables keyed by NormalizeKey output, so "Metal Bat", "metal bat" and "MetalBat"
        /// share the key "metalbat"; a later addition with the same key replaces the earlier value.
        /// </summary>
        private readonly Dictionary<string, SpawnCategory> _builtinCategoryOverrides = new Dictionary<string, SpawnCategory>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, SpawnProfile> _builtinProfileOverrides = new Dictionary<string, SpawnProfile>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _builtinHiddenEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts true so the first menu opening builds the list; a build sets it false as it
        /// begins, so a dirty mark during a build leads to one more build after the current one
        /// ends.
        /// </summary>
        private bool _entriesDirty = true;
        private string _searchText = string.Empty;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Coroutine handles kept so the build and the delayed ready check can be stopped on scene
        /// changes, restarts and destruction.
        /// </summary>
        private Coroutine _buildRoutine;
        private Coroutine _readyRoutine;
        private bool _isVisible;
        /// <summary>
        /// Prevents Update from starting a build while one runs; SetLevelNotReady resets it when it
        /// stops a build.
        /// </summary>
        private bool _isBuildingEntries;
        /// <summary>
        /// Result of the last IsGameplayWorldReady check, refreshed about once a second by Update
        /// and on progression events.
        /// </summary>
        private bool _levelReady;
        /// <summary>
        /// True during the half-second DelayedReadyCheck wait; it changes the wording of the
        /// not-ready status text.
        /// </summary>
        private bool _waitingForLevelReady;
        private Rect _windowRect;
        private Vector2 _scrollPos;
        private int _currentTab;
        /// <summary>
        /// Unscaled time until which the status line is drawn; SetStatus sets it 4 s ahead.
        /// </summary>
        private float _statusMessageUntil;
        /// <summary>
        /// Origin and body forward captured when the menu opens; used only while
        /// _hasCachedPlacementTransform is true, which CloseMenu and ResetVisualUiState clear.
        /// </summary>
        private Vector3 _cachedPlacementOrigin;
        private Vector3 _cachedPlacementForward = Vector3.forward;
        private bool _hasCachedPlacementTransform;
        /// <summary>
        /// The progression manager whose events are currently subscribed, kept so the same handlers
        /// can be removed before moving to another instance.
        /// </summary>
        private GameProgressionManager _progression;
        /// <summary>
        /// Next unscaled time at which Update retries hooking and refreshes readiness, throttling
        /// those scene searches to once per second.
        /// </summary>
        private float _nextProgressionHookCheck;


        /// <summary>
        /// Result of GetGroundPlacement: a world position plus a yaw-only rotation facing along the
        /// body forward.
        /// </summary>
        private struct PlacementData
        {
            public Vector3 Position;
            public Quaternion Rotation;
        }

        // ---------------- Unity lifecycle ----------------

        private void Awake()
        {
            // The bindings exist before the SettingChanged handler below is attached, since that
            // handler reads _includeDebugPrefabs through MarkEntriesDirty.
            _menuKey = Config.Bind("General", "OpenMenuKey", KeyCode.Insert, "Key to open/close the spawn menu.");
            _closeOnSpawn = Config.Bind("General", "CloseMenuAfterSpawn", false, "Close the spawn menu after spawning an entry.");
            _includeDebugPrefabs = Config.Bind("Display", "ShowDebugTab", false, "Show debug/raw prefab entries. Disabled by default because variants, projectiles, spawners and runtime objects can be unsafe.");
            _allowLobbySpawning = Config.Bind("Safety", "AllowLobbySpawning", false, "Allow item/prefab spawning in lobby/menu state. Disabled by default because the game has fewer gameplay systems ready there. Enemies still require a loaded level.");
            _nearPlayerDistance = Config.Bind("Placement", "SpawnDistance", 1.35f, "Distance from the player's body for ground placement. This uses body rotation, not camera/head direction.");
            _spawnAtCurrentPlayerPosition = Config.Bind("Placement", "SpawnAtCurrentPlayerPosition", false, "When enabled, spawned objects use the player's current position at the moment you click Spawn. When disabled, objects spawn near the position where the menu was opened.");

            // The override tables must be filled before any build, because classification reads
            // them.
            SetupBuiltins();
            ApplyHarmonyPatches();

            // Toggling ShowDebugTab clears the list and forces a rebuild, because the hidden flag
            // of debug entries is decided at build time.
            _includeDebugPrefabs.SettingChanged += (_, __) => MarkEntriesDirty(true);
            // Scene events close the menu and mark the list stale; OnDestroy removes these
            // handlers.
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;

            Logger.LogInfo("Spawn Menu 2.0.1 loaded successfully.");
        }

        private void Start()
        {
            // Initial 980x780 window centred on the screen; ResetVisualUiState later clamps the
            // size to the screen.
            _windowRect = new Rect((Screen.width - 980) / 2f, (Screen.height - 780) / 2f, 980f, 780f);
            // force makes both calls run even though nothing is hooked or cached yet; the forced
            // readiness refresh also marks the list dirty.
            TryHookProgression(force: true);
            RefreshLevelReadyState(force: true);
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            UnhookProgression();

            // Removes every Harmony patch registered under this instance's ID, which gives the
            // seagull back its own ChangeNest.
            if (_harmony != null)
            {
                _harmony.UnpatchAll(_harmony.Id);
                _harmony = null;
            }

            if (_buildRoutine != null)
            {
                StopCoroutine(_buildRoutine);
                _buildRoutine = null;
            }

            if (_readyRoutine != null)
            {
                StopCoroutine(_readyRoutine);
                _readyRoutine = null;
            }
        }

        /// <summary>
        /// PatchAll scans this assembly for HarmonyPatch classes, which picks up the seagull patch;
        /// a failure is logged and leaves _harmony null, so OnDestroy skips unpatching.
        /// </summary>
        private void ApplyHarmonyPatches()
        {
            try
            {
                _harmony = new Harmony("RalreRa.com.SpawnMenu");
                _harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("Harmony patches applied.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Harmony patches could not be applied: " + ex.Message);
                _harmony = null;
            }
        }

        /// <summary>
        /// Any scene load closes the menu, drops readiness and marks entries stale without clearing
        /// them, then forces a rehook in case the progression manager is a different instance in
        /// the new scene.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ResetVisualUiState(closeMenu: true);
            SetLevelNotReady("Scene loaded. Waiting for level ready state.", clearEntries: false);
            MarkEntriesDirty(false);
            TryHookProgression(force: true);
        }

        /// <summary>
        /// An unloading scene resets UI and readiness the same way as a load, without rehooking.
        /// </summary>
        private void OnSceneUnloaded(Scene scene)
        {
            ResetVisualUiState(closeMenu: true);
            SetLevelNotReady("Scene unloaded. Waiting for level ready state.", clearEntries: false);
            MarkEntriesDirty(false);
        }

        private void Update()
        {
            // Periodically attempt to hook the manager in case it was created later.
            if (Time.unscaledTime >= _nextProgressionHookCheck)
            {
                // Paced by unscaled time, so the check keeps running while the game's time scale
                // is zero.
                _nextProgressionHookCheck = Time.unscaledTime + 1f;
                TryHookProgression(force: false);
                RefreshLevelReadyState(force: false);
            }

            // Main menu or no local player closes the menu without changing the cursor and skips
            // all key handling.
            bool mainMenu = IsMainMenuActive();

            if (mainMenu)
            {
                if (_isVisible)
                {
                    CloseMenu(false);
                }

                return;
            }

            if (Input.GetKeyDown(_menuKey.Value))
            {
                if (_isVisible)
                {
                    CloseMenu(restoreCursor: true);
                }
                else
                {
                    OpenMenu();
                }

                // Keyboard focus is dropped on every toggle so the search field does not stay
                // focused.
                GUI.FocusControl(null);
            }

            if (_isVisible)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    GUI.FocusControl(null);
                    CloseMenu(restoreCursor: true);
                }

                // Builds only start while the menu is visible, so dirty marks made in the
                // background cost nothing until the menu is opened.
                if (_entriesDirty && !_isBuildingEntries)
                {
                    StartBuildEntries();
                }

                // Clears input axes every frame while the menu is open, so movement and look input
                // do not reach the game.
                Input.ResetInputAxes();
            }
        }

        private void OnGUI()
        {
            bool mainMenu = IsMainMenuActive();

            if (mainMenu || !_isVisible)
            {
                return;
            }

            // Styles are built here because GUI.skin is only usable inside OnGUI.
            if (_windowStyle == null)
            {
                InitStyles();
            }

            // The fixed window ID keeps Unity's window identity stable across frames; the returned
            // rect carries any dragging.
            _windowRect = GUI.Window(WindowId, _windowRect, DrawWindow, string.Empty, _windowStyle);
        }

        // ---------------- UI state ----------------

        private void OpenMenu()
        {
            // A zero-sized rect means the window was never laid out, so it is recentred before
            // showing.
            if (_windowRect.width <= 0f || _windowRect.height <= 0f)
            {
                ResetVisualUiState(closeMenu: false);
            }

            _isVisible = true;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // Captures where the player stands and faces now; spawns use this until the menu
            // closes unless SpawnAtCurrentPlayerPosition is on.
            CachePlacementTransform();
            RefreshLevelReadyState(force: true);

            // Builds when stale, or when the list is empty and no build runs, e.g. after a build
            // that found nothing.
            if (_entriesDirty || (_entries.Count == 0 && !_isBuildingEntries))
            {
                StartBuildEntries();
            }

            if (!_levelReady)
            {
                SetStatus(GetNotReadyStatusMessage());
            }
        }

        /// <summary>
        /// Drops the cached placement so the next opening captures a fresh one. restoreCursor is
        /// false when the main menu takes over, leaving the cursor as it is.
        /// </summary>
        private void CloseMenu(bool restoreCursor)
        {
            _isVisible = false;
            _hasCachedPlacementTransform = false;
            if (restoreCursor)
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
        }

        /// <summary>
        /// Full reset of UI, list and readiness flags, stopping both coroutines.
        /// </summary>
        private void ResetUI()
        {
            _isVisible = false;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            _searchText = string.Empty;
            _scrollPos = Vector2.zero;
            _currentTab = 0;
            _entries.Clear();
            _prefabInfoCache.Clear();
            _entriesDirty = true;
            _isBuildingEntries = false;
            _levelReady = false;
            _waitingForLevelReady = false;
            _hasCachedPlacementTransform = false;

            if (_buildRoutine != null)
            {
                StopCoroutine(_buildRoutine);
                _buildRoutine = null;
            }

            if (_readyRoutine != null)
            {
                StopCoroutine(_readyRoutine);
                _readyRoutine = null;
            }
        }

        /// <summary>
        /// Resets search, tab, scroll and cached placement, drops every style and recomputes the
        /// window size; the entry list and readiness are left to the caller.
        /// </summary>
        private void ResetVisualUiState(bool closeMenu)
        {
            if (closeMenu)
            {
                _isVisible = false;
            }

            _searchText = string.Empty;
            _scrollPos = Vector2.zero;
            _currentTab = 0;
            _hasCachedPlacementTransform = false;

            // Forces the styles to be recreated next time the menu is drawn, and frees the old window texture.
            if (_windowStyle != null) Destroy(_windowStyle.normal.background);
            _headerStyle = null;
            _windowStyle = null;
            _buttonStyle = null;
            _tabStyle = null;
            _searchStyle = null;
            _labelStyle = null;
            _smallLabelStyle = null;

            // Width is clamped to 760..980 and height to 560..780 with an 80 px screen margin; on
            // a 1280x720 screen that gives 980x640, placed at (150, 40).
            float width = Mathf.Min(980f, Mathf.Max(760f, Screen.width - 80f));
            float height = Mathf.Min(780f, Mathf.Max(560f, Screen.height - 80f));
            _windowRect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);

            GUI.FocusControl(null);
        }

        /// <summary>
        /// Counts as main menu when an active MenuController exists or when no local player is
        /// found; runs scene searches and is called every frame from both Update and OnGUI.
        /// </summary>
        private bool IsMainMenuActive()
        {
            // Prefer a real active MenuController. An inactive one falls through to the local player check.
            MenuController menu = FindObjectOfType<MenuController>();
            if (menu != null && menu.gameObject.activeInHierarchy) return true;

            return FindLocalPlayer() == null;
        }

        // ---------------- Player/network helpers ----------------

        private PlayerNetworking FindLocalPlayer()
        {
            // Tries the game's own accessor first; an exception counts as no result, and the
            // fallback scans all PlayerNetworking objects for the one marked local.
            PlayerNetworking player = null;
            try { player = ServerManager.GetLocalPlayer(); } catch { player = null; }
            if (player != null) return player;

            PlayerNetworking[] players = FindObjectsOfType<PlayerNetworking>();
            return players.FirstOrDefault(p => p != null && p.IsLocalPlayer);
        }


        /// <summary>
        /// Requires a listening server-side NetworkManager, host or dedicated, that is not shutting
        /// down; a pure client always fails here.
        /// </summary>
        private bool CanSpawnNetworkObject()
        {
            return NetworkManager.Singleton != null
                   && NetworkManager.Singleton.IsListening
                   && NetworkManager.Singleton.IsServer
                   && !IsNetworkShuttingDown();
        }

        /// <summary>
        /// Passing null skips the enemy-specific lobby block in CanSpawnEntry.
        /// </summary>
        private bool CanSpawnGameplayObject()
        {
            // Normal safe items/resources/equipment only need a settled gameplay level.
            // Enemies use additional checks through CanSpawnEntry(entry).
            return CanSpawnEntry(null);
        }


        /// <summary>
        /// Per-entry gate used both to enable buttons and to recheck on click. Order: server role,
        /// then full readiness, then the lobby option, then an enemy exclusion; e.g. a host in the
        /// lobby with AllowLobbySpawning on can spawn a Stealable prefab but not an EnemyDirector
        /// entry.
        /// </summary>
        private bool CanSpawnEntry(SpawnEntry entry)
        {
            if (!CanSpawnNetworkObject())
            {
                return false;
            }

            // Normal level-ready path: gameplay systems are ready.
            if (_levelReady && IsGameplayWorldReady(requireAstar: false))
            {
                return true;
            }

            // Host/server path:
            // Allow normal item/prefab spawning from the lobby when the config option is enabled.
            // Enemy entries still require a loaded gameplay level.
            if (!_allowLobbySpawning.Value)
            {
                return false;
            }

            // Enemies depend on AiDirector/RoomManager/world hooks and should wait until a level is loaded.
            if (entry != null && (
                entry.Source == SpawnSource.EnemyDirector ||
                entry.Category == SpawnCategory.Enemies ||
                entry.Profile == SpawnProfile.Enemy ||
                entry.Profile == SpawnProfile.Bee))
            {
                return false;
            }

            // Local player is required so the object can be placed relative to the host body.
            return FindLocalPlayer() != null;
        }

        // ---------------- Progression-event readiness ----------------

        private void TryHookProgression(bool force)
        {
            // Without force an existing hook is kept; with force the manager is looked up again,
            // and handlers move only when the instance changed.
            if (!force && _progression != null)
            {
                return;
            }

            GameProgressionManager progression = FindProgressionManager();
            // Same instance, including both null, means nothing to do, which also keeps the
            // handlers from being subscribed twice.
            if (progression == _progression)
            {
                return;
            }

            // Old handlers come off before the new instance is stored.
            UnhookProgression();
            _progression = progression;

            if (_progression != null)
            {
                _progression.onServerStartedLoadingLevel += OnServerStartedLoadingLevel;
                _progression.onGameStarted += OnGameStarted;
                _progression.onGameEnded += OnGameEnded;
                _progression.onGameReset += OnGameReset;
                _progression.onGameStateChange += OnGameStateChange;
            }
        }

        private void UnhookProgression()
        {
            if (_progression == null)
            {
                return;
            }

            // Any exception while unsubscribing is ignored so the reference is still dropped.
            try
            {
                _progression.onServerStartedLoadingLevel -= OnServerStartedLoadingLevel;
                _progression.onGameStarted -= OnGameStarted;
                _progression.onGameEnded -= OnGameEnded;
                _progression.onGameReset -= OnGameReset;
                _progression.onGameStateChange -= OnGameStateChange;
            }
            catch
            {
            }

            _progression = null;
        }

        /// <summary>
        /// Prefers the static Instance and falls back to a scene search when it is null or its
        /// getter throws.
        /// </summary>
        private GameProgressionManager FindProgressionManager()
        {
            try
            {
                if (GameProgressionManager.Instance != null) return GameProgressionManager.Instance;
            }
            catch { }

            return FindObjectOfType<GameProgressionManager>();
        }

        /// <summary>
        /// The server starting a level load closes the menu and marks the list stale until the
        /// level is ready again.
        /// </summary>
        private void OnServerStartedLoadingLevel()
        {
            ResetVisualUiState(closeMenu: true);
            SetLevelNotReady("Server started loading level.", clearEntries: false);
            MarkEntriesDirty(false);
        }

        /// <summary>
        /// Readiness is not checked at once; a fresh delayed check gives world systems half a
        /// second after the start event.
        /// </summary>
        private void OnGameStarted()
        {
            // A pending check is stopped so only the latest start event sets readiness.
            if (_readyRoutine != null)
            {
                StopCoroutine(_readyRoutine);
            }

            _readyRoutine = StartCoroutine(DelayedReadyCheck());
        }

        /// <summary>
        /// Ending or resetting a game closes the menu and drops readiness, keeping the old list
        /// until a rebuild.
        /// </summary>
        private void OnGameEnded(ServerManager.GameEndedReason reason)
        {
            ResetVisualUiState(closeMenu: true);
            SetLevelNotReady("Game ended.", clearEntries: false);
            MarkEntriesDirty(false);
        }

        private void OnGameReset()
        {
            ResetVisualUiState(closeMenu: true);
            SetLevelNotReady("Game reset.", clearEntries: false);
            MarkEntriesDirty(false);
        }

        private void OnGameStateChange()
        {
            // GameState changes are useful, but Play does not always map directly to "fully settled".
            RefreshLevelReadyState(force: true);
        }


        // ---------------- Level-ready helpers ----------------

        private IEnumerator DelayedReadyCheck()
        {
            // Marks not ready and waiting while the delay runs, so the status text says the level
            // is settling.
            _waitingForLevelReady = true;
            _levelReady = false;

            SetStatus("Game started. Waiting for world systems to settle...");

            // WaitForSeconds uses scaled time, so a time scale of zero stalls this check.
            yield return new WaitForSeconds(0.50f);

            // force makes sure the list is marked dirty and status set whether or not readiness
            // changed.
            RefreshLevelReadyState(force: true);
            _waitingForLevelReady = false;
            _readyRoutine = null;
        }

        /// <summary>
        /// Recomputes readiness; without force it does nothing unless the value changed. Becoming
        /// ready always marks the list dirty without clearing it, while staying or becoming not
        /// ready does so only when forced, e.g. from Start or OpenMenu.
        /// </summary>
        private void RefreshLevelReadyState(bool force)
        {
            bool ready = IsGameplayWorldReady(requireAstar: false);

            if (ready == _levelReady && !force)
            {
                return;
            }

            _levelReady = ready;

            if (_levelReady)
            {
                MarkEntriesDirty(true);
                SetStatus("Level is ready. Spawn list will rebuild.");
            }
            else if (force)
            {
                MarkEntriesDirty(true);
                SetStatus(GetNotReadyStatusMessage());
            }
        }

        /// <summary>
        /// Shared path for scene and game events: drops readiness, marks the list dirty, and stops
        /// both the ready check and any running build.
        /// </summary>
        private void SetLevelNotReady(string reason, bool clearEntries)
        {
            _levelReady = false;
            _waitingForLevelReady = false;
            MarkEntriesDirty(clearEntries);
            SetStatus(reason);

            if (_readyRoutine != null)
            {
                StopCoroutine(_readyRoutine);
                _readyRoutine = null;
            }

            // Stopping a build mid-way also resets _isBuildingEntries, so the next Update while
            // visible can start a new one.
            if (_buildRoutine != null)
            {
                StopCoroutine(_buildRoutine);
                _buildRoutine = null;
                _isBuildingEntries = false;
            }
        }

        /// <summary>
        /// Checks run in order and the first failure returns false: server role, progression
        /// manager present, game state Play, local player found, rooms ready, and A* when
        /// requested.
        /// </summary>
        private bool IsGameplayWorldReady(bool requireAstar)
        {
            if (!CanSpawnNetworkObject())
            {
                return false;
            }

            GameProgressionManager progression = FindProgressionManager();

            if (progression == null)
            {
                return false;
            }

            // Any exception while reading the game state counts as not ready.
            try
            {
                if (progression.CurrentGameState != Bootstrap.GameState.Play)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            // Keep this player check, but do not require AstarPath.active here.
            // Enemy spawning requires AstarPath and is checked separately in SpawnEnemy().
            if (FindLocalPlayer() == null)
            {
                return false;
            }

            if (!IsRoomManagerReady())
            {
                return false;
            }

            if (requireAstar && !IsAstarReady())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needs the room manager's private rooms array to be non-empty; a single room with
        /// missing, empty or null-containing triggers makes the whole level not ready.
        /// </summary>
        private bool IsRoomManagerReady()
        {
            RoomManager roomManager = FindRoomManager();

            if (roomManager == null)
            {
                return false;
            }

            RoomTriggerListener[] rooms = GetRoomArray(roomManager);

            if (rooms == null || rooms.Length == 0)
            {
                return false;
            }

            // Every room needs initialized triggers before the level counts as ready.
            foreach (RoomTriggerListener room in rooms)
            {
                if (room == null || room.triggers == null || room.triggers.Length == 0)
                {
                    return false;
                }

                foreach (RoomTrigger trigger in room.triggers)
                {
                    if (trigger == null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Prefers the static Instance and falls back to a scene search when it is null or its
        /// getter throws.
        /// </summary>
        private RoomManager FindRoomManager()
        {
            try
            {
                if (RoomManager.Instance != null) return RoomManager.Instance;
            }
            catch { }

            return FindObjectOfType<RoomManager>();
        }

        /// <summary>
        /// Reads the private instance field "rooms" by reflection on every call; a missing field or
        /// a value of another type gives null, which the caller treats as not ready.
        /// </summary>
        private RoomTriggerListener[] GetRoomArray(RoomManager roomManager)
        {
            if (roomManager == null)
            {
                return null;
            }

            FieldInfo roomsField = typeof(RoomManager).GetField("rooms", BindingFlags.Instance | BindingFlags.NonPublic);
            if (roomsField == null)
            {
                return null;
            }

            return roomsField.GetValue(roomManager) as RoomTriggerListener[];
        }

        // ---------------- Entry list ----------------

        private void MarkEntriesDirty(bool clearEntries)
        {
            // Always clears the prefab info cache so the next build rescans every prefab;
            // clearEntries also empties the visible list at once.
            _entriesDirty = true;
            _prefabInfoCache.Clear();

            if (clearEntries)
            {
                _entries.Clear();
            }
        }

        /// <summary>
        /// Stops any running build before starting another, so this method never leaves two build
        /// coroutines running.
        /// </summary>
        private void StartBuildEntries()
        {
            if (_buildRoutine != null)
            {
                StopCoroutine(_buildRoutine);
                _buildRoutine = null;
            }

            _buildRoutine = StartCoroutine(BuildSpawnEntriesCoroutine());
        }

        /// <summary>
        /// Builds in stages spread over frames: item data, enemy configs, registered network
        /// prefabs, then the scan of all loaded GameObjects, yielding after each of the first two
        /// stages and after every 40 prefabs. Keys carry a source prefix, so the ID and name sets
        /// below are what keep a raw prefab from duplicating an item or enemy.
        /// </summary>
        private IEnumerator BuildSpawnEntriesCoroutine()
        {
            _isBuildingEntries = true;
            // Cleared at the start, so a dirty mark that arrives mid-build survives and triggers
            // another build.
            _entriesDirty = false;
            SetStatus("Building spawn list...");

            Dictionary<string, SpawnEntry> map = new Dictionary<string, SpawnEntry>(StringComparer.OrdinalIgnoreCase);
            // Instance IDs of prefabs already covered by item data or enemy configs; the network
            // stages skip them.
            HashSet<int> itemPrefabIds = new HashSet<int>();
            // Normalized item and prefab names mapped to the item's category, so a matching raw
            // prefab lands in the same tab.
            Dictionary<string, SpawnCategory> itemCategoryByName = new Dictionary<string, SpawnCategory>(StringComparer.OrdinalIgnoreCase);
            HashSet<int> enemyPrefabIds = new HashSet<int>();
            // Enemy asset names; a prefab whose cleaned name equals one of them is skipped.
            HashSet<string> enemyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddAllItemsEntries(map, itemPrefabIds, itemCategoryByName);
            yield return null;

            AddEnemyEntries(map, enemyPrefabIds, enemyNames);
            yield return null;

            // Registered network prefabs are the main source of spawnable NetworkObjects.
            int processed = 0;

            // processed counts across both prefab stages, so with 85 prefabs in total the build
            // yields after the 40th and the 80th.
            foreach (GameObject prefab in GetRegisteredNetworkPrefabs())
            {
                AddNetworkPrefabEntry(map, itemPrefabIds, itemCategoryByName, enemyPrefabIds, enemyNames, prefab, allowSceneObjects: false);

                processed++;
                if (processed % 40 == 0) yield return null;
            }

            // Legacy scan. This can catch some older prefab references, but it is noisy.
            if (UseLegacyResourcePrefabScan)
            {
                // Unlike the registered stage, this scan accepts objects that belong to a loaded
                // scene.
                bool allowSceneSourcePrefabs = true;

                foreach (GameObject prefab in GetLegacyResourceNetworkPrefabs())
                {
                    AddNetworkPrefabEntry(map, itemPrefabIds, itemCategoryByName, enemyPrefabIds, enemyNames, prefab, allowSceneSourcePrefabs);

                    processed++;
                    if (processed % 40 == 0) yield return null;
                }
            }

            // Hidden entries are filtered out here; sorting is by category enum order, then
            // display name ignoring case.
            _entries.Clear();
            _entries.AddRange(map.Values
                .Where(entry => entry != null && !entry.IsHidden)
                .OrderBy(entry => entry.Category)
                .ThenBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase));

            _isBuildingEntries = false;
            _buildRoutine = null;
            SetStatus("Spawn list ready: " + _entries.Count + " entries.");
        }

        /// <summary>
        /// Adds one entry per named item. Its prefab ID is recorded so the network stages skip that
        /// prefab, and the item name plus a non-variant prefab name both become aliases for the
        /// item's category.
        /// </summary>
        private void AddAllItemsEntries(Dictionary<string, SpawnEntry> map, HashSet<int> itemPrefabIds, Dictionary<string, SpawnCategory> itemCategoryByName)
        {
            AllItems allItems = GetAllItems();
            if (allItems == null || allItems.items == null) return;

            foreach (ItemData item in allItems.items)
            {
                if (item == null || string.IsNullOrEmpty(item.Name)) continue;

                SpawnEntry entry = CreateItemEntry(item);
                AddEntry(map, entry);
                AddItemCategoryAlias(itemCategoryByName, item.Name, entry.Category);

                if (item.prefab != null)
                {
                    itemPrefabIds.Add(item.prefab.GetInstanceID());
                    // Variant names are left out; DeterminePrefabCategory sends non-shotgun
                    // variants to Debug before it looks up aliases.
                    if (!IsVariantName(item.prefab.name))
                    {
                        AddItemCategoryAlias(itemCategoryByName, item.prefab.name, entry.Category);
                    }
                }
            }
        }

        /// <summary>
        /// Keys are NormalizeKey of the name with "(Clone)" removed; the first category registered
        /// for a key is kept, so "Metal Bat" and "MetalBat" collide on "metalbat" and the earlier
        /// item's category stays.
        /// </summary>
        private static void AddItemCategoryAlias(Dictionary<string, SpawnCategory> itemCategoryByName, string name, SpawnCategory category)
        {
            if (itemCategoryByName == null || string.IsNullOrEmpty(name)) return;
            string key = NormalizeKey(CleanName(name));
            if (!string.IsNullOrEmpty(key) && !itemCategoryByName.ContainsKey(key)) itemCategoryByName.Add(key, category);
        }

        /// <summary>
        /// The profile is decided before the category because the category depends on it. A Bee
        /// profile forces the BeeSpecial source and the Enemies category. Hidden is set when the
        /// item name or its prefab name is in the hidden set, or when the category is Debug and the
        /// debug tab is off.
        /// </summary>
        private SpawnEntry CreateItemEntry(ItemData item)
        {
            PrefabInfo info = GetPrefabInfo(item.prefab);
            SpawnSource source = SpawnSource.ItemData;
            SpawnProfile profile = DetermineItemProfile(item, info);
            SpawnCategory category = DetermineItemCategory(item, info, profile);

            // Bees need a target after spawning, so they use their own spawn path.
            if (profile == SpawnProfile.Bee)
            {
                source = SpawnSource.BeeSpecial;
                category = SpawnCategory.Enemies;
            }

            SpawnEntry entry = new SpawnEntry
            {
                Key = "item:" + item.Name,
                DisplayName = GetDisplayName(item.Name, category),
                InternalName = item.Name,
                Category = category,
                Source = source,
                Profile = profile,
                Item = item,
                Prefab = item.prefab,
                IsHidden = IsHiddenEntry(item.Name) || (item.prefab != null && IsHiddenEntry(item.prefab.name))
            };

            if (category == SpawnCategory.Debug && !_includeDebugPrefabs.Value)
            {
                entry.IsHidden = true;
            }

            return entry;
        }

        /// <summary>
        /// Reads enemies from the scene's AiDirector in two ways: the private runtimeEntities
        /// collections, each through its myConfig member, then the public SpawnConfig array. Both
        /// produce the same "enemy:" key, so the second pass only adds names the first missed.
        /// </summary>
        private void AddEnemyEntries(Dictionary<string, SpawnEntry> map, HashSet<int> enemyPrefabIds, HashSet<string> enemyNames)
        {
            AiDirector director = FindObjectOfType<AiDirector>();
            if (director == null) return;

            IEnumerable runtimeCollections = GetRuntimeEntityCollections(director);

            if (runtimeCollections != null)
            {
                foreach (object collection in runtimeCollections)
                {
                    AddEnemyEntryFromCollection(map, enemyPrefabIds, enemyNames, collection);
                }
            }

            // Also read the public SpawnConfig in case the private runtime collections are missing.
            AiDirector.EnemySpawnConfig[] spawnConfig = null;
            // A throwing getter is treated as no config.
            try { spawnConfig = director.SpawnConfig; } catch { spawnConfig = null; }

            if (spawnConfig != null)
            {
                foreach (AiDirector.EnemySpawnConfig config in spawnConfig)
                {
                    AddEnemyEntryFromConfigObject(map, enemyPrefabIds, enemyNames, config);
                }
            }
        }

        /// <summary>
        /// Each runtime collection is read only for its myConfig member, which goes through the
        /// same config handling as the public array.
        /// </summary>
        private void AddEnemyEntryFromCollection(Dictionary<string, SpawnEntry> map, HashSet<int> enemyPrefabIds, HashSet<string> enemyNames, object runtimeCollection)
        {
            object config = GetMemberValue(runtimeCollection, "myConfig");
            AddEnemyEntryFromConfigObject(map, enemyPrefabIds, enemyNames, config);
        }

        /// <summary>
        /// Members are read by name through GetMemberValue, so any config object with an entityData
        /// member holding a named Unity object works. That object's name becomes InternalName,
        /// which SpawnEnemy later hands to AiDirector.FindByName and SpawnEnemy.
        /// </summary>
        private void AddEnemyEntryFromConfigObject(Dictionary<string, SpawnEntry> map, HashSet<int> enemyPrefabIds, HashSet<string> enemyNames, object config)
        {
            if (config == null) return;

            object entityDataObject = GetMemberValue(config, "entityData");
            UnityEngine.Object entityUnityObject = entityDataObject as UnityEngine.Object;
            if (entityUnityObject == null || string.IsNullOrEmpty(entityUnityObject.name)) return;

            // A missing prefab still gives an entry; only the ID suppression is skipped, and the
            // name set still blocks a prefab with the same name.
            GameObject entityPrefab = GetMemberValue(entityDataObject, "prefab") as GameObject;
            if (entityPrefab != null) enemyPrefabIds.Add(entityPrefab.GetInstanceID());
            enemyNames.Add(entityUnityObject.name);

            SpawnEntry entry = new SpawnEntry
            {
                Key = "enemy:" + entityUnityObject.name,
                DisplayName = GetDisplayName(entityUnityObject.name, SpawnCategory.Enemies),
                InternalName = entityUnityObject.name,
                Category = SpawnCategory.Enemies,
                Source = SpawnSource.EnemyDirector,
                Profile = SpawnProfile.Enemy,
                Prefab = entityPrefab,
                IsHidden = IsHiddenEntry(entityUnityObject.name)
            };

            AddEntry(map, entry);
        }

        /// <summary>
        /// Rejects, in order: null, scene objects unless allowed, empty or infrastructure-like
        /// names, IDs already used by an item or enemy, names equal to an enemy, and hierarchies
        /// with no NetworkObject. The rest are keyed "prefab:" plus the cleaned name, so of two
        /// prefabs with the same name only the first is kept.
        /// </summary>
        private void AddNetworkPrefabEntry(Dictionary<string, SpawnEntry> map, HashSet<int> itemPrefabIds, Dictionary<string, SpawnCategory> itemCategoryByName, HashSet<int> enemyPrefabIds, HashSet<string> enemyNames, GameObject prefab, bool allowSceneObjects)
        {
            if (prefab == null) return;
            // A valid scene means the object lives in a loaded scene rather than being a prefab
            // asset.
            if (!allowSceneObjects && prefab.scene.IsValid()) return;

            string name = CleanName(prefab.name);
            if (string.IsNullOrEmpty(name)) return;
            if (IsUnsafeInfrastructurePrefab(name)) return;
            if (itemPrefabIds.Contains(prefab.GetInstanceID()) || enemyPrefabIds.Contains(prefab.GetInstanceID())) return;

            PrefabInfo info = GetPrefabInfo(prefab);
            if (enemyNames.Contains(name)) return;
            if (!info.HasNetworkObject) return;

            SpawnProfile profile = DeterminePrefabProfile(prefab, info);
            SpawnCategory category = DeterminePrefabCategory(prefab, info, profile, itemCategoryByName);

            bool hidden = IsHiddenEntry(name);
            // Debug-profile prefabs stay in the map but are hidden while ShowDebugTab is off.
            if (profile == SpawnProfile.DebugPrefab && !_includeDebugPrefabs.Value)
            {
                hidden = true;
            }

            SpawnEntry entry = new SpawnEntry
            {
                Key = "prefab:" + name,
                DisplayName = GetDisplayName(name, category),
                InternalName = name,
                Category = category,
                Source = SpawnSource.NetworkPrefab,
                Profile = profile,
                Prefab = prefab,
                IsHidden = hidden
            };

            AddEntry(map, entry);
        }

        /// <summary>
        /// Keeps the first entry for each key and drops later ones without notice, which makes the
        /// build's stage order a priority order.
        /// </summary>
        private static void AddEntry(Dictionary<string, SpawnEntry> map, SpawnEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Key)) return;
            if (!map.ContainsKey(entry.Key)) map.Add(entry.Key, entry);
        }

        // ---------------- Classification ----------------

        private SpawnProfile DetermineItemProfile(ItemData item, PrefabInfo info)
        {
            // First matching rule wins: profile override, shotgun variant as Stealable, other
            // variant or debug names as DebugPrefab, bee, hazard by types or name, any
            // StealableObject, then SafeItem. An item named "Knife" hits the Hazard override
            // before any type check.
            SpawnProfile builtin;
            if (TryGetProfileOverride(item.Name, out builtin))
            {
                return builtin;
            }

            // Checked before the variant rule, since a shotgun variant name also contains
            // "variant".
            if (IsShotgunVariantName(item.Name))
            {
                return SpawnProfile.Stealable;
            }

            if (IsVariantName(item.Name) || IsDebugName(item.Name))
            {
                return SpawnProfile.DebugPrefab;
            }

            if (IsBee(item.Name, info))
            {
                return SpawnProfile.Bee;
            }

            if (IsHazard(info) || IsHazardName(item.Name))
            {
                return SpawnProfile.Hazard;
            }

            if (info != null && info.Stealable != null)
            {
                return SpawnProfile.Stealable;
            }

            return SpawnProfile.SafeItem;
        }

        private SpawnCategory DetermineItemCategory(ItemData item, PrefabInfo info, SpawnProfile profile)
        {
            // Order: category override by item name, then by prefab name, then Debug and Enemies
            // from the profile, then transport, weapon or hazard names, then game data: any
            // equipment type gives Equipment, a stack size above 1 gives Resources, otherwise
            // Objects. An unlisted item with maxStackSize 20 and no equipment type lands in
            // Resources.
            SpawnCategory builtin;
            if (TryGetCategoryOverride(item.Name, out builtin))
            {
                return builtin;
            }

            if (item.prefab != null && TryGetCategoryOverride(item.prefab.name, out builtin))
            {
                return builtin;
            }

            if (profile == SpawnProfile.DebugPrefab)
            {
                return SpawnCategory.Debug;
            }

            if (profile == SpawnProfile.Bee)
            {
                return SpawnCategory.Enemies;
            }

            if (IsTransportName(item.Name) || (item.prefab != null && IsTransportName(item.prefab.name)))
            {
                return SpawnCategory.Transport;
            }

            // Hazard names share the Weapons tab with weapon names.
            if (IsWeaponName(item.Name) || IsHazardName(item.Name) || (item.prefab != null && (IsWeaponName(item.prefab.name) || IsHazardName(item.prefab.name))))
            {
                return SpawnCategory.Weapons;
            }

            if (item.equipmentType != EquipmentType.None)
            {
                return SpawnCategory.Equipment;
            }

            if (item.maxStackSize > 1)
            {
                return SpawnCategory.Resources;
            }

            return SpawnCategory.Objects;
        }

        private SpawnProfile DeterminePrefabProfile(GameObject prefab, PrefabInfo info)
        {
            // Like the item version but for raw prefabs: overrides are tried with both cleaned and
            // raw names, a prefab named exactly "bee" goes to DebugPrefab and leaves bees to the
            // item path that sets a target, enemies and transport are detected, and anything
            // unmatched ends as DebugPrefab.
            string cleanName = CleanName(prefab.name);

            SpawnProfile builtin;
            if (TryGetProfileOverride(cleanName, out builtin) || TryGetProfileOverride(prefab.name, out builtin))
            {
                return builtin;
            }

            if (IsShotgunVariantName(cleanName))
            {
                return SpawnProfile.Stealable;
            }

            if (IsVariantName(cleanName) || IsDebugName(cleanName))
            {
                return SpawnProfile.DebugPrefab;
            }

            if (NormalizeKey(cleanName) == "bee")
            {
                return SpawnProfile.DebugPrefab;
            }

            if (IsEnemyPrefabNameOrInfo(cleanName, info))
            {
                return SpawnProfile.Enemy;
            }

            if (IsHazard(info) || IsHazardName(cleanName))
            {
                return SpawnProfile.Hazard;
            }

            if (IsTransport(info) || IsTransportName(cleanName))
            {
                return SpawnProfile.Transport;
            }

            if (info != null && info.Stealable != null)
            {
                return SpawnProfile.Stealable;
            }

            // Unknown raw prefabs default to debug, not Objects. This avoids random projectiles/spawners/runtime objects on the normal list.
            return SpawnProfile.DebugPrefab;
        }

        private SpawnCategory DeterminePrefabCategory(GameObject prefab, PrefabInfo info, SpawnProfile profile, Dictionary<string, SpawnCategory> itemCategoryByName)
        {
            SpawnCategory builtin;
            // Overrides first; then Debug for debug profiles and non-shotgun variants; then the
            // category of an item with the same normalized name; then enemy, transport and weapon
            // rules; and finally a switch on the profile, defaulting to Objects.
            string cleanName = CleanName(prefab.name);
            if (TryGetCategoryOverride(cleanName, out builtin) || TryGetCategoryOverride(prefab.name, out builtin))
            {
                return builtin;
            }

            // && binds tighter than ||, so this reads: DebugPrefab profile, or a variant name that
            // is not a shotgun variant.
            if (profile == SpawnProfile.DebugPrefab || IsVariantName(cleanName) && !IsShotgunVariantName(cleanName))
            {
                return SpawnCategory.Debug;
            }

            SpawnCategory itemCategory;
            // A raw prefab whose name matches a known item shares that item's tab, e.g. the prefab
            // of an item filed under Equipment.
            if (itemCategoryByName != null && itemCategoryByName.TryGetValue(NormalizeKey(cleanName), out itemCategory))
            {
                return itemCategory;
            }

            if (profile == SpawnProfile.Enemy || IsEnemyPrefabNameOrInfo(cleanName, info))
            {
                return SpawnCategory.Enemies;
            }

            if (IsTransportName(cleanName) || IsTransport(info))
            {
                return SpawnCategory.Transport;
            }

            if (IsWeaponName(cleanName) || IsHazardName(cleanName) || profile == SpawnProfile.Hazard)
            {
                return SpawnCategory.Weapons;
            }

            switch (profile)
            {
                case SpawnProfile.Transport:
                    return SpawnCategory.Transport;

                case SpawnProfile.Bee:
                    return SpawnCategory.Enemies;

                case SpawnProfile.Stealable:
                    // Generic stealables show under Weapons/Transport/Objects based on the stealable type or name.
                    if (IsWeapon(info) || IsWeaponName(cleanName) || IsHazardName(cleanName)) return SpawnCategory.Weapons;
                    if (IsTransport(info) || IsTransportName(cleanName)) return SpawnCategory.Transport;
                    return SpawnCategory.Objects;

                default:
                    return SpawnCategory.Objects;
            }
        }

        /// <summary>
        /// Lookups normalize the name the same way as the stored keys, so spacing, case and
        /// punctuation do not matter.
        /// </summary>
        private bool TryGetCategoryOverride(string name, out SpawnCategory category)
        {
            return _builtinCategoryOverrides.TryGetValue(NormalizeKey(name), out category);
        }

        private bool TryGetProfileOverride(string name, out SpawnProfile profile)
        {
            string key = NormalizeKey(name);

            return _builtinProfileOverrides.TryGetValue(key, out profile);
        }

        /// <summary>
        /// Same normalization as the override tables, so "Player" and "player" are one hidden key.
        /// </summary>
        private bool IsHiddenEntry(string name)
        {
            return _builtinHiddenEntries.Contains(NormalizeKey(name));
        }

        private void SetupBuiltins()
        {
            // Clears and refills the three tables; called from Awake. Since keys are normalized,
            // several listed spellings collapse into one key, e.g. "Mousetrap" and "MouseTrap"
            // both become "mousetrap", and a repeated key keeps the last value set.
            _builtinCategoryOverrides.Clear();
            _builtinProfileOverrides.Clear();
            _builtinHiddenEntries.Clear();

            AddHidden("Papyrus");
            AddHidden("papyrus");
            AddHidden("Player");

            // KnifeBlock_knifes is a child knife display/spawner piece, not a clean standalone object.
            AddHidden("KnifeBlock_knifes");

            // GnomiumGloves are player equipment, so variants like "Gnomium Gloves" and "GnomiumGloves" land in Equipment.
            AddEquipmentOverride("gnomiumgloves");
            AddEquipmentOverride("GnomiumGloves");
            AddEquipmentOverride("Gnomium Gloves");

            // Raw debug-only support/setup objects.
            AddDebugOnly("MouseHole");
            AddDebugOnly("Cat Puppet");
            AddDebugOnly("Human Puppet");
            AddDebugOnly("DoorHoleModification");
            AddDebugOnly("HouseGenerator");


            // These are categorized explicitly so they do not fall into noisy Debug.
            AddCategoryOverride(SpawnCategory.Objects, "Carrot");
            AddCategoryOverride(SpawnCategory.Objects, "Carrots");
            AddCategoryOverride(SpawnCategory.Objects, "CarrotItem");

            AddCategoryOverride(SpawnCategory.Objects, "KnifeBlock");
            AddCategoryOverride(SpawnCategory.Objects, "KnifeBlock_knifes");

            AddCategoryOverride(SpawnCategory.Weapons, "MetalBat");
            AddCategoryOverride(SpawnCategory.Weapons, "Metal Bat");
            AddCategoryOverride(SpawnCategory.Weapons, "BaseballBat");
            AddCategoryOverride(SpawnCategory.Weapons, "Baseball Bat");
            AddCategoryOverride(SpawnCategory.Weapons, "Bat");
            AddCategoryOverride(SpawnCategory.Weapons, "Pickaxe");
            AddCategoryOverride(SpawnCategory.Weapons, "Branch");
            AddCategoryOverride(SpawnCategory.Weapons, "Shovel");
            AddCategoryOverride(SpawnCategory.Weapons, "Knife");
            AddCategoryOverride(SpawnCategory.Weapons, "Mousetrap");
            AddCategoryOverride(SpawnCategory.Weapons, "MouseTrap");
            AddCategoryOverride(SpawnCategory.Weapons, "Landmine");
            AddCategoryOverride(SpawnCategory.Weapons, "Firework");
            AddCategoryOverride(SpawnCategory.Weapons, "SM_Gas_Bottle_A");
            AddCategoryOverride(SpawnCategory.Weapons, "Gas Bottle");

            // Explicit category/profile overrides for the built-in list.
            AddEquipmentOverride("Backpack");
            AddEquipmentOverride("boxing gloves");
            AddEquipmentOverride("cigarette");
            AddEquipmentOverride("confusion potion");
            AddEquipmentOverride("eyeglass");
            AddEquipmentOverride("fairy wings");
            AddEquipmentOverride("fart potion");
            AddEquipmentOverride("flight potion");
            AddEquipmentOverride("glider");
            AddEquipmentOverride("glue gloves");
            AddEquipmentOverride("grappling hook");
            AddEquipmentOverride("health potion");
            AddEquipmentOverride("helmet");
            AddEquipmentOverride("mobility potion");
            AddEquipmentOverride("music box");
            AddEquipmentOverride("sleep potion");
            AddEquipmentOverride("slingshot");
            AddEquipmentOverride("spring shoes");
            AddEquipmentOverride("stamina potion");
            AddEquipmentOverride("strength potion");
            AddResourceOverride("confusion dart");
            AddResourceOverride("fart dart");
            AddResourceOverride("flight dart");
            AddResourceOverride("gnomium");
            AddResourceOverride("health dart");
            AddResourceOverride("marble");
            AddResourceOverride("mobility dart");
            AddResourceOverride("poopling");
            AddResourceOverride("scraplings");
            AddResourceOverride("sleep dart");
            AddResourceOverride("stamina dart");
            AddResourceOverride("strength dart");
            AddResourceOverride("tusk");
            AddWeaponOverride("blowgun");
            AddWeaponOverride("branch");
            AddWeaponOverride("marble gun");
            AddWeaponOverride("metal bat");
            AddWeaponOverride("pickaxe");
            // Shotgun variants get Weapons here and a Stealable profile below, so the variant
            // rules do not send them to Debug.
            AddWeaponOverride("shotgun Variant");
            AddWeaponOverride("Shotgun_Variant");
            AddWeaponOverride("RPG Bullet");
            AddCategoryOverride(SpawnCategory.Objects, "CatBall");
            AddCategoryOverride(SpawnCategory.Objects, "CatBowl");
            AddCategoryOverride(SpawnCategory.Objects, "CatToy");
            AddCategoryOverride(SpawnCategory.Objects, "CupBoard");
            AddCategoryOverride(SpawnCategory.Objects, "DecorativePlateStand_B");
            AddCategoryOverride(SpawnCategory.Objects, "Dog Gate");
            AddCategoryOverride(SpawnCategory.Objects, "RefrigeratorDoor");
            AddCategoryOverride(SpawnCategory.Transport, "RCCar");
            AddCategoryOverride(SpawnCategory.Transport, "RC Car");
            AddCategoryOverride(SpawnCategory.Transport, "ToyAirplane");
            AddCategoryOverride(SpawnCategory.Transport, "Toy Airplane");
            AddCategoryOverride(SpawnCategory.Transport, "Airplane");
            AddCategoryOverride(SpawnCategory.Transport, "Helicopter");
            // Profile overrides are checked before any name or type rule in both profile
            // classifiers.
            AddProfileOverride(SpawnProfile.Hazard, "Knife");
            AddProfileOverride(SpawnProfile.Hazard, "Mousetrap");
            AddProfileOverride(SpawnProfile.Hazard, "MouseTrap");
            AddProfileOverride(SpawnProfile.Hazard, "Landmine");
            AddProfileOverride(SpawnProfile.Hazard, "Firework");
            AddProfileOverride(SpawnProfile.Hazard, "Grenade");
            AddProfileOverride(SpawnProfile.Hazard, "RPG Bullet");
            AddProfileOverride(SpawnProfile.Stealable, "shotgun Variant");
            AddProfileOverride(SpawnProfile.Stealable, "Shotgun_Variant");
            AddProfileOverride(SpawnProfile.Hazard, "SM_Gas_Bottle_A");
            // Pinned to DebugPrefab, which files it under Debug and hides it while the debug tab
            // is off.
            AddProfileOverride(SpawnProfile.DebugPrefab, "CornerSlammerSpawner");
            AddProfileOverride(SpawnProfile.DebugPrefab, "KnifeBlock_knifes");
        }

        private void AddCategoryOverride(SpawnCategory category, string name)
        {
            _builtinCategoryOverrides[NormalizeKey(name)] = category;
        }

        private void AddProfileOverride(SpawnProfile profile, string name)
        {
            _builtinProfileOverrides[NormalizeKey(name)] = profile;
        }

        private void AddEquipmentOverride(string name)
        {
            AddCategoryOverride(SpawnCategory.Equipment, name);
        }

        private void AddResourceOverride(string name)
        {
            AddCategoryOverride(SpawnCategory.Resources, name);
        }

        private void AddWeaponOverride(string name)
        {
            AddCategoryOverride(SpawnCategory.Weapons, name);
        }

        /// <summary>
        /// Sets both tables, so the entry lands in the Debug tab and stays hidden while
        /// ShowDebugTab is off.
        /// </summary>
        private void AddDebugOnly(string name)
        {
            AddCategoryOverride(SpawnCategory.Debug, name);
            AddProfileOverride(SpawnProfile.DebugPrefab, name);
        }

        private void AddHidden(string name)
        {
            _builtinHiddenEntries.Add(NormalizeKey(name));
        }

        /// <summary>
        /// A prefab counts as an enemy if any component type in its hierarchy, base classes
        /// included, has one of these names, or if its normalized name equals one of the listed
        /// words exactly; substrings do not count, so "CatBowl" is not matched by "cat".
        /// </summary>
        private static bool IsEnemyPrefabNameOrInfo(string name, PrefabInfo info)
        {
            if (HasAnyType(info, "GameEntityBase", "GameEntityAI", "GameEntity", "HumanAI", "CatAI"))
            {
                return true;
            }

            string key = NormalizeKey(CleanName(name));
            string[] names = { "human", "cat", "vacuum", "mole", "boar", "fairy", "fairies", "rat", "rats", "redcap", "redcaps", "roach", "roaches", "pitbull", "dog" };

            foreach (string candidate in names)
            {
                if (key == candidate) return true;
            }

            return false;
        }

        /// <summary>
        /// Matches a name that normalizes to exactly "bee", or a hierarchy with a Bee component or
        /// a subclass of it, since TypeNames includes base types.
        /// </summary>
        private static bool IsBee(string name, PrefabInfo info)
        {
            return NormalizeKey(name) == "bee" || HasAnyType(info, "Bee");
        }

        /// <summary>
        /// Hazard by component type name, by a fixed set of stealable item types, or by the Hazard
        /// bit in the stealable's category flags.
        /// </summary>
        private static bool IsHazard(PrefabInfo info)
        {
            if (info == null) return false;

            if (HasAnyType(info, "Mousetrap", "LandMineTrigger", "Firework", "Grenade", "Knife"))
            {
                return true;
            }

            if (info.Stealable == null) return false;

            switch (info.Stealable.ItemType)
            {
                case StealableObject.SpecificItemType.Knife:
                case StealableObject.SpecificItemType.MouseTrap:
                case StealableObject.SpecificItemType.Firework:
                case StealableObject.SpecificItemType.SM_Gas_Bottle_A:
                case StealableObject.SpecificItemType.BABootsL:
                case StealableObject.SpecificItemType.BootsL:
                case StealableObject.SpecificItemType.Landmine:
                    return true;
            }

            // The category is tested as flags, so any combination that includes Hazard matches.
            return (info.Stealable.Category & StealableObject.StealableCategory.Hazard) != 0;
        }

        /// <summary>
        /// Substring tests on the normalized name; "Kitchen_Knife (Clone)" normalizes to
        /// "kitchenknifeclone" and matches "knife".
        /// </summary>
        private static bool IsHazardName(string name)
        {
            string key = NormalizeKey(name);

            return key.Contains("knife") || key.Contains("mousetrap") || key.Contains("landmine") || key.Contains("firework") || key.Contains("grenade") || key.Contains("gasbottle") || key.Contains("rpgbullet");
        }

        /// <summary>
        /// Weapon by component type name, then by the stealable's Weapon category bit, then by any
        /// of several damage-style AI flags.
        /// </summary>
        private static bool IsWeapon(PrefabInfo info)
        {
            if (info == null) return false;

            if (HasAnyType(info, "Gun", "Taser", "PepperSpray", "RocketLauncher", "Chainsaw", "Shears", "Knife", "Mousetrap", "Grenade"))
            {
                return true;
            }

            if (info.Stealable == null) return false;

            // Explicit CLASSIFICATION: Weapon
            if ((info.Stealable.Category & StealableObject.StealableCategory.Weapon) != 0) return true;

            // AI hazard/weapon flags as a fallback.
            return (info.Stealable.AiFlags & (
                StealableObject.AIFlags.Spearing |
                StealableObject.AIFlags.Cutting |
                StealableObject.AIFlags.Impaling |
                StealableObject.AIFlags.Crushing |
                StealableObject.AIFlags.GrenadeLike |
                StealableObject.AIFlags.Blunt |
                StealableObject.AIFlags.Piercing
            )) != 0;
        }

        /// <summary>
        /// Longer words are matched as substrings of the normalized name; short words are matched
        /// only as whole tokens. "CombatHelmet" contains "bat" as a substring, but its tokens are
        /// "combat" and "helmet", so it is not matched.
        /// </summary>
        private static bool IsWeaponName(string name)
        {
            string key = NormalizeKey(name);
            string[] words =
            {
                "knife", "gun", "taser", "grenade", "pepperspray", "mousetrap",
                "blowgun", "marblegun", "rocketlauncher", "chainsaw", "shears", "metalbat", "baseballbat", "pickaxe", "landmine", "firework"
            };

            foreach (string word in words)
            {
                if (key.Contains(word)) return true;
            }

            HashSet<string> tokens = GetTokens(name);
            return tokens.Contains("bat") || tokens.Contains("weapon") || tokens.Contains("trap") || tokens.Contains("mine") || tokens.Contains("branch") || tokens.Contains("shovel");
        }

        /// <summary>
        /// Transport when the hierarchy has an RCCar or ToyAirplane type, the stealable item type
        /// is RC, or one of the vehicle words appears among the tokens from the name and component
        /// types.
        /// </summary>
        private static bool IsTransport(PrefabInfo info)
        {
            if (info == null) return false;

            if (HasAnyType(info, "RCCar", "ToyAirplane"))
            {
                return true;
            }

            if (info.Stealable != null && info.Stealable.ItemType == StealableObject.SpecificItemType.RC) return true;

            return HasAnyToken(info, "airplane", "plane", "helicopter", "vehicle", "drivable", "rideable");
        }

        /// <summary>
        /// Exact normalized names for the RC car and toy airplane, otherwise whole vehicle tokens,
        /// so "Toy Airplane" matches both ways and "Planet" does not match "plane".
        /// </summary>
        private static bool IsTransportName(string name)
        {
            HashSet<string> tokens = GetTokens(name);
            string key = NormalizeKey(name);

            return key == "rccar" || key == "toyairplane" || tokens.Contains("airplane") || tokens.Contains("plane") || tokens.Contains("helicopter") || tokens.Contains("vehicle");
        }

        /// <summary>
        /// Shotgun variants return false first. Otherwise substring markers for spawners,
        /// projectiles, managers, puppets and setup objects, any "variant", any "bullet" except the
        /// RPG bullet, and raw "_knifes" or "_variant" mark a name as debug; "Pellet_Bullet"
        /// returns true, while "RPG Bullet" normalizes to "rpgbullet" and passes.
        /// </summary>
        private static bool IsDebugName(string name)
        {
            string key = NormalizeKey(name);
            string raw = name == null ? string.Empty : name.ToLowerInvariant();

            // Keep this before Bullet filtering, because Shotgun_Variant should never be hidden as Bullet/Variant.
            if (IsShotgunVariantName(name))
            {
                return false;
            }

            if (key.Contains("spawner") || key.Contains("projectile") || key.Contains("debug") || key.Contains("networkmanager") || key.Contains("bootstrap") || key.Contains("puppet") || key.Contains("mousehole") || key.Contains("doorholemodification") || key.Contains("housegenerator"))
            {
                return true;
            }

            if (IsVariantName(name))
            {
                return true;
            }

            // Keep rpgbullet visible as a weapon, while hiding generic bullets/Variant/_knifes spawner children.
            if (key.Contains("bullet") && !IsRpgBulletName(name))
            {
                return true;
            }

            return raw.Contains("_knifes") || raw.Contains("_variant");
        }

        /// <summary>
        /// Substring test, so "variant" anywhere in the normalized name counts.
        /// </summary>
        private static bool IsVariantName(string name)
        {
            return NormalizeKey(name).Contains("variant");
        }

        /// <summary>
        /// Both words anywhere in the normalized name, in either order; "Shotgun_Variant" gives
        /// "shotgunvariant".
        /// </summary>
        private static bool IsShotgunVariantName(string name)
        {
            string key = NormalizeKey(name);
            return key.Contains("shotgun") && key.Contains("variant");
        }

        private static bool IsRpgBulletName(string name)
        {
            string key = NormalizeKey(name);
            return key == "rpgbullet" || key.Contains("rpgbullet");
        }

        /// <summary>
        /// Exact, case-insensitive membership of any listed type name; a null info never matches.
        /// </summary>
        private static bool HasAnyType(PrefabInfo info, params string[] typeNames)
        {
            if (info == null) return false;

            foreach (string typeName in typeNames)
            {
                if (info.TypeNames.Contains(typeName)) return true;
            }

            return false;
        }

        /// <summary>
        /// Whole-token membership, so partial words in a token do not match.
        /// </summary>
        private static bool HasAnyToken(PrefabInfo info, params string[] tokens)
        {
            if (info == null) return false;

            foreach (string token in tokens)
            {
                if (info.Tokens.Contains(token)) return true;
            }

            return false;
        }

        /// <summary>
        /// Scans a prefab once and caches the result by instance ID until the next
        /// MarkEntriesDirty. Components are searched in inactive children too, and each component's
        /// whole base-class chain is recorded, so a base type name matches any subclass. A null
        /// prefab gets a fresh empty info that is not cached.
        /// </summary>
        private PrefabInfo GetPrefabInfo(GameObject prefab)
        {
            if (prefab == null)
            {
                return new PrefabInfo();
            }

            int instanceId = prefab.GetInstanceID();
            PrefabInfo cached;
            if (_prefabInfoCache.TryGetValue(instanceId, out cached))
            {
                return cached;
            }

            PrefabInfo info = new PrefabInfo();
            info.NormalizedName = NormalizeKey(prefab.name);
            AddTokens(info.Tokens, prefab.name);
            info.Stealable = prefab.GetComponentInChildren<StealableObject>(true);
            NetworkObject[] networkObjects = prefab.GetComponentsInChildren<NetworkObject>(true);
            // One NetworkObject anywhere counts; more than one marks nesting.
            info.HasNetworkObject = networkObjects != null && networkObjects.Length > 0;
            info.HasNestedNetworkObjects = networkObjects != null && networkObjects.Length > 1;

            Component[] components = prefab.GetComponentsInChildren<Component>(true);
            foreach (Component component in components)
            {
                // Components whose script is missing come back as null and are skipped.
                if (component == null) continue;

                for (Type type = component.GetType(); type != null && type != typeof(object); type = type.BaseType)
                {
                    info.TypeNames.Add(type.Name);
                    AddTokens(info.Tokens, type.Name);
                }
            }

            _prefabInfoCache[instanceId] = info;
            return info;
        }

        /// <summary>
        /// Fresh set per call, case-insensitive, filled by AddTokens.
        /// </summary>
        private static HashSet<string> GetTokens(string text)
        {
            HashSet<string> tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddTokens(tokens, text);
            return tokens;
        }

        /// <summary>
        /// Splits camelCase boundaries, lowercases, then splits on any run of other characters;
        /// "ToyAirplane_02" becomes "toy", "airplane" and "02". Runs of capitals are not split, so
        /// "RCCar" gives the single token "rccar".
        /// </summary>
        private static void AddTokens(HashSet<string> tokens, string text)
        {
            if (tokens == null || string.IsNullOrEmpty(text)) return;

            string spaced = Regex.Replace(text, "([a-z])([A-Z])", "$1 $2");
            string[] parts = Regex.Split(spaced.ToLowerInvariant(), "[^a-z0-9]+");

            foreach (string part in parts)
            {
                if (!string.IsNullOrEmpty(part)) tokens.Add(part);
            }
        }

        /// <summary>
        /// Lowercases and removes everything but a-z and 0-9, so "Gnomium Gloves" and
        /// "GnomiumGloves" both become "gnomiumgloves"; non-ASCII letters are dropped as well.
        /// </summary>
        private static string NormalizeKey(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]+", string.Empty);
        }

        /// <summary>
        /// Removes every "(Clone)" occurrence and trims; the match is case-sensitive.
        /// </summary>
        private static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return name.Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// A few normalized names get fixed labels; Equipment, Resources and Weapons are
        /// title-cased, and other categories keep the cleaned name as is, so "metal bat" in Weapons
        /// shows as "Metal Bat" while "CatBowl" in Objects stays "CatBowl".
        /// </summary>
        private static string GetDisplayName(string name, SpawnCategory category)
        {
            string cleanName = CleanName(name);
            if (string.IsNullOrEmpty(cleanName)) return "Unnamed";

            string key = NormalizeKey(cleanName);
            if (key == "pepperspray") return "Pepper Spray";
            if (key == "shotgunvariant") return "Shotgun";
            if (key == "smgasbottlea") return "SM Gas Bottle";
            if (key == "smpetrolcana") return "SM Petrol Can";

            // Player-facing names look fancier, while internalName keeps the original game/prefab name.
            if (category == SpawnCategory.Equipment || category == SpawnCategory.Resources || category == SpawnCategory.Weapons)
            {
                return ToTitleCaseForPlayer(cleanName);
            }

            return PrettyName(cleanName);
        }

        /// <summary>
        /// Splits camelCase, underscores and hyphens into words and capitalises each, keeping SM,
        /// RPG and RC fully upper case; "strength_potion" gives "Strength Potion" and "RPG_ammo"
        /// gives "RPG Ammo".
        /// </summary>
        private static string ToTitleCaseForPlayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Unnamed";

            string spaced = Regex.Replace(name, "([a-z])([A-Z])", "$1 $2");
            spaced = spaced.Replace('_', ' ').Replace('-', ' ');
            string[] parts = Regex.Split(spaced.Trim(), "\\s+");

            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (string.IsNullOrEmpty(part)) continue;

                string upper = part.ToUpperInvariant();
                if (upper == "SM" || upper == "RPG" || upper == "RC")
                {
                    parts[i] = upper;
                }
                else
                {
                    parts[i] = char.ToUpperInvariant(part[0]) + (part.Length > 1 ? part.Substring(1).ToLowerInvariant() : string.Empty);
                }
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Only strips "(Clone)" and falls back to "Unnamed".
        /// </summary>
        private static string PrettyName(string name)
        {
            string cleanName = CleanName(name);
            return string.IsNullOrEmpty(cleanName) ? "Unnamed" : cleanName;
        }

        /// <summary>
        /// Rejects prefabs whose normalized name contains any core-system word; as a substring
        /// test, it also rejects longer names such as "PlayerPrefabVariant".
        /// </summary>
        private static bool IsUnsafeInfrastructurePrefab(string name)
        {
            string key = NormalizeKey(name);
            string[] unsafeWords =
            {
                "networkmanager", "bootstrap", "servermanager", "gamemanager", "gameprogressionmanager",
                "progressionmanager", "lobbymanager", "menucontroller", "roommanager", "playerprefab",
                "playernetworking", "gnomehouse", "globalblackboard"
            };

            foreach (string unsafeWord in unsafeWords)
            {
                if (key.Contains(unsafeWord)) return true;
            }

            return false;
        }


        // ---------------- Reflection helpers ----------------

        private AllItems GetAllItems()
        {
            // Searches all loaded AllItems objects, assets outside scenes included, and returns
            // the first with a non-null item list; an error gives null, which callers treat as
            // unavailable.
            try
            {
                // Look up the loaded AllItems object instead of touching its private static instance.
                return Resources.FindObjectsOfTypeAll<AllItems>().FirstOrDefault(candidate => candidate != null && candidate.items != null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads AiDirector's private runtimeEntities field and returns it only if it is
        /// enumerable; elements are read by member name in AddEnemyEntryFromCollection.
        /// </summary>
        private IEnumerable GetRuntimeEntityCollections(AiDirector director)
        {
            if (director == null) return null;

            FieldInfo field = typeof(AiDirector).GetField("runtimeEntities", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) return null;

            return field.GetValue(director) as IEnumerable;
        }

        /// <summary>
        /// Lazy iterator over every loaded GameObject, inactive objects and assets included, that
        /// has a NetworkObject on itself or a child; the search runs when the build first
        /// enumerates it.
        /// </summary>
        private IEnumerable<GameObject> GetLegacyResourceNetworkPrefabs()
        {
            // Resources.FindObjectsOfTypeAll returns an array, so enumerating it while yielding is safe.
            GameObject[] gameObjects;
            try
            {
                gameObjects = Resources.FindObjectsOfTypeAll<GameObject>();
            }
            catch
            {
                yield break;
            }

            HashSet<int> seen = new HashSet<int>();

            foreach (GameObject gameObject in gameObjects)
            {
                if (gameObject == null) continue;

                int id = gameObject.GetInstanceID();
                // The seen set drops repeated objects by instance ID.
                if (!seen.Add(id)) continue;

                if (gameObject.GetComponent<NetworkObject>() == null && gameObject.GetComponentInChildren<NetworkObject>(true) == null)
                {
                    continue;
                }

                yield return gameObject;
            }
        }

        /// <summary>
        /// Reaches NetworkConfig.Prefabs by member name, then its inner Prefabs list; if that inner
        /// member is not enumerable, the root itself is tried. Each element is resolved to a
        /// GameObject, and repeats by instance ID are skipped.
        /// </summary>
        private IEnumerable<GameObject> GetRegisteredNetworkPrefabs()
        {
            HashSet<int> seen = new HashSet<int>();
            NetworkManager networkManager = NetworkManager.Singleton;
            if (networkManager == null || networkManager.NetworkConfig == null) yield break;

            object prefabsRoot = GetMemberValue(networkManager.NetworkConfig, "Prefabs");
            object prefabList = GetMemberValue(prefabsRoot, "Prefabs");
            IEnumerable prefabs = prefabList as IEnumerable ?? prefabsRoot as IEnumerable;
            if (prefabs == null) yield break;

            foreach (object networkPrefabEntry in prefabs)
            {
                GameObject prefab = GetNetworkPrefabGameObject(networkPrefabEntry);
                if (prefab == null) continue;

                int id = prefab.GetInstanceID();
                if (seen.Add(id)) yield return prefab;
            }
        }

        /// <summary>
        /// Tries Prefab, then SourcePrefabToOverride, then OverridingTargetPrefab, returning the
        /// first that holds a GameObject.
        /// </summary>
        private static GameObject GetNetworkPrefabGameObject(object networkPrefabEntry)
        {
            if (networkPrefabEntry == null) return null;

            // NetworkPrefab commonly exposes Prefab.
            GameObject prefab = GetMemberValue(networkPrefabEntry, "Prefab") as GameObject;
            if (prefab != null) return prefab;

            // Some representations may expose override source fields instead.
            prefab = GetMemberValue(networkPrefabEntry, "SourcePrefabToOverride") as GameObject;
            if (prefab != null) return prefab;

            return GetMemberValue(networkPrefabEntry, "OverridingTargetPrefab") as GameObject;
        }


        /// <summary>
        /// Walks the type and its base types, trying at each level an instance field and then a
        /// non-indexed property with this exact name, public or not; the first match is read.
        /// Returns null when nothing matches, so a missing member and a null value look the same to
        /// callers.
        /// </summary>
        private static object GetMemberValue(object target, string name)
        {
            if (target == null || string.IsNullOrEmpty(name)) return null;

            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(target);

                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(target, null);
            }

            return null;
        }

        // ---------------- UI ----------------

        private void InitStyles()
        {
            // Large fonts so the buttons stay readable.
            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 28,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            // Only normal text colour is set; other states keep the skin's colours.
            _headerStyle.normal.textColor = Color.white;

            // One-pixel near-black texture stretched as the window background; ResetVisualUiState
            // destroys it when styles are rebuilt.
            Texture2D darkTexture = new Texture2D(1, 1);
            darkTexture.SetPixel(0, 0, new Color(0.10f, 0.10f, 0.10f, 0.98f));
            darkTexture.Apply();

            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = darkTexture;
            _windowStyle.focused.background = darkTexture;
            _windowStyle.onNormal.background = darkTexture;
            _windowStyle.padding = new RectOffset(15, 15, 35, 15);

            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 17,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(16, 12, 8, 8)
            };
            _buttonStyle.normal.textColor = Color.white;
            _buttonStyle.hover.textColor = Color.cyan;

            _tabStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                fixedHeight = 42
            };
            _tabStyle.normal.textColor = Color.white;

            _searchStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 22,
                padding = new RectOffset(10, 10, 10, 10)
            };

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true
            };
            _labelStyle.normal.textColor = Color.white;

            _smallLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true
            };
            _smallLabelStyle.normal.textColor = Color.white;
        }

        /// <summary>
        /// Lays out header, status, tabs, search row, stats, scrolling entry list and close button
        /// from top to bottom, then calls DragWindow so empty window space can be dragged.
        /// </summary>
        private void DrawWindow(int id)
        {
            string title = "SPAWN MENU by ralrera.com v2.0.1";
            Rect headerRect = GUILayoutUtility.GetRect(new GUIContent(title), _headerStyle, GUILayout.Height(64f));
            DrawTextWithOutline(headerRect, title, _headerStyle);
            DrawHostStatus();
            GUILayout.Space(8f);

            DrawTabs();
            GUILayout.Space(14f);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", _labelStyle, GUILayout.Width(70f));

            GUI.SetNextControlName("SearchField");
            _searchText = GUILayout.TextField(_searchText, _searchStyle, GUILayout.Height(42f));

            // While a build runs the button does nothing; when idle it forces a readiness refresh
            // and then starts a fresh build even if the list is not dirty.
            if (GUILayout.Button(_isBuildingEntries ? "Building..." : "Refresh", _tabStyle, GUILayout.Width(120f), GUILayout.Height(42f)))
            {
                if (!_isBuildingEntries)
                {
                    GUI.FocusControl(null);
                    // The forced refresh marks the list dirty, and the build that follows clears
                    // that flag again.
                    RefreshLevelReadyState(force: true);
                    StartBuildEntries();
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(8f);
            DrawEntryStats();

            _scrollPos = GUILayout.BeginScrollView(_scrollPos);
            DrawEntries();
            GUILayout.EndScrollView();

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("CLOSE (Insert / ESC)", _buttonStyle, GUILayout.Height(48f)))
            {
                GUI.FocusControl(null);
                CloseMenu(restoreCursor: true);
            }
            GUILayout.EndHorizontal();

            // Do not leave search focused after mouse interactions elsewhere in the menu.
            if (Event.current.type == EventType.MouseDown)
            {
                // The last layout rect is the close-button row, so a mouse-down anywhere else in
                // the window clears keyboard focus.
                Rect lastRect = GUILayoutUtility.GetLastRect();
                if (!lastRect.Contains(Event.current.mousePosition))
                {
                    GUI.FocusControl(null);
                }
            }

            GUI.DragWindow();
        }

        /// <summary>
        /// A missing manager, a state other than Play, or an exception reading it all count as
        /// lobby or transition.
        /// </summary>
        private bool IsLobbyOrTransitionState()
        {
            GameProgressionManager progression = FindProgressionManager();

            if (progression == null)
            {
                return true;
            }

            try
            {
                return progression.CurrentGameState != Bootstrap.GameState.Play;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Used once the server role is confirmed, so its wording assumes host or server mode.
        /// </summary>
        private string GetHostNotReadyStatusMessage()
        {
            if (_waitingForLevelReady)
            {
                return "Host/server mode: waiting for level systems to settle.";
            }

            if (IsLobbyOrTransitionState())
            {
                return _allowLobbySpawning.Value
                    ? "Host/server mode: lobby spawning is allowed by config. AiDirector enemies still require a loaded level."
                    : "Host/server mode: lobby/menu state. Spawn buttons are disabled until a level starts.";
            }

            return "Host/server mode: waiting for gameplay systems before enabling spawn buttons.";
        }

        /// <summary>
        /// Follows the order of the readiness checks so the message names the first failing
        /// condition; the last line covers readiness that failed for no listed reason.
        /// </summary>
        private string GetNotReadyStatusMessage()
        {
            if (!CanSpawnNetworkObject())
            {
                return "not host/server or NetworkManager is not ready";
            }

            if (_waitingForLevelReady)
            {
                return "waiting for level systems to settle";
            }

            if (IsLobbyOrTransitionState())
            {
                return _allowLobbySpawning.Value
                    ? "lobby/menu state; lobby spawning is allowed by config"
                    : "lobby/menu state; spawn is disabled until a level starts";
            }

            if (FindLocalPlayer() == null)
            {
                return "local player was not found";
            }

            if (!IsRoomManagerReady())
            {
                return "RoomManager/room triggers are not ready";
            }

            return "gameplay systems are not ready";
        }

        private void DrawHostStatus()
        {
            // Host/server-only status. Client/join sessions cannot spawn network objects.
            bool canSpawnNetworkObject = CanSpawnNetworkObject();
            // Three states: not a server, server but not ready, or ready; in lobby mode with
            // AllowLobbySpawning on and a local player present, isReady is already true.
            bool isReady = CanSpawnGameplayObject();
            string text;

            if (!canSpawnNetworkObject)
            {
                text = "Host-only: this client cannot spawn network objects.";
                GUI.color = Color.yellow;
            }
            else if (!isReady)
            {
                text = GetHostNotReadyStatusMessage();
                GUI.color = Color.yellow;
            }
            else
            {
                text = "Host/server mode: safe spawn buttons are active.";
                GUI.color = Color.green;
            }

            GUILayout.Label(text, _smallLabelStyle, GUILayout.Height(22f));
            // GUI.color applies to all following controls, so it is set back to white after the
            // label.
            GUI.color = Color.white;

            // Visible feedback directly under the status line. This confirms button clicks even when the spawned object
            // ends up somewhere above/below the player or the list is not updated yet.
            if (!string.IsNullOrEmpty(_statusMessage) && Time.unscaledTime < _statusMessageUntil)
            {
                GUILayout.Label(_statusMessage, _smallLabelStyle, GUILayout.Height(22f));
            }
        }

        private void DrawTabs()
        {
            GUILayout.BeginHorizontal();

            // The window width minus 40 px is shared among all tabs; at 980 px each of the 8 tabs
            // is 117.5 px wide.
            float width = (_windowRect.width - 40f) / _tabs.Length;
            for (int i = 0; i < _tabs.Length; i++)
            {
                string text = _tabs[i].ToUpperInvariant();
                if (_currentTab == i)
                {
                    GUI.color = Color.cyan;
                }

                // The button is drawn with empty text and the label is drawn over it with a black
                // outline; the selected tab is tinted through GUI.color.
                Rect buttonRect = GUILayoutUtility.GetRect(new GUIContent(text), _tabStyle, GUILayout.Width(width), GUILayout.Height(42f));
                if (GUI.Button(buttonRect, string.Empty, _tabStyle))
                {
                    _currentTab = i;
                    _scrollPos = Vector2.zero;
                    GUI.FocusControl(null);
                }

                DrawTextWithOutline(buttonRect, text, _tabStyle);
                GUI.color = Color.white;
            }

            GUILayout.EndHorizontal();
        }

        private void DrawEntryStats()
        {
            // Runs the same tab and search filter as DrawEntries, so each repaint filters the list
            // twice.
            int shown = GetVisibleEntries().Count();
            string building = _isBuildingEntries ? "  |  building list..." : string.Empty;

            // Index 7 is the Debug tab in _tabs.
            if (!_includeDebugPrefabs.Value && _currentTab == 7)
            {
                building += "  |  Debug prefabs are disabled in config";
            }

            GUILayout.Label("Showing " + shown + " / " + _entries.Count + " entries" + building, _smallLabelStyle, GUILayout.Height(20f));
        }

        private void DrawEntries()
        {
            List<SpawnEntry> entries = GetVisibleEntries().ToList();

            if (entries.Count == 0)
            {
                GUILayout.Space(20f);
                string message = _isBuildingEntries
                    ? "Building spawn list..."
                    : "No entries found. Try another tab, clear search, or press Refresh after the level has loaded.";
                GUILayout.Label(message, _labelStyle);
                return;
            }

            foreach (SpawnEntry entry in entries)
            {
                // Each button is disabled while its own entry cannot spawn, so in lobby mode enemy
                // rows stay disabled while item rows may be enabled.
                bool ready = CanSpawnEntry(entry);
                string label = entry.DisplayName + "    [" + GetSourceLabel(entry) + "]";

                GUI.enabled = ready;
                if (GUILayout.Button(label, _buttonStyle, GUILayout.Height(42f)))
                {
                    GUI.FocusControl(null);
                    Spawn(entry);
                }
                // GUI.enabled is global, so it is restored after every button.
                GUI.enabled = true;
            }
        }

        /// <summary>
        /// Lazy filter over the current list: tab first, then search.
        /// </summary>
        private IEnumerable<SpawnEntry> GetVisibleEntries()
        {
            foreach (SpawnEntry entry in _entries)
            {
                if (!IsCurrentTabEntry(entry)) continue;
                if (!MatchesSearch(entry)) continue;
                yield return entry;
            }
        }

        /// <summary>
        /// Tab 0 shows every category; tab i shows category i - 1, so tab 3 "Weapons" maps to
        /// SpawnCategory value 2, Weapons.
        /// </summary>
        private bool IsCurrentTabEntry(SpawnEntry entry)
        {
            if (_currentTab == 0)
            {
                return true;
            }

            SpawnCategory selected = (SpawnCategory)(_currentTab - 1);
            return entry.Category == selected;
        }

        /// <summary>
        /// Trimmed, case-insensitive substring match against display name, internal name and the
        /// names of category, source and profile, so "hazard" or "enemy" also filters by
        /// classification.
        /// </summary>
        private bool MatchesSearch(SpawnEntry entry)
        {
            if (entry == null) return false;
            if (string.IsNullOrEmpty(_searchText)) return true;

            string search = _searchText.Trim();
            if (search.Length == 0) return true;

            return (entry.DisplayName != null && entry.DisplayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                || (entry.InternalName != null && entry.InternalName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                || entry.Category.ToString().IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || entry.Source.ToString().IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || entry.Profile.ToString().IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds the bracketed tag after each name: ordinary item rows show their category, item
        /// hazards and debug items show the profile label, and other sources show their profile,
        /// with Bee shown as Enemy.
        /// </summary>
        private static string GetSourceLabel(SpawnEntry entry)
        {
            if (entry != null && entry.Source == SpawnSource.ItemData && entry.Profile != SpawnProfile.Hazard && entry.Profile != SpawnProfile.DebugPrefab)
            {
                return entry.Category.ToString();
            }

            switch (entry.Profile)
            {
                case SpawnProfile.Hazard: return "Hazard";
                case SpawnProfile.Stealable: return "Stealable";
                case SpawnProfile.SafeItem: return entry.Category.ToString();
                case SpawnProfile.Enemy: return "Enemy";
                case SpawnProfile.Bee: return "Enemy";
                case SpawnProfile.Transport: return "Transport";
                case SpawnProfile.DebugPrefab: return IsVariantName(entry == null ? null : entry.InternalName) ? "Debug Variant" : "Debug Prefab";
                default: return entry.Category.ToString();
            }
        }

        // ---------------- Spawning ----------------

        private void Spawn(SpawnEntry entry)
        {
            // Rechecks permission at click time because state can change after the button was
            // drawn, then resolves the player and placement cache before dispatching by source.
            // Any exception from a spawn method is caught, shown in the status line and logged,
            // and the menu stays open.
            if (entry == null) return;

            if (!CanSpawnEntry(entry))
            {
                SetStatus("Spawn blocked: " + GetNotReadyStatusMessage());
                Logger.LogWarning("Spawn blocked for " + entry.InternalName + ": " + GetNotReadyStatusMessage());
                return;
            }

            PlayerNetworking player = FindLocalPlayer();
            if (player == null)
            {
                SetStatus("Local player was not found.");
                Logger.LogWarning("Spawn failed: local player was not found.");
                return;
            }

            // Fills the placement cache if the menu opened before a player existed; with
            // SpawnAtCurrentPlayerPosition on it does nothing.
            CachePlacementTransformIfNeeded(player);

            try
            {
                switch (entry.Source)
                {
                    case SpawnSource.ItemData:
                        SpawnItem(entry, player);
                        break;

                    case SpawnSource.BeeSpecial:
                        SpawnBee(entry, player);
                        break;

                    case SpawnSource.EnemyDirector:
                        SpawnEnemy(entry, player);
                        break;

                    case SpawnSource.NetworkPrefab:
                        SpawnNetworkPrefab(entry, player);
                        break;
                }

                // Reached only when the chosen spawn method did not throw.
                SetStatus("Spawned: " + entry.DisplayName);

                if (_closeOnSpawn.Value)
                {
                    CloseMenu(restoreCursor: true);
                }
            }
            catch (Exception ex)
            {
                SetStatus("Spawn failed: " + entry.DisplayName + " | " + ex.Message);
                Logger.LogError("Spawn failed for " + entry.InternalName + ": " + ex);
            }
        }

        /// <summary>
        /// Computes a ground placement, has AllItems spawn the item by internal name at that
        /// position, applies the yaw afterwards, then holds the body in place when the profile
        /// calls for it.
        /// </summary>
        private void SpawnItem(SpawnEntry entry, PlayerNetworking player)
        {
            AllItems allItems = GetAllItems();
            if (allItems == null) throw new Exception("AllItems was not found.");

            PlacementData placement = GetGroundPlacement(player, entry);

            ItemInstance instance = allItems.SpawnItemInstance(entry.InternalName, placement.Position);

            if (instance == null) throw new Exception("AllItems returned null ItemInstance.");

            instance.transform.rotation = placement.Rotation;
            StartStabilizeIfNeeded(instance.gameObject, placement.Position, placement.Rotation, entry.Profile);
        }

        /// <summary>
        /// No ground search: the bee appears BeeSpawnDistance ahead of and BeeSpawnHeight above the
        /// origin, so origin (0, 0, 0) facing +Z gives (0, 1.05, 0.85). Its rigidbody is zeroed, a
        /// target is picked ahead, and Bee.Init receives the forward direction and that target,
        /// which may be null.
        /// </summary>
        private void SpawnBee(SpawnEntry entry, PlayerNetworking player)
        {
            AllItems allItems = GetAllItems();

            if (allItems == null)
            {
                throw new Exception("AllItems was not found.");
            }

            Vector3 forward = GetPlacementForward(player);

            // Bees spawn as items in front of the player, then get a direction and target through Bee.Init.
            Vector3 spawnPosition =
                GetPlacementOrigin(player) +
                forward * BeeSpawnDistance +
                Vector3.up * BeeSpawnHeight;

            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);

            ItemInstance instance = allItems.SpawnItemInstance(entry.InternalName, spawnPosition);

            if (instance == null)
            {
                throw new Exception("AllItems returned null bee ItemInstance.");
            }

            Bee bee = instance.GetComponent<Bee>();

            // Without a Bee component the spawned item is kept and held as a plain item, and the
            // exception reports the mismatch.
            if (bee == null)
            {
                StartStabilizeIfNeeded(instance.gameObject, spawnPosition, rotation, SpawnProfile.SafeItem);
                throw new Exception("Spawned item has no Bee component.");
            }

            // Rigidbody pose and transform are both set, so physics and transform agree before
            // Init runs.
            Rigidbody rb = bee.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = spawnPosition;
                rb.rotation = rotation;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            GameEntityBase target = FindBeeTarget(spawnPosition, forward, player);

            bee.transform.position = spawnPosition;
            bee.transform.rotation = rotation;
            bee.Init(forward, target, null);
        }

        /// <summary>
        /// Needs A* on top of normal readiness. The placement goes to AiDirector.SpawnEnemy, the
        /// new instance is found by comparing the collection's count before and after, and that
        /// entity is then teleported to the placement.
        /// </summary>
        private void SpawnEnemy(SpawnEntry entry, PlayerNetworking player)
        {
            if (!IsGameplayWorldReady(requireAstar: true))
            {
                throw new Exception("Enemy spawn requires a fully loaded level and active AstarPath.");
            }

            AiDirector director = FindObjectOfType<AiDirector>();
            if (director == null) throw new Exception("AiDirector was not found.");

            PlacementData placement = GetGroundPlacement(player, entry);
            AiDirector.RuntimeEntityCollection collection = director.FindByName(entry.InternalName);
            if (collection == null) throw new Exception("Couldn't find AiDirector entry for " + entry.InternalName + ".");

            // Count taken before spawning so a newly appended instance can be told apart.
            int before = collection.instances != null ? collection.instances.Count : 0;

            // The game's API expects a world position.
            director.SpawnEnemy(entry.InternalName, placement.Position);

            GameEntityBase spawned = null;
            if (collection.instances != null && collection.instances.Count > 0)
            {
                // A larger count means this call appended the newest element; otherwise the last
                // live instance is used.
                if (collection.instances.Count > before)
                {
                    spawned = collection.instances[collection.instances.Count - 1];
                }
                else
                {
                    spawned = collection.instances.LastOrDefault(entity => entity != null);
                }
            }

            if (spawned != null)
            {
                TryTeleportEntity(spawned, placement.Position);
            }
        }


        /// <summary>
        /// A root NetworkObject is instantiated and spawned in one step with owner client ID 0 and
        /// destroy-with-scene set; otherwise the prefab is instantiated, the first NetworkObject
        /// found in it, inactive children included, is spawned, and the instance is destroyed if
        /// none exists.
        /// </summary>
        private void SpawnNetworkPrefab(SpawnEntry entry, PlayerNetworking player)
        {
            if (entry.Prefab == null) throw new Exception("Prefab reference is null.");

            PlacementData placement = GetGroundPlacement(player, entry);
            GameObject instance = null;

            NetworkObject networkObject = entry.Prefab.GetComponent<NetworkObject>();
            if (networkObject != null)
            {
                NetworkObject spawnedNetworkObject = NetworkObject.InstantiateAndSpawn(entry.Prefab, NetworkManager.Singleton, 0UL, true, false, false, placement.Position, placement.Rotation);
                if (spawnedNetworkObject != null) instance = spawnedNetworkObject.gameObject;
            }
            else
            {
                instance = UnityEngine.Object.Instantiate(entry.Prefab, placement.Position, placement.Rotation);
                NetworkObject spawnedNetworkObject = instance.GetComponentInChildren<NetworkObject>(true);

                if (spawnedNetworkObject == null)
                {
                    UnityEngine.Object.Destroy(instance);
                    throw new Exception("Prefab has no NetworkObject: " + entry.Prefab.name);
                }

                // true marks the object to be destroyed with the scene.
                spawnedNetworkObject.Spawn(true);
            }

            if (instance != null) StartStabilizeIfNeeded(instance, placement.Position, placement.Rotation, entry.Profile);
        }

        // ---------------- Movement / spawn position ----------------

        private void CachePlacementTransform()
        {
            // Does nothing when no local player is found, so Spawn fills the cache later.
            PlayerNetworking player = FindLocalPlayer();
            if (player != null) CachePlacementTransformIfNeeded(player);
        }

        private void CachePlacementTransformIfNeeded(PlayerNetworking player)
        {
            // Captures once per opening and only in menu-opening mode; later calls keep the first
            // capture.
            if (_spawnAtCurrentPlayerPosition.Value || _hasCachedPlacementTransform) return;
            if (player == null) return;

            _cachedPlacementOrigin = GetPlayerBodyPosition(player);
            _cachedPlacementForward = GetPlayerBodyForward(player);
            _hasCachedPlacementTransform = true;
        }

        /// <summary>
        /// Cached origin in menu-opening mode, otherwise the live body position.
        /// </summary>
        private Vector3 GetPlacementOrigin(PlayerNetworking player)
        {
            if (!_spawnAtCurrentPlayerPosition.Value && _hasCachedPlacementTransform)
            {
                return _cachedPlacementOrigin;
            }

            return GetPlayerBodyPosition(player);
        }

        private Vector3 GetPlacementForward(PlayerNetworking player)
        {
            // The cached forward is used only when long enough to normalize; otherwise the live
            // body forward is read.
            if (!_spawnAtCurrentPlayerPosition.Value && _hasCachedPlacementTransform && _cachedPlacementForward.sqrMagnitude > 0.001f)
            {
                return _cachedPlacementForward.normalized;
            }

            return GetPlayerBodyForward(player);
        }

        private Vector3 GetPlayerBodyPosition(PlayerNetworking player)
        {
            // Reads the player's Position property and falls back to the transform if that throws.
            try
            {
                return player.Position;
            }
            catch
            {
                return player.transform.position;
            }
        }

        private Vector3 GetPlayerBodyForward(PlayerNetworking player)
        {
            // Body rotation only. Do not use Camera.main/head/camera holder forward for placement.
            Vector3 forward;

            try
            {
                forward = player.Rotation * Vector3.forward;
            }
            catch
            {
                forward = player.transform.forward;
            }

            // Flattens the forward onto the horizontal plane, so (0.6, 0.8, 0) becomes (1, 0, 0)
            // after normalizing; a near-vertical forward collapses and is replaced by world +Z.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;

            return forward.normalized;
        }

        /// <summary>
        /// Tries the point SpawnDistance ahead of the origin, then 12 points 30 degrees apart on a
        /// 1 m ring around it, starting on the +X side. With origin (0, 0, 0) facing +Z and the
        /// default 1.35, the first candidate is (0, 0, 1.35) and ring points include (1, 0, 1.35)
        /// and (0, 0, 2.35).
        /// </summary>
        private PlacementData GetGroundPlacement(PlayerNetworking player, SpawnEntry entry)
        {
            Vector3 origin = GetPlacementOrigin(player);
            Vector3 forward = GetPlacementForward(player);
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);

            Vector3 baseCandidate = origin + forward * _nearPlayerDistance.Value;

            Vector3 point;
            if (TryFindValidGroundPoint(baseCandidate, player, out point))
            {
                return new PlacementData { Position = point, Rotation = rotation };
            }

            // Fallback ring of evenly spaced points around the first candidate.
            int attempts = Mathf.Max(1, PlacementSearchAttempts);
            float radius = Mathf.Max(0.10f, PlacementSearchRadius);

            for (int i = 0; i < attempts; i++)
            {
                float angle = (Mathf.PI * 2f) * i / attempts;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                Vector3 candidate = baseCandidate + offset;

                if (TryFindValidGroundPoint(candidate, player, out point))
                {
                    return new PlacementData { Position = point, Rotation = rotation };
                }
            }

            // Last-resort fallback. Do not spawn inside the player capsule.
            Vector3 close = origin + forward * Mathf.Max(0.5f, _nearPlayerDistance.Value * 0.5f) + Vector3.up * GroundOffset;
            return new PlacementData { Position = close, Rotation = rotation };
        }

        /// <summary>
        /// Casts down from 2 m above the candidate for 8 m against all layers, ignoring triggers,
        /// so ground from 2 m above to 6 m below the candidate is found. The hit is lifted by
        /// GroundOffset and must pass the clearance test; point stays the candidate when nothing is
        /// hit.
        /// </summary>
        private bool TryFindValidGroundPoint(Vector3 candidate, PlayerNetworking player, out Vector3 point)
        {
            point = candidate;

            Vector3 rayStart = candidate + Vector3.up * Mathf.Max(0.10f, GroundRaycastUpDistance);
            float rayDistance = Mathf.Max(0.50f, 8f);

            RaycastHit hit;

            if (!Physics.Raycast(rayStart, Vector3.down, out hit, rayDistance, -1, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            point = hit.point + Vector3.up * Mathf.Max(0f, GroundOffset);
            return IsClearEnoughForSpawn(point, player);
        }

        /// <summary>
        /// Tests a 0.25 m sphere centred 0.4 m above the point; any non-trigger collider not
        /// belonging to the player fails it. A point 0.06 m above the floor puts the sphere's
        /// bottom 0.21 m above the surface, so the floor itself does not count.
        /// </summary>
        private bool IsClearEnoughForSpawn(Vector3 point, PlayerNetworking player)
        {
            float radius = Mathf.Max(0.05f, ClearanceCheckRadius);
            Vector3 checkCenter = point + Vector3.up * (radius + 0.15f);

            // Simple small overlap check. This is intentionally conservative so new spawns do not embed into walls/floors.
            Collider[] colliders = Physics.OverlapSphere(checkCenter, radius, -1, QueryTriggerInteraction.Ignore);

            foreach (Collider collider in colliders)
            {
                if (collider == null) continue;
                if (collider.isTrigger) continue;

                // Ignore the player capsule and all child colliders.
                if (player != null && collider.transform.IsChildOf(player.transform)) continue;
                if (collider.attachedRigidbody != null && player != null && collider.attachedRigidbody.transform.IsChildOf(player.transform)) continue;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the root rigidbody, or else the first found among children including inactive ones;
        /// objects without one are left alone.
        /// </summary>
        private void StartStabilizeIfNeeded(GameObject instance, Vector3 position, Quaternion rotation, SpawnProfile profile)
        {
            if (instance == null) return;

            // Items, stealables, hazards and transport are held at the placement point for a moment.
            // Enemies, bees and debug prefabs are left alone.
            if (profile != SpawnProfile.SafeItem &&
                profile != SpawnProfile.Stealable &&
                profile != SpawnProfile.Hazard &&
                profile != SpawnProfile.Transport)
            {
                return;
            }

            Rigidbody rb = instance.GetComponent<Rigidbody>() ?? instance.GetComponentInChildren<Rigidbody>(true);
            if (rb == null) return;

            StartCoroutine(StabilizeRigidbodyCoroutine(rb, position, rotation));
        }

        /// <summary>
        /// Saves the body's settings, holds it kinematic with zero velocity at the placement for
        /// 0.3 s, then puts it back at the same pose with zero velocity and restores the saved
        /// settings. SyncTransforms pushes each pose into the physics scene at once.
        /// </summary>
        private IEnumerator StabilizeRigidbodyCoroutine(Rigidbody rb, Vector3 position, Quaternion rotation)
        {
            if (rb == null) yield break;

            RigidbodyState oldState = new RigidbodyState
            {
                IsKinematic = rb.isKinematic,
                Interpolation = rb.interpolation,
                DetectCollisions = rb.detectCollisions
            };

            // Hold the body kinematic at the placement point without putting it to sleep.
            rb.isKinematic = true;
            rb.interpolation = RigidbodyInterpolation.None;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.position = position;
            rb.rotation = rotation;
            Physics.SyncTransforms();

            yield return new WaitForSeconds(Mathf.Max(0.05f, PhysicsStabilizeSeconds));
            // The object may have been destroyed during the wait, in which case nothing is
            // restored.
            if (rb == null) yield break;

            // Final settle. Restore the original state and stop velocity; no sleep().
            rb.position = position;
            rb.rotation = rotation;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.isKinematic = oldState.IsKinematic;
            rb.interpolation = oldState.Interpolation;
            rb.detectCollisions = oldState.DetectCollisions;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Scores each live non-player entity within 12 m and roughly ahead as distance minus three
        /// times alignment; lowest wins. An entity 5 m away straight ahead scores 5 - 3 = 2, one 4
        /// m away at alignment 0.2 scores 4 - 0.6 = 3.4, so the farther but better aligned one is
        /// chosen.
        /// </summary>
        private GameEntityBase FindBeeTarget(Vector3 position, Vector3 direction, PlayerNetworking player)
        {
            GameEntityBase[] entities = FindObjectsOfType<GameEntityBase>();
            GameEntityBase best = null;
            float bestScore = float.MaxValue;
            float maxDistance = Mathf.Max(1f, BeeTargetSearchDistance);

            foreach (GameEntityBase entity in entities)
            {
                if (entity == null || entity.IsDead) continue;
                if (entity.GetComponent<PlayerNetworking>() != null) continue;

                Vector3 toEntity = entity.Center - position;
                float distance = toEntity.magnitude;

                // Entities at the spawn point itself are skipped, which also avoids normalizing a
                // near-zero vector.
                if (distance > maxDistance || distance <= 0.01f) continue;

                float alignment = Vector3.Dot(direction.normalized, toEntity.normalized);

                // Only consider targets roughly in front of the spawn direction.
                if (alignment < 0.15f) continue;

                float score = distance - alignment * 3f;

                if (score < bestScore)
                {
                    bestScore = score;
                    best = entity;
                }
            }

            return best;
        }

        /// <summary>
        /// Uses the entity's own Teleport and sets the transform directly only if that throws.
        /// </summary>
        private void TryTeleportEntity(GameEntityBase entity, Vector3 position)
        {
            if (entity == null) return;

            try
            {
                entity.Teleport(position);
            }
            catch
            {
                entity.transform.position = position;
            }
        }

        // ---------------- Status helpers ----------------

        private bool IsNetworkShuttingDown()
        {
            // Reads ShutdownInProgress, then a private m_ShuttingDown member if the first is
            // missing or null; anything but a boolean true counts as not shutting down.
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null) return false;

            object shutdownInProgress = GetMemberValue(manager, "ShutdownInProgress")
                                        ?? GetMemberValue(manager, "m_ShuttingDown");

            return shutdownInProgress is bool && (bool)shutdownInProgress;
        }

        /// <summary>
        /// Finds the AstarPath type by name, reads its static active field or property, and
        /// requires the active instance to have a non-null data member; any missing piece returns
        /// false.
        /// </summary>
        private bool IsAstarReady()
        {
            // Enemy spawning depends on A* navmesh scans. Item spawning does not require A*.
            Type astar = FindTypeByName("AstarPath");
            if (astar == null) return false;

            object active = null;

            FieldInfo activeField = astar.GetField("active", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            if (activeField != null)
            {
                active = activeField.GetValue(null);
            }

            if (active == null)
            {
                PropertyInfo activeProperty = astar.GetProperty("active", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                                              ?? astar.GetProperty("Active", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

                if (activeProperty != null && activeProperty.GetIndexParameters().Length == 0)
                {
                    active = activeProperty.GetValue(null, null);
                }
            }

            if (active == null) return false;

            object data = GetMemberValue(active, "data");
            return data != null;
        }

        /// <summary>
        /// Searches loaded assemblies in order for the plain name, then the same name in the
        /// Pathfinding namespace; the first hit wins.
        /// </summary>
        private static Type FindTypeByName(string typeName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (Assembly assembly in assemblies)
            {
                Type type = assembly.GetType(typeName) ?? assembly.GetType("Pathfinding." + typeName);
                if (type != null) return type;
            }

            return null;
        }

        /// <summary>
        /// Each message stays visible for 4 s of unscaled time and is replaced by the next call.
        /// </summary>
        private void SetStatus(string message)
        {
            _statusMessage = message;
            _statusMessageUntil = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// Draws the text eight times in black at one-pixel offsets, then once in the style's own
        /// colour on top, giving an outline; a new GUIStyle is created on every call.
        /// </summary>
        private void DrawTextWithOutline(Rect rect, string text, GUIStyle style)
        {
            GUIStyle outline = new GUIStyle(style);
            outline.normal.background = null;
            outline.hover.background = null;
            outline.normal.textColor = Color.black;

            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    if (x == 0 && y == 0) continue;
                    GUI.Label(new Rect(rect.x + x, rect.y + y, rect.width, rect.height), text, outline);
                }
            }

            GUI.Label(rect, text, style);
        }
    }
}
