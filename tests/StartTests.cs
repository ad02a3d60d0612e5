/*
 * Boots the plugin inside a test world and checks what loading leaves behind: the chainloader
 * entry, the generated config file with its sections and sync notes, localized strings and an
 * active game patch. The second test edits the config file on disk and waits, stepping frames,
 * until the plugin has read it again, then checks the new values, the clamping of an out-of-range
 * length and that SettingChanged fired.
 */
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace VikingsPortals.Tests
{
    public class StartTests : WorldTest
    {
        /// <summary>
        /// The config file BepInEx keeps for this plugin, named by its GUID.
        /// </summary>
        private static string CfgFile => Path.Combine(ConfigPath, VikingsPortalsPlugin.ModGUID + ".cfg");

        [Fact]
        public void Load_ListsPluginWritesConfigLoadsWordsAndPatches()
        {
            Assert.IsType<VikingsPortalsPlugin>(Chainloader.PluginInfos[VikingsPortalsPlugin.ModGUID].Instance);
            string cfg = File.ReadAllText(CfgFile);
            foreach (string section in new[] { "01 - General", "02 - Modes", "03 - Map", "04 - Protection", "05 - Limits", "06 - Glow" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.Contains("## Maximum length of a portal name. [Synced with Server]", cfg);
            // The world limit ships as 0.
            Assert.Contains("LimitWorld = 0", cfg);
            Assert.Equal("This portal is protected", Localization.instance.Localize("$vportals_protected"));
            // A managed portal reports a target: the patch on HaveTarget is in force.
            Assert.True(Place(5f, 5f).HaveTarget());
        }

        [Fact]
        public void EditedConfigIsReadAgainAfterQuiet_AndClamped()
        {
            // Setting known values first ensures the file holds exactly these lines for the
            // Replace calls to find.
            Set(VikingsPortalsPlugin.LimitWorld, 0);
            Set(VikingsPortalsPlugin.GlowPublic, "#FFC830");
            Set(VikingsPortalsPlugin.PortalNameMaxLength, 10);
            bool changed = false;
            VikingsPortalsPlugin.LimitWorld.SettingChanged += (_, _) => changed = true;
            string text = File.ReadAllText(CfgFile).Replace("LimitWorld = 0", "LimitWorld = 3")
                .Replace("GlowPublic = #FFC830", "GlowPublic = #00FF00").Replace("PortalNameMaxLength = 10", "PortalNameMaxLength = 500");
            File.WriteAllText(CfgFile, text);
            // The reread happens some time after the write; polling up to 60 times at 50 ms,
            // stepping a frame each time, gives it up to about three seconds.
            for (int i = 0; i < 60 && VikingsPortalsPlugin.LimitWorld.Value != 3; i++)
            {
                Thread.Sleep(50);
                Frame.Step();
            }
            Assert.Equal(3, VikingsPortalsPlugin.LimitWorld.Value);
            Assert.Equal("#00FF00", VikingsPortalsPlugin.GlowPublic.Value);
            // 500 is out of range and is clamped to 100.
            Assert.Equal(100, VikingsPortalsPlugin.PortalNameMaxLength.Value);
            Assert.True(changed);
        }
    }
}
