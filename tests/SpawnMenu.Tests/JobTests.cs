// One test a job of the plugin, run through the host's own set-up.
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SpawnMenu.Tests
{
    public class JobTests : HostFixture
    {
        /// <summary>
        /// Checks the defaults written on boot, that an edited key is read on the next boot, and
        /// that unloading removes the Seagull patch.
        /// </summary>
        [Fact]
        public void Load_WritesTheSettingsReadsEditsAndUnpatchesOnUnload()
        {
            Game.Boot();
            string config = File.ReadAllText(ConfigPath);
            foreach (string setting in new[] { "OpenMenuKey = Insert", "CloseMenuAfterSpawn = false", "ShowDebugTab = false", "AllowLobbySpawning = false", "SpawnDistance = 1.35", "SpawnAtCurrentPlayerPosition = false" })
            {
                Assert.Contains(setting, config);
            }

            Assert.Contains("## Key to open/close the spawn menu.", config);
            Assert.Contains("[Info   :Spawn Menu] Harmony patches applied.", Log.ToString());
            Assert.Contains("[Info   :Spawn Menu] Spawn Menu 2.0.1 loaded successfully.", Log.ToString());

            Game.UnloadPlugin();
            // Edited while the plugin is unloaded, so the next Boot reads F2 in place of Insert.
            File.WriteAllText(ConfigPath, config.Replace("OpenMenuKey = Insert", "OpenMenuKey = F2"));
            Game.Boot();
            Game.HostLobby();
            Simulation.PressKey(KeyCode.F2);
            // One frame is enough: a key pressed before a frame is down during it.
            Simulation.RunFrame();
            Assert.NotEmpty(Simulation.Controls);

            Game.StartLevel();
            Simulation.Run(1f);
            // With the patch, Seagull.Update logs no error in the level's first second.
            Assert.DoesNotContain("Seagull.Update", Log.ToString());
            Game.UnloadPlugin();
            // Without the patch, 6 seconds (360 frames) are enough for Seagull.Update to throw and
            // be logged.
            Simulation.Run(6f);
            Assert.Contains("[Error  :  Unity] Seagull.Update: ArgumentOutOfRangeException", Log.ToString());
        }

        [Fact]
        public void Window_OpensOnlyOutsideTheMainMenuAndClosesOnEscape()
        {
            Game.Boot();
            // In the main menu the key opens nothing.
            Open();
            Assert.Empty(Simulation.Controls);

            Game.HostLobby();
            Open();
            Assert.Contains(Simulation.Controls, c => c.Text == "SPAWN MENU by ralrera.com v2.0.1");
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            Simulation.PressKey(KeyCode.Escape);
            Simulation.RunFrame();
            Assert.Empty(Simulation.Controls);
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void List_SortsEntriesIntoTabsAndHidesDebugUntilEnabled()
        {
            OpenInLevel();
            (int tab, string entry)[] expected =
            {
                (3, "Metal Bat    [Weapons]"), (1, "Health Potion    [Equipment]"), (2, "Marble    [Resources]"),
                (4, "Carrot    [Objects]"), (5, "RC Car    [Transport]"), (6, "Cat    [Enemy]")
            };
            // Tab numbers: 1 Equipment, 2 Resources, 3 Weapons, 4 Objects, 5 Transport, 6 Enemy;
            // tab 0 lists all.
            foreach ((int tab, string entry) in expected)
            {
                Tab(tab);
                Assert.Contains(entry, Entries);
            }

            // Debug Cube shows only once ShowDebugTab is on; Papyrus stays hidden even then.
            Tab(0);
            Assert.DoesNotContain(Entries, e => e.StartsWith("Papyrus") || e.StartsWith("Debug Cube"));
            Set("Display", "ShowDebugTab", "true");
            Assert.Contains(Entries, e => e.StartsWith("Debug Cube"));
            Assert.DoesNotContain(Entries, e => e.StartsWith("Papyrus"));
        }

        [Fact]
        public void Browse_FiltersByTabAndSearchAndCountsWhatIsShown()
        {
            OpenInLevel();
            Tab(3);
            // The Weapons tab also holds Hazard and Stealable entries, listed in name order.
            Assert.Equal(new[] { "Knife    [Hazard]", "Metal Bat    [Weapons]", "Shotgun    [Stealable]" }, Entries);

            Tab(0);
            Search("Hazard");
            Assert.Equal(new[] { "Knife    [Hazard]" }, Entries);
            // The search matches the category too; 11 is the count of all entries on tab 0.
            Assert.True(HasLabel("Showing 1 / 11 entries"));

            Search("no such thing");
            Assert.Empty(Entries);
            Assert.True(HasLabel("No entries found."));
        }

        [Fact]
        public void Readiness_EnablesButtonsOnlyWhenSpawningIsSafe()
        {
            Game.Boot();
            Game.HostLobby();
            // Without a running NetworkManager this instance is not host, so every spawn button is
            // disabled.
            NetworkManager.Singleton.Shutdown();
            Open();
            Assert.True(HasLabel("Host-only: this client cannot spawn network objects."));
            Assert.False(Button("Carrot").Enabled);

            // A fresh boot brings back a hosting NetworkManager for the lobby checks.
            Game.UnloadPlugin();
            Game.Boot();
            Game.HostLobby();
            Open();
            Assert.True(HasLabel("Host/server mode: lobby/menu state. Spawn buttons are disabled until a level starts."));
            Assert.False(Button("Carrot").Enabled);

            Set("Safety", "AllowLobbySpawning", "true");
            Assert.True(Button("Carrot").Enabled);
            // Lobby spawning enables items such as Carrot, but Bee stays disabled until a level
            // has started.
            Assert.False(Button("Bee").Enabled);

            Game.StartLevel();
            Simulation.Run(0.5f);
            Open();
            Assert.True(HasLabel("Host/server mode: safe spawn buttons are active."));
            Assert.True(Button("Bee").Enabled);
            Assert.True(Button("Cat").Enabled);
        }

        [Fact]
        public void ItemSpawn_LandsAheadOnTheFloorAndIsHeldBriefly()
        {
            // Turned 90 degrees to face +x, so the bat lands 1.35 ahead at (1.35, 0.06, 0) and
            // faces the same way.
            OpenInLevel(() => Game.Move(0f, 0f, 90f));
            Click("Metal Bat");
            GameObject bat = Spawned("Metal Bat");
            AssertNear(new Vector3(1.35f, 0.06f, 0f), bat.transform.position);
            AssertNear(new Vector3(1f, 0f, 0f), bat.transform.forward);
            Assert.True(bat.GetComponent<NetworkObject>().IsSpawned);
            // Held kinematic right after spawning and released within 0.4 seconds.
            Assert.True(bat.GetComponent<Rigidbody>().isKinematic);

            Simulation.Run(0.4f);
            Assert.False(bat.GetComponent<Rigidbody>().isKinematic);

            Set("General", "CloseMenuAfterSpawn", "true");
            Click("Carrot");
            // Click's own frame still draws the window, so the closed state shows only in the next
            // frame.
            Simulation.RunFrame();
            Assert.Empty(Simulation.Controls);
        }

        [Fact]
        public void BeeSpawn_TargetsTheEntityAhead()
        {
            OpenInLevel();
            Click("Bee");
            GameObject bee = Spawned("Bee");
            // A Bee goes 0.85 ahead and 1.05 up, not at the item distance of 1.35.
            AssertNear(new Vector3(0f, 1.05f, 0.85f), bee.transform.position);
            Assert.Equal("Dummy", bee.GetComponent<Bee>().Target.gameObject.name);
        }

        [Fact]
        public void EnemySpawn_GoesThroughTheDirectorAndNeedsPathfinding()
        {
            OpenInLevel();
            Click("Cat");
            GameEntityBase cat = Object.FindObjectOfType<AiDirector>().FindByName("Cat").instances.Single();
            AssertNear(new Vector3(0f, 0.06f, 1.35f), cat.transform.position);

            // With no pathfinding data an enemy spawn fails: a label says why and no Rat instance
            // is made.
            AstarPath.active.data = null;
            Click("Rat");
            Simulation.RunFrame();
            Assert.True(HasLabel("Spawn failed: Rat | Enemy spawn requires a fully loaded level and active AstarPath."));
            Assert.Empty(Object.FindObjectOfType<AiDirector>().FindByName("Rat").instances);
        }

        [Fact]
        public void NetworkPrefabSpawn_SpawnsWithTheNetworkObjectOnRootOrChild()
        {
            OpenInLevel();
            Click("RC Car");
            Click("Toy Airplane");
            Assert.True(Spawned("RC Car").GetComponent<NetworkObject>().IsSpawned);
            // The Toy Airplane's NetworkObject sits on a child, looked up with inactive children
            // included.
            Assert.True(Spawned("Toy Airplane").GetComponentInChildren<NetworkObject>(true).IsSpawned);
        }

        /// <summary>
        /// The intervals are given in both orders, so the check uses their min and max.
        /// </summary>
        [Theory]
        [InlineData(8f, 3f)]
        [InlineData(2f, 4f)]
        public void SeagullPatch_WaitsWithoutNestAndTakesOneAddedLater(float first, float second)
        {
            OpenInLevel();
            Seagull seagull = Object.FindObjectOfType<Seagull>();
            typeof(Seagull).GetField("changeNestInterval", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(seagull, new Vector2(first, second));
            Assert.DoesNotContain("Seagull.Update", Log.ToString());
            Assert.Null(seagull.CurrentNest);
            double retry = seagull.NextTimeChangeNest;
            // Without a nest the seagull retries after 3.4 to 5 seconds instead of throwing.
            Assert.InRange(retry - Time.timeAsDouble, 3.4, 5.0);

            Game.AddNest(5f, 5f);
            // Runs 0.05 seconds (3 frames) past the retry time, so the added nest is taken on that
            // check.
            Simulation.Run((float)(retry - Time.timeAsDouble) + 0.05f);
            Assert.Equal("Seagull Nest", seagull.CurrentNest.name);
            Assert.InRange(seagull.NextTimeChangeNest - Time.timeAsDouble, Mathf.Min(first, second) - 0.1, Mathf.Max(first, second));
        }
    }
}
