/*
 * Loads the plug-in with a fresh config and checks what loading leaves behind: every ConfigEntry
 * property of the config class is written to the file at its default value, and Harmony patches
 * and a runtime object exist. With ModEnabled set to false beforehand, that value stays in the
 * file and neither patches nor the runtime appear.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using StandIn;
using Xunit;

namespace PoltergeistProtocol.Tests
{
    public sealed class PluginLoadTests : SessionTest
    {
        [Fact]
        public void LoadWritesEveryEntryAtItsDefaultPatchesAndCreatesTheRuntime()
        {
            Start();
            var configType = Session.Plugins.Single().GetType().Assembly.GetType("PoltergeistProtocol.Config.PoltergeistConfig");
            int entries = configType.GetProperties().Count(p => p.PropertyType.Name.StartsWith("ConfigEntry"));
            var lines = File.ReadAllLines(ConfigFile);
            // Substring(17) cuts off the "# Default value: " prefix; matching these to the values
            // by order assumes each entry has exactly one default line.
            var defaults = lines.Where(l => l.StartsWith("# Default value: ")).Select(l => l.Substring(17)).ToList();
            var values = lines.Where(l => !l.StartsWith("#") && l.Contains(" = ")).Select(l => l.Substring(l.IndexOf(" = ") + 3)).ToList();

            Assert.Equal(131, entries);
            Assert.Equal(entries, values.Count);
            Assert.Equal(defaults, values);
            Assert.True(Harmony.HasAnyPatches("com.poltergeistprotocol.repo"));
            Assert.NotNull(UnityLoop.Find("PoltergeistProtocol_Runtime"));
        }

        [Fact]
        public void DisabledInConfigPatchesNothingAndHasNoRuntime()
        {
            Start("01. General/ModEnabled = false");

            Assert.Contains("ModEnabled = false", File.ReadAllLines(ConfigFile));
            Assert.False(Harmony.HasAnyPatches("com.poltergeistprotocol.repo"));
            Assert.Null(UnityLoop.Find("PoltergeistProtocol_Runtime"));
            Assert.Equal("(no HUD)", Run("die", "wait 0.1", "tap F", "hud"));
        }
    }
}
