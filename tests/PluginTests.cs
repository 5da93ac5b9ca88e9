/*
 * Covers plugin startup: config values and the cfg file text they produce, registration of the Sts
 * stages and the Fog of War jade box, and the Harmony patch count. Destroying the plugin object
 * must leave no patched methods, and adding a fresh plugin component must patch the same five
 * methods again.
 */
using BepInEx;
using LBoL.Core;
using StsMap.Source.Stages;
using Xunit;

namespace StsMap.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Awake_ReadsTheCfgFile_RegistersEntities_AndPatches()
        {
            Host.Load();
            Assert.Equal(2, BepinexPlugin.VisionRangeConfig.Value);
            Assert.False(BepinexPlugin.HideBossConfig.Value);
            // The cfg file is read back to check that descriptions and defaults were written out,
            // not only held in memory.
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, PInfo.GUID + ".cfg"));
            Assert.Contains("## Number of nodes you can see ahead in Fog of War.", cfg);
            Assert.Contains("HideBoss = false", cfg);

            Assert.Equal("BambooForestStS", Library.CreateStage<BambooForestStS>().Config.MainName);
            Assert.Equal(16, Library.CreateStage<WindGodLakeSts>().Config.Length);
            var jadeBox = Library.CreateJadeBox("FogOfWarJadeBox");
            // The jade box's first value matches the vision range default of 2.
            Assert.Equal((2, "Fog of War"), (jadeBox.Value1, jadeBox.Name));
            Assert.StartsWith("Map nodes beyond your vision range", jadeBox.Description);
            Assert.Equal(5, PInfo.harmony.GetPatchedMethods().Count());

            // Destroying the plugin must unpatch, otherwise a reload would stack a second set of
            // patches.
            UnityEngine.Object.Destroy(Host.Plugin);
            Assert.Empty(PInfo.harmony.GetPatchedMethods());
            Host.Plugin = new UnityEngine.GameObject("BepInEx_Manager");
            Host.Plugin.AddComponent<BepinexPlugin>();
            Assert.Equal(5, PInfo.harmony.GetPatchedMethods().Count());
        }
    }
}
