// Drives the plugin as the host does: the host's own set-up (Host.Game), frames, keys and clicks
// through Simulation, with the log captured from the console and the config in a fresh folder.
using System;
using System.IO;
using System.Linq;
using Host;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpawnMenu.Tests
{
    /// <summary>
    /// Simulation, the console and the current directory are process-wide, which is why the
    /// assembly turns off parallel tests.
    /// </summary>
    public abstract class HostFixture : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "spawnmenu-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        protected readonly StringWriter Log = new StringWriter();

        protected HostFixture()
        {
            Directory.CreateDirectory(_folder);
            // ConfigPath is relative, so each test's config is written to and read from its own
            // fresh folder.
            Directory.SetCurrentDirectory(_folder);
            Console.SetOut(Log);
        }

        public void Dispose()
        {
            // Unload first, while the console and folder still belong to this test, so output from
            // unloading lands in Log.
            Game.UnloadPlugin();
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
        }

        protected static string ConfigPath => Path.Combine("BepInEx", "config", "RalreRa.com.SpawnMenu.cfg");

        /// <summary>Boots, hosts, starts the level, lets it settle and opens the window on its list.</summary>
        protected static void OpenInLevel(Action beforeStart = null)
        {
            Game.Boot();
            Game.HostLobby();
            beforeStart?.Invoke();
            Game.StartLevel();
            // One second is 60 frames, time for the level's Start and first coroutines to run.
            Simulation.Run(1f);
            Open();
        }

        protected static void Open()
        {
            Simulation.PressKey(KeyCode.Insert);
            // The key is down only in the first of these 30 frames.
            Simulation.Run(0.5f);
        }

        protected static void Set(string section, string key, string value)
        {
            Game.Plugin.Config[section, key].SetSerializedValue(value);
            Simulation.Run(0.2f);
        }

        /// <summary>
        /// An entry's text is its name, four spaces and its category in brackets, as in "Carrot
        /// [Objects]".
        /// </summary>
        protected static string[] Entries => Simulation.Controls
            .Where(c => c.Kind == GuiControlKind.Button && c.Text.Contains("    ["))
            .Select(c => c.Text).ToArray();

        /// <summary>
        /// Matches on the start, so "Metal Bat" finds "Metal Bat    [Weapons]"; throws if no such
        /// button was drawn.
        /// </summary>
        protected static GuiControl Button(string text) => Simulation.Controls.First(c => c.Kind == GuiControlKind.Button && c.Text.StartsWith(text));

        protected static bool HasLabel(string text) => Simulation.Controls.Any(c => c.Kind == GuiControlKind.Label && c.Text.StartsWith(text));

        protected static void Click(string text)
        {
            Simulation.Click(Button(text).Number);
            // The click is taken during this frame's OnGUI, and Controls then holds what that
            // frame drew.
            Simulation.RunFrame();
        }

        /// <summary>Tab buttons come first: tab i is control i + 1.</summary>
        protected static void Tab(int index)
        {
            Simulation.Click(index + 1);
            Simulation.RunFrame();
        }

        protected static void Search(string text)
        {
            Simulation.TypeText(text);
            Simulation.RunFrame();
        }

        protected static GameObject Spawned(string prefabName)
        {
            // The prefab itself has no valid scene, so only the clone counts; Single throws if
            // spawned twice or never.
            return Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.scene.IsValid() && g.name == prefabName + "(Clone)");
        }

        protected static void AddItem(string name, EquipmentType equipment = EquipmentType.None, int stack = 1)
        {
            GameObject prefab = Simulation.CreatePrefab(name);
            prefab.AddComponent<NetworkObject>();
            Resources.FindObjectsOfTypeAll<AllItems>().Single().items.Add(new ItemData { Name = name, prefab = prefab, equipmentType = equipment, maxStackSize = stack });
        }

        protected static void AssertNear(Vector3 expected, Vector3 actual)
        {
            // Positions are compared to within 0.01 units.
            Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + " but was " + actual);
        }
    }
}
