// The rules the jobs rest on: classification, placement and display names, each group one theory or test.
using Host;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SpawnMenu.Tests
{
    public class RuleTests : HostFixture
    {
        /// <summary>
        /// Category order: a name override first, then equipment type, then a stack above 1 for
        /// Resources, else Objects.
        /// </summary>
        [Theory]
        [InlineData("KnifeBlock", EquipmentType.None, 1, 4, "KnifeBlock    [Hazard]")]
        [InlineData("Lamp", EquipmentType.Head, 1, 1, "Lamp    [Equipment]")]
        [InlineData("Pebble", EquipmentType.None, 5, 2, "Pebble    [Resources]")]
        [InlineData("Vase", EquipmentType.None, 1, 4, "Vase    [Objects]")]
        public void ItemCategory_OverrideThenEquipmentThenStackThenObjects(string name, EquipmentType equipment, int stack, int tab, string expected)
        {
            OpenInLevel(() => AddItem(name, equipment, stack));
            Tab(tab);
            Assert.Contains(expected, Entries);
        }

        /// <summary>
        /// Prefabs registered only with the network config, not as items.
        /// </summary>
        [Theory]
        [InlineData("Lamp_Variant", 7, "Lamp_Variant    [Debug Variant]")]
        [InlineData("Shotgun_Variant", 3, "Shotgun    [Stealable]")]
        [InlineData("Dog", 6, "Dog    [Enemy]")]
        [InlineData("DogBowl", 7, "DogBowl    [Debug Prefab]")]
        [InlineData("Widget", 7, "Widget    [Debug Prefab]")]
        public void PrefabProfile_VariantsAndUnknownsGoToDebugEnemiesMatchExactly(string name, int tab, string expected)
        {
            OpenInLevel(() =>
            {
                GameObject prefab = Simulation.CreatePrefab(name);
                prefab.AddComponent<NetworkObject>();
                NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
            });
            // Tab 7 is the debug tab and is drawn only when ShowDebugTab is on.
            Set("Display", "ShowDebugTab", "true");
            Tab(tab);
            Assert.Contains(expected, Entries);
        }

        /// <summary>
        /// At (-5, -5) the spot 1.35 ahead is the pillar, so a ring point is used; at (100, 100)
        /// the fallback is half the distance, 100 + 0.675.
        /// </summary>
        [Theory]
        [InlineData(4f, 2.65f, 4f, 1.06f, 4f)]
        [InlineData(-5f, -5f, -4f, 0.06f, -3.65f)]
        [InlineData(100f, 100f, 100f, 0.06f, 100.675f)]
        public void Placement_TakesTheTopThenARingPointThenTheNearFallback(float x, float z, float ex, float ey, float ez)
        {
            OpenInLevel(() => Game.Move(x, z, 0f));
            Game.AddBox("Pillar", new Vector3(-5f, 1.5f, -3.65f), new Vector3(0.4f, 3f, 0.4f));
            Click("Carrot");
            AssertNear(new Vector3(ex, ey, ez), Spawned("Carrot").transform.position);
        }

        [Theory]
        [InlineData("false", 0f)]
        [InlineData("true", 10f)]
        public void Placement_OriginIsWhereTheWindowOpenedUnlessCurrentPositionIsSet(string current, float expectedX)
        {
            OpenInLevel();
            // Moving after opening shows whether the origin is the opening position or the current
            // one.
            Set("Placement", "SpawnAtCurrentPlayerPosition", current);
            Game.Move(10f, 0f, 0f);
            Click("Carrot");
            AssertNear(new Vector3(expectedX, 0.06f, 1.35f), Spawned("Carrot").transform.position);
        }

        /// <summary>
        /// Player categories get spaced, title-cased names with short prefixes in capitals
        /// (rc_remote to RC Remote); Objects keep the raw name.
        /// </summary>
        [Theory]
        [InlineData("rc_remote", EquipmentType.Hands, 1, "RC Remote    [Equipment]")]
        [InlineData("sm_scrap", EquipmentType.None, 10, "SM Scrap    [Resources]")]
        [InlineData("rpg_bat", EquipmentType.None, 1, "RPG Bat    [Weapons]")]
        [InlineData("rc_toy_box", EquipmentType.None, 1, "rc_toy_box    [Objects]")]
        public void DisplayName_TitleCaseForPlayerCategoriesRawElsewhere(string name, EquipmentType equipment, int stack, string expected)
        {
            OpenInLevel(() => AddItem(name, equipment, stack));
            Assert.Contains(expected, Entries);
        }
    }
}
